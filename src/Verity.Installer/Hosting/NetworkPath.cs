/*
 * Decides whether a path sits on network storage. UNC-style prefixes count as network at once. On
 * Linux it then takes the filesystem type of the longest mount point in /proc/mounts that covers
 * the path, and otherwise falls back to the drive holding the path's root. Types are matched
 * case-insensitively against a fixed set of network filesystem names.
 */
namespace Verity.Installer.Hosting;

public static class NetworkPath
{
    private static readonly HashSet<string> NetworkFilesystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "nfs", "nfs3", "nfs4", "cifs", "smb", "smb2", "smb3", "smbfs",
        "afs", "afpfs", "ncpfs", "glusterfs", "ceph", "beegfs", "lustre",
        "9p", "fuse.sshfs", "fuse.s3fs", "fuse.rclone", "fuse.davfs", "davfs",
    };

    public static bool IsNetwork(string path)
    {
        return IsNetwork(path, ReadMountTable());
    }

    /// <summary>
    /// The mount table is passed in as text, and null skips the mount lookup. A matching mount
    /// decides the answer even when its type is local, so the drive check runs only when there is
    /// no table or no matching line.
    /// </summary>
    internal static bool IsNetwork(string path, string? mountTable)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        if (mountTable is not null)
        {
            var filesystem = FilesystemForLongestMatchingMount(path, mountTable);
            if (filesystem is not null)
            {
                return NetworkFilesystems.Contains(filesystem);
            }
        }

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }

            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Network || NetworkFilesystems.Contains(drive.DriveFormat);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// For example, take /mnt/share/data with table lines for / (ext4) and /mnt/share (nfs4). Both
    /// cover the path, and /mnt/share wins with length 10 over 1, giving nfs4. Appending "/" before
    /// the prefix test keeps /mnt/shared from matching /mnt/share.
    /// </summary>
    private static string? FilesystemForLongestMatchingMount(string path, string mountTable)
    {
        string full;
        if (path.StartsWith('/'))
        {
            var trimmed = path.TrimEnd('/');
            full = trimmed is { Length: > 0 } ? trimmed : "/";
        }
        else
        {
            full = Path.GetFullPath(path).Replace('\\', '/');
        }

        string? bestFilesystem = null;
        var bestLength = -1;

        foreach (var line in mountTable.Split('\n'))
        {
            // The first fields are the device, the mount point and the filesystem type. Lines with
            // fewer fields, including an empty last line, are skipped.
            var fields = line.Split(' ');
            if (fields.Length < 3)
            {
                continue;
            }

            var mountPoint = Unescape(fields[1]);
            if (mountPoint.Length == 0)
            {
                continue;
            }

            var covers = full.Equals(mountPoint, StringComparison.Ordinal)
                || full.StartsWith(mountPoint.TrimEnd('/') + "/", StringComparison.Ordinal)
                || mountPoint == "/";

            if (covers && mountPoint.Length > bestLength)
            {
                bestLength = mountPoint.Length;
                bestFilesystem = fields[2];
            }
        }

        return bestFilesystem;
    }

    /// <summary>
    /// The table writes space, tab and backslash in mount points as octal escapes, and these are
    /// turned back into characters before comparing.
    /// </summary>
    private static string Unescape(string value)
    {
        return value
            .Replace("\\040", " ", StringComparison.Ordinal)
            .Replace("\\011", "\t", StringComparison.Ordinal)
            .Replace("\\134", "\\", StringComparison.Ordinal);
    }

    private static string? ReadMountTable()
    {
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        try
        {
            return File.ReadAllText("/proc/mounts");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
