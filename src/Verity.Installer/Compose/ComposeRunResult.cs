/*
 * Pairs a compose run's exit code with its output text.
 */
namespace Verity.Installer.Compose;

public sealed record ComposeRunResult(int ExitCode, string Output)
{
    /// <summary>
    /// Only exit code zero counts as success.
    /// </summary>
    public bool Success => ExitCode == 0;
}
