/*
 * Chooses where the host manifest and the default install and data roots live. An explicit
 * environment override comes first, then per-OS system locations, then per-user locations under
 * the home directory.
 */
namespace Verity.Installer.Hosting;

public static class HostPaths
{
    public const string ManifestPathVariable = "VERITY_HOST_MANIFEST";

    /// <summary>
    /// The order is VERITY_HOST_MANIFEST if it is not blank, then ProgramData\Verity\host.json on
    /// Windows, then /var/lib/verity/host.json if writable, and otherwise the XDG data home. For
    /// example, with XDG_DATA_HOME unset and home /home/user, the result is
    /// /home/user/.local/share/verity/host.json.
    /// </summary>
    public static string ManifestFile()
    {
        var configured = Environment.GetEnvironmentVariable(ManifestPathVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        if (OperatingSystem.IsWindows())
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "Verity", "host.json");
        }

        // The probe creates /var/lib/verity whenever it is permitted to, so this check can leave
        // that directory behind.
        if (CanWriteInto("/var/lib/verity"))
        {
            return Path.Combine("/var/lib/verity", "host.json");
        }

        var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(xdgData))
        {
            xdgData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }

        return Path.Combine(xdgData, "verity", "host.json");
    }

    public static (string InstallRoot, string DataRoot) SuggestedRoots()
    {
        if (OperatingSystem.IsWindows())
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return (Path.Combine(programData, "Verity", "apps"), Path.Combine(programData, "Verity", "data"));
        }

        // /srv is used only when a file can actually be written there. Otherwise the roots go
        // under verity in the home directory.
        if (CanWriteInto("/srv"))
        {
            return ("/srv/verity/apps", "/srv/verity/data");
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return (Path.Combine(home, "verity", "apps"), Path.Combine(home, "verity", "data"));
    }

    private static bool CanWriteInto(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // Putting the process id in the name keeps probes from different processes from
            // deleting each other's file.
            var probe = Path.Combine(directory, $".verity-write-probe-{Environment.ProcessId}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
