using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Verity.Installer.Bootstrap;

// Posts a redemption code to the Verity cloud bootstrap endpoint and returns the bundle
// the installer uses to stand the deployment up on disk:
//
//   - tenantId             - the customer's tenant id
//   - dockerComposeYaml    - the docker-compose.yml the installer writes to disk
//   - envFile              - the .env file
//   - setupGuideMarkdown   - SETUP.md for the customer
//   - backupScript         - backup.sh
//
// The envelope is camelCase JSON.
//
// On a non-2xx response the body is read as {"error": "...", "detail": "..."}.
public sealed class BootstrapClient
{
    private readonly HttpClient http;

    public BootstrapClient(HttpClient httpClient)
    {
        http = httpClient;
    }

    public async Task<ClaimResult> ClaimAsync(string claimCode, CancellationToken ct)
    {
        // The relative path only resolves if the injected HttpClient has a BaseAddress set;
        // otherwise the call throws InvalidOperationException.
        var resp = await http.PostAsJsonAsync("/api/license/bootstrap/claim",
            new ClaimRequest(claimCode), ct);
        if (!resp.IsSuccessStatusCode)
        {
            ErrorBody? err = null;
            // A non-JSON or empty error body must not mask the HTTP failure, so parse errors are
            // swallowed and the status code still reaches the exception.
            try { err = await resp.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); }
            catch { }
            throw new BootstrapException(resp.StatusCode, err?.Error, err?.Detail);
        }
        // A literal JSON null body deserializes to null, which is reported as "empty body" rather
        // than returning a bundle full of nulls.
        var body = await resp.Content.ReadFromJsonAsync<ClaimResponse>(cancellationToken: ct)
                   ?? throw new BootstrapException(resp.StatusCode, "empty body", null);
        var bundle = new BootstrapBundle(
            body.TenantId, body.DockerComposeYaml, body.EnvFile, body.SetupGuideMarkdown, body.BackupScript);
        // Failures never come back as a ClaimResult; they always surface as BootstrapException, so
        // callers must catch it.
        return new ClaimResult(true, bundle, null);
    }

    private sealed record ClaimRequest(
        [property: JsonPropertyName("code")] string Code);

    private sealed record ClaimResponse(
        [property: JsonPropertyName("tenantId")] Guid TenantId,
        [property: JsonPropertyName("dockerComposeYaml")] string DockerComposeYaml,
        [property: JsonPropertyName("envFile")] string EnvFile,
        [property: JsonPropertyName("setupGuideMarkdown")] string SetupGuideMarkdown,
        [property: JsonPropertyName("backupScript")] string BackupScript);

    private sealed record ErrorBody(
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("detail")] string Detail);
}
