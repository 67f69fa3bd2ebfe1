namespace Verity.Installer.Bootstrap;

/// <summary>
/// One tenant's deployment bundle as the installer sees it: the compose and
/// .env it writes into the tenant's ~/verity/ (compose-edit's two files), plus
/// the backup script and setup guide that ride alongside. Files are text as
/// fetched — the bytes match what verity-compose-build returns, since
/// FilesController writes them UTF-8 without BOM. The guide and script are
/// S2-era structured fields; TL06-003 lands the <c>files</c> map
/// (docker-compose.yml | .env | README.txt | backup.sh) that carries them
/// — additively, so this seam does not change.
/// </summary>
public sealed record BootstrapBundle(
    Guid TenantId,
    string DockerComposeYaml,
    string EnvFile,
    string SetupGuideMarkdown,
    string BackupScript);

/// <summary>
/// A claim call's outcome. Unreachable is not a failure per se — it routes
/// the install flow to its offline path (UI-100); only a claimed-but-broken
/// response (declared error, bad status, malformed payload) is the error arm.
/// </summary>
public sealed record ClaimResult(bool Success, BootstrapBundle? Bundle, string? Error)
{
    /// <summary>
    /// A failure never carries a bundle, so a caller that sees Success false must not read Bundle.
    /// </summary>
    public static ClaimResult Failure(string error) => new(false, null, error);
}
