namespace Verity.Installer.Docker;

public sealed record DockerInstallOption(
    string Title,
    string Description,
    string LinkText,
    string Url);

/// <summary>
/// Platform, Installed and CanStart default to unset, not installed, and cannot start.
/// </summary>
public sealed record DockerStatus(
    bool EngineFound,
    bool ComposeFound,
    string Version,
    IReadOnlyList<DockerInstallOption> InstallOptions,
    string? Platform = null,
    bool Installed = false,
    bool CanStart = false);
