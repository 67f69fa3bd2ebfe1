using System.Diagnostics;

namespace Verity.Installer.Hosting;

/// <summary>The system's folder dialog, on Windows, through PowerShell's access to Windows Forms.</summary>
public static class FolderPicker
{
    private const string Script =
        "Add-Type -AssemblyName System.Windows.Forms; "
        + "$d = New-Object System.Windows.Forms.FolderBrowserDialog; "
        + "$d.Description = $env:VERITY_PICKER_TITLE; $d.SelectedPath = $env:VERITY_PICKER_CURRENT; "
        + "if ($d.ShowDialog() -eq 'OK') { $d.SelectedPath }";

    /// <summary>The chosen folder, or null when the dialog was cancelled.</summary>
    public static string? Browse(string title, string? current)
    {
        var start = new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-STA", "-Command", Script },
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Passed through the environment, so nothing in them is read as PowerShell.
        start.Environment["VERITY_PICKER_TITLE"] = title;
        start.Environment["VERITY_PICKER_CURRENT"] = current ?? "";

        using var process = Process.Start(start)!;
        var chosen = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return chosen.Length > 0 ? chosen : null;
    }
}
