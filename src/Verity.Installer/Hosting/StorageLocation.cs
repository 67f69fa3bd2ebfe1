/*
 * Checks a host folder chosen for a named Docker volume and collects issues, each one blocking or
 * advisory. Ok is false if any issue blocks. The public Check detects the OS and network paths
 * itself, while the internal overload takes them as arguments. The postgres-data volume is refused
 * on network shares and on Windows, and other volumes on shares get a warning. The path must then
 * map to a Docker path, and its nearest existing folder must accept a probe write.
 */
namespace Verity.Installer.Hosting;

public sealed record StorageIssue(string Message, bool Blocking);

public sealed record StorageLocationCheck(
    string Volume,
    string HostPath,
    string? DevicePath,
    IReadOnlyList<StorageIssue> Issues)
{
    public bool Ok => !Issues.Any(i => i.Blocking);
}

public static class StorageLocation
{
    public static StorageLocationCheck Check(string volume, string hostPath) =>
        Check(volume, hostPath, OperatingSystem.IsWindows(), NetworkPath.IsNetwork(hostPath));

    internal static StorageLocationCheck Check(string volume, string hostPath,
        bool onWindows, bool isNetwork)
    {
        var issues = new List<StorageIssue>();

        if (string.IsNullOrWhiteSpace(hostPath))
        {
            // An empty or whitespace path returns at once with a single blocking issue; a null
            // path is reported as an empty string.
            return new StorageLocationCheck(volume, hostPath ?? "", null,
                [new StorageIssue("A folder is required.", true)]);
        }

        var path = hostPath.Trim();
        var isDatabase = volume.Equals("postgres-data", StringComparison.OrdinalIgnoreCase);

        if (isDatabase && isNetwork)
        {
            issues.Add(new StorageIssue(
                "A database cannot be kept on a network share. Postgres needs file locking that NFS and SMB do not reliably provide, and the result is a corrupted database rather than an error you would notice. Keep the database on a disk attached to this server — your attachments and backups can still live on the share.",
                true));
        }

        if (!isDatabase && isNetwork)
        {
            issues.Add(new StorageIssue(
                "This looks like a network share. That is supported, but the share must be mounted on this server before the product starts, and stay mounted — if it disappears, uploads and downloads stop working until it is back.",
                false));
        }

        if (isDatabase && onWindows)
        {
            issues.Add(new StorageIssue(
                "On Windows the database is kept in Docker's own storage and cannot be moved to a folder — a Windows folder cannot hold the file ownership Postgres requires.",
                true));
        }

        var docker = DockerPath.ForDocker(path);
        if (!docker.Ok)
        {
            issues.Add(new StorageIssue(docker.Reason ?? "Docker cannot use this path.", true));
            // A path Docker cannot use stops here, so the write probe and the WSL2 note are
            // skipped and DevicePath stays null.
            return new StorageLocationCheck(volume, path, null, issues);
        }

        issues.AddRange(CheckWritable(path));

        // This note is advisory, and it is added only when the device path differs from the
        // trimmed input.
        if (onWindows && docker.DevicePath != path)
        {
            issues.Add(new StorageIssue(
                "Docker runs inside WSL2 and will see this folder as " + docker.DevicePath + ".",
                false));
        }

        return new StorageLocationCheck(volume, path, docker.DevicePath, issues);
    }

    private static List<StorageIssue> CheckWritable(string path)
    {
        var issues = new List<StorageIssue>();

        var existing = Path.GetFullPath(path);
        // Walks up to the nearest folder that exists, so a folder not yet created is judged by the
        // parent it would be created under; reaching the root without finding one is blocking.
        while (!Directory.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            if (string.IsNullOrEmpty(parent) || parent == existing)
            {
                issues.Add(new StorageIssue("This path is not on any drive this machine can see.", true));
                return issues;
            }
            existing = parent;
        }

        try
        {
            // The process ID in the name keeps installers running at the same time from sharing a
            // probe file.
            var probe = Path.Combine(existing, $".verity-write-probe-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or NotSupportedException or ArgumentException)
        {
            issues.Add(new StorageIssue("Cannot write here: " + e.Message, true));
        }

        return issues;
    }
}
