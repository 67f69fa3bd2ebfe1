using System.Text.RegularExpressions;

namespace Verity.Installer.Hosting;

/// <summary>A folder as Docker's engine names it, or why Docker cannot use it.</summary>
public sealed record DockerPathResult(bool Ok, string? DevicePath, string? Reason);

/// <summary>
/// Turns a folder on this computer into the path Docker's engine sees it at. A Windows drive
/// path is found under the engine's mount of the host's drives; a path that is already absolute
/// in Unix form is used as it is.
/// </summary>
public static partial class DockerPath
{
    /// <summary>Where the engine mounts the Windows drives; set by DockerDetector from the engine that answered.</summary>
    public static string WindowsDriveRoot { get; set; } = "/run/desktop/mnt/host";

    public static DockerPathResult ForDocker(string? path)
    {
        var value = path?.Trim() ?? "";
        var drive = DrivePath().Match(value);
        if (drive.Success)
        {
            var rest = drive.Groups["rest"].Value.Replace('\\', '/').Trim('/');
            var device = $"{WindowsDriveRoot}/{char.ToLowerInvariant(drive.Groups["drive"].Value[0])}";
            return new DockerPathResult(true, rest.Length > 0 ? $"{device}/{rest}" : device, null);
        }

        if (value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal))
        {
            var trimmed = value.TrimEnd('/');
            return new DockerPathResult(true, trimmed.Length > 0 ? trimmed : "/", null);
        }

        return new DockerPathResult(false, null,
            "Docker needs the full path to a folder on this computer, such as D:\\Verity\\data or /srv/verity/data.");
    }

    [GeneratedRegex(@"^(?<drive>[A-Za-z]):(?<rest>[\\/].*)?$")]
    private static partial Regex DrivePath();
}
