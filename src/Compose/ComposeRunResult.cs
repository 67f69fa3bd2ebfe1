namespace Verity.Installer.Compose;

/// <summary>
/// Output holds the text captured from the run, whether it succeeded or failed.
/// </summary>
public sealed record ComposeRunResult(bool Success, string Output);
