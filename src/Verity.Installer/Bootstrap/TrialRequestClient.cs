using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Verity.Installer.Bootstrap;

public sealed record TrialResult(bool Success, string? ClaimCode, string? Error, string? CodeEmailedTo = null)
{
    /// <summary>Convenience for the many early-return failure paths.</summary>
    public static TrialResult Failure(string error, string? codeEmailedTo = null) =>
        new(false, null, error, codeEmailedTo);
}

/// <summary>
/// Posts a trial request to the Verity cloud and returns the resulting claim code.
/// </summary>
public sealed class TrialRequestClient
{
    private readonly HttpClient http;

    public TrialRequestClient(HttpClient httpClient)
    {
        http = httpClient;
    }

    public async Task<TrialResult> RequestAsync(string displayName, string contactEmail, string product, CancellationToken ct)
    {
        try
        {
            var resp = await http.PostAsJsonAsync("/api/license/bootstrap/request-trial",
                new TrialRequestBody(displayName, contactEmail, product), ct);

            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadFromJsonAsync<TrialResponse>(cancellationToken: ct);
                // A 2xx with a null body or a blank code counts as failure, so Success is true
                // only when a usable claim code is present.
                if (body is null || string.IsNullOrWhiteSpace(body.ClaimCode))
                    return TrialResult.Failure("The trial endpoint returned an empty claim code.");
                return new TrialResult(true, body.ClaimCode, null);
            }

            // Server returned a JSON error envelope.
            ErrorBody? err = null;
            try { err = await resp.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); }
            catch { /* fall through to the status code as the error signal */ }

            // With no parsable envelope the message falls back to the numeric status, e.g. "Trial
            // request failed (409).".
            var msg = err?.Error ?? $"Trial request failed ({(int)resp.StatusCode}).";
            // Detail is appended after a space only when non-blank, so a missing detail leaves no
            // trailing space.
            if (!string.IsNullOrWhiteSpace(err?.Detail)) msg = $"{msg} {err!.Detail}";
            // CodeEmailedTo is passed through even on failure, letting the caller report where an
            // existing code was sent.
            return TrialResult.Failure(msg, err?.CodeEmailedTo);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                  || ex is TaskCanceledException
                                  || ex is TimeoutException
                                  || ex is UriFormatException
                                  || ex is InvalidOperationException
                                  || ex is System.Text.Json.JsonException
                                  || ex is NotSupportedException)
        {
            return TrialResult.Failure($"Could not reach the server: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetches the self-serve trial product catalog from the cloud. On a network,
    /// server or response-shape failure returns an empty list so the caller can
    /// fall back.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetProductsAsync(CancellationToken ct)
    {
        try
        {
            var list = await http.GetFromJsonAsync<List<string>>("/api/license/bootstrap/trial-products", ct);
            // A JSON null response becomes an empty list, matching the failure result so callers
            // handle one shape.
            return list ?? new List<string>();
        }
        catch (Exception ex) when (ex is HttpRequestException
                                  || ex is TaskCanceledException
                                  || ex is System.Text.Json.JsonException
                                  || ex is NotSupportedException)
        {
            return Array.Empty<string>();
        }
    }

    private sealed record TrialRequestBody(
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("contactEmail")] string ContactEmail,
        // Which product the admin is requesting.
        [property: JsonPropertyName("product")] string Product);

    private sealed record TrialResponse(
        [property: JsonPropertyName("claimCode")] string ClaimCode);

    private sealed record ErrorBody(
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("detail")] string Detail,
        [property: JsonPropertyName("codeEmailedTo")] string? CodeEmailedTo = null);
}
