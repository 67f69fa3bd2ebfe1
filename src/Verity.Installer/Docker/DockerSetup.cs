using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Verity.Installer.Hosting;

namespace Verity.Installer.Docker;

/// <summary>
/// Runs the bundled Docker setup script with administrator rights and reports its
/// progress from the status file the script writes. Also keeps what to resume with
/// after a restart, and has Windows reopen the installer once when a restart is needed.
/// </summary>
public sealed class DockerSetup
{
    private readonly string statusFile;
    private readonly string resumeFile;
    /// <summary>
    /// While not null, this in-memory phase takes precedence over the status file. It covers the
    /// gap between asking for permission and the script writing its first status.
    /// </summary>
    private DockerSetupState? local;
    private Process? running;
    private readonly object gate = new();

    /// <summary>Set up where <paramref name="folder"/> is (for a copy running elsewhere); in the deployment folder otherwise.</summary>
    public DockerSetup(string? folder = null)
    {
        folder ??= Path.GetDirectoryName(HostPaths.ManifestFile())!;
        statusFile = Path.Combine(folder, "docker-setup-status.json");
        resumeFile = Path.Combine(folder, "docker-setup-resume.json");
    }

    public DockerSetupState State()
    {
        lock (gate)
        {
            // The status file is read outside the lock so that slow disk IO never blocks Start.
            if (local is not null) return local;
        }
        var status = ReadStatus();
        if (status is null) return new DockerSetupState("idle");
        lock (gate)
        {
            // A status file still saying "running" after the script's process has exited means the
            // script died without writing a final phase. It is reported as failed rather than left
            // spinning forever.
            if (status.Phase == "running" && running is { HasExited: true })
                return new DockerSetupState("failed", Problem: "unexpected", Detail: "The setup stopped part way through.");
        }
        return status;
    }

    /// <summary>Begin setup once. Asks Windows for permission first; a second call while one is running asks about that one.</summary>
    public DockerSetupState Start(DockerSetupResume resume)
    {
        if (!OperatingSystem.IsWindows())
            return new DockerSetupState("failed", Problem: "unsupported");

        lock (gate)
        {
            // A second Start while the permission prompt is up or the script is still running
            // returns the current state instead of launching another elevated copy.
            if (local is not null || (running is not null && !running.HasExited)) return State();
            local = new DockerSetupState("waiting");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(statusFile)!);
        // The old status is removed first so that State never shows a previous run's outcome as
        // this one's.
        File.Delete(statusFile);
        SaveResume(resume);

        // Each run gets a unique script file name, so concurrent or leftover runs do not overwrite
        // each other's script. The file is deleted once the process exits or the prompt is
        // declined.
        var script = Path.Combine(Path.GetTempPath(), $"verity-setup-docker-{Guid.NewGuid():N}.ps1");
        File.WriteAllText(script, ReadScript());

        try
        {
            var process = Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList =
                {
                    "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                    "-File", script,
                    "-StatusFile", statusFile,
                    "-User", Environment.UserDomainName + "\\" + Environment.UserName,
                },
                UseShellExecute = true,
                Verb = "runas", // one permission prompt, stated in Windows' own words
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Once the process handle is known, State reads the status file instead of the
            // "waiting" placeholder.
            lock (gate) { running = process; local = null; }
            _ = Task.Run(async () =>
            {
                // With UseShellExecute, Process.Start may return null. In that case the script
                // file is deleted straight away, without waiting.
                if (process is not null) await process.WaitForExitAsync();
                TryDelete(script);

                // When setup needs a restart, have Windows open this installer again once
                // after it, through its standard restart-time program list.
                if (State().Phase == "restart-needed")
                {
                    OpenAgainAfterRestart();
                }
            });
            return new DockerSetupState("running", Step: "check");
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            TryDelete(script);
            lock (gate) local = null;
            WriteStatus(new DockerSetupState("failed", Problem: "cancelled"));
            return State();
        }
    }

