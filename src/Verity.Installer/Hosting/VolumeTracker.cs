/*
 * Immutable records that make up the host manifest stored as JSON. They hold the install and data
 * roots and, for each deployment, its directory, its timestamps and where each of its volumes is
 * stored.
 */
namespace Verity.Installer.Hosting;

public sealed record VolumePlacement(
    string Volume,
    VolumeStorage Storage,
    string? HostPath,
    string? DevicePath,
    string? Note);

public sealed record DeploymentRecord(
    string Label,
    string Directory,
    string? TenantId,
    DateTimeOffset InstalledUtc)
{
    /// <summary>
    /// Defaults to an empty list, so a record read from JSON that lacks this property still has a
    /// non-null list.
    /// </summary>
    public IReadOnlyList<VolumePlacement> Volumes { get; init; } = [];

    public DateTimeOffset? LastUpgradedUtc { get; init; }

    public DateTimeOffset? LastManualBackupUtc { get; init; }

    public bool Adopted { get; init; }
}

public sealed record HostManifest(string InstallRoot, string DataRoot)
{
    public int SchemaVersion { get; init; } = 1;

    public IReadOnlyList<DeploymentRecord> Deployments { get; init; } = [];
}
