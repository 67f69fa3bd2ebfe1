namespace Verity.Installer.Docker;

public sealed record DockerInstallOption(
    string Name,
    string Description,
    string LinkLabel,
    string Url);

/// <summary>
/// Platform, IsInstalled and NeedsStart default to unset, not installed, and cannot start.
/// </summary>
public sealed record DockerStatus(
    bool EngineFound,
    bool ComposeFound,
    string? Version,
    IReadOnlyList<DockerInstallOption> InstallOptions,
    string? Platform = null,
    bool IsInstalled = false,
    bool NeedsStart = false);
