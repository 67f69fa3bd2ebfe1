/*
 * Immutable deployment options where both values may be absent (null).
 */
namespace Verity.Installer.Admin
{
    public sealed record DeploymentSettings(
        int? RetentionDays,
        string? Hostname = null);
}
