using Verity.Installer.Admin;

namespace Verity.Installer.Hosting;

/// <summary>
/// Where a new deployment's volumes go: each in its own folder under the data root, in a folder
/// named for the deployment.
/// </summary>
public static class HostLayout
{
    public static IReadOnlyList<VolumePlacement> Plan(string label, string dataRoot, IReadOnlyList<string> volumes) =>
        volumes.Select(volume =>
        {
            // The rule StorageLocation states: on Windows the database stays in Docker's storage.
            if (OperatingSystem.IsWindows() && volume.Equals("postgres-data", StringComparison.OrdinalIgnoreCase))
            {
                return new VolumePlacement(volume, VolumeStorage.DockerManaged, null, null,
                    "Kept in Docker's own storage: a Windows folder cannot hold the file ownership Postgres requires.");
            }

            var hostPath = Path.Combine(dataRoot, DeploymentAdmin.SanitizeForPath(label), volume);
            var docker = DockerPath.ForDocker(hostPath);
            return new VolumePlacement(volume, VolumeStorage.Bind, hostPath, docker.Ok ? docker.DevicePath : null, null);
        }).ToList();
}