    /// <summary>
    /// Ask Windows to restart after a short delay. The installer reopens itself via the
    /// same RunOnce key wired at restart-needed time, so this is a single plain
    /// `shutdown` invocation with nothing of its own left behind afterward.
    /// </summary>
    public void RestartNow()
    {
        if (!OperatingSystem.IsWindows()) return;
        // The RunOnce entry is written again before restarting, so the installer reopens even if
        // the earlier entry was already used or never set.
        OpenAgainAfterRestart();
        // The five-second delay gives this call time to return before Windows begins shutting
        // down.
        var psi = new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"Restarting to finish setting up Docker for Verity.\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process.Start(psi)?.Dispose();
    }

    public DockerSetupResume? TakeResume()
    {
        try
        {
            if (!File.Exists(resumeFile)) return null;
            // Only honoured within a day; an older file is stale and is discarded.
            var fresh = File.GetLastWriteTimeUtc(resumeFile);
            // The file is read and deleted before the age check, so a stale file is removed too,
            // and a resume is handed out at most once.
            var resume = JsonSerializer.Deserialize<DockerSetupResume>(File.ReadAllText(resumeFile));
            File.Delete(resumeFile);
            // For example, a file written 25 hours ago yields null, while one written 23 hours ago
            // is returned.
            return fresh < DateTime.UtcNow.AddHours(-24) ? null : resume;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Clear() => TryDelete(statusFile);

    private static void OpenAgainAfterRestart()
    {
        if (!OperatingSystem.IsWindows()) return;
        var exe = Environment.ProcessPath;
        if (exe is not null) SetRunOnce(exe);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SetRunOnce(string exe)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce");
        // RunOnce entries are removed by Windows after they run, so the installer reopens after a
        // single sign-in only. Writing the same value name again replaces the entry rather than
        // adding a second one.
        key.SetValue("VerityInstaller", $"\"{exe}\"");
    }

    private void SaveResume(DockerSetupResume? resume)
    {
        // Without a claim code there is nothing worth resuming, and any earlier resume file is
        // removed so it cannot be picked up later.
        if (resume?.ClaimCode is null) { TryDelete(resumeFile); return; }
        // The claim code never goes on a command line; TakeResume deletes the file once read.
        File.WriteAllText(resumeFile, JsonSerializer.Serialize(resume));
    }

    private DockerSetupState? ReadStatus()
    {
        try
        {
            return File.Exists(statusFile)
                ? JsonSerializer.Deserialize<DockerSetupState>(File.ReadAllText(statusFile), Json)
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private void WriteStatus(DockerSetupState state)
        => File.WriteAllText(statusFile, JsonSerializer.Serialize(state, Json));

    private static string ReadScript()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Single throws unless exactly one embedded resource ends with this name, so a missing or
        // duplicated script fails loudly.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("setup-docker.ps1", StringComparison.Ordinal));
        using var s = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(s);
        return reader.ReadToEnd();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>Where the Docker setup stands, in plain terms the page can show as-is.</summary>
/// <param name="Phase">idle, waiting, running, restart-needed, or failed, among others the setup script reports.</param>
/// <param name="Step">Which stage is running, while running.</param>
/// <param name="Percent">How far the running stage is, only where Windows reports it — otherwise the page shows activity rather than a number it cannot back up.</param>
/// <param name="Problem">Why it failed, such as unsupported, cancelled, or unexpected, when Phase is failed.</param>
/// <param name="Detail">One line for somebody who opens the log, when there is one.</param>
public sealed record DockerSetupState(string Phase, string? Step = null, int? Percent = null, string? Problem = null, string? Detail = null);

/// <summary>What to pick up with once Docker setup has finished, possibly after a restart.</summary>
/// <param name="ClaimCode">The short code to hand back afterwards; when null, nothing is kept.</param>
/// <param name="Product">Which product this deployment belongs to.</param>
public sealed record DockerSetupResume(string? ClaimCode, string? Product);
