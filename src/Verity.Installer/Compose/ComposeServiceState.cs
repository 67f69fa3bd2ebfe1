namespace Verity.Installer.Compose;

/// <summary>One row of <c>docker compose ps --format json</c>.</summary>
public sealed record ComposeServiceState(string Service, string State, string Health, string Status);
