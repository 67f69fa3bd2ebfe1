using System.Globalization;
using System.Text.Json;

namespace Verity.Installer.Compose;

/// <summary>
/// The currently-installed version of one service, read from its image's
/// version labels. The submitted bundle stamps each app image with
/// revision/created/source labels (UI-099); the installer's About panel
/// surfaces them here so "what version am I running" has an answer. Every
/// field can be missing — images built before the stamping, or pulled from a
/// registry that does not carry the labels — and the About panel shows what
/// is there.
/// </summary>
public sealed record ImageVersion(
    string Service,
    string Image,
    string ImageId,
    string? Revision,
    DateTimeOffset? Built,
    string? Source);

/// <summary>
/// Parses <c>docker image inspect</c> output into per-service version
/// summaries. Pure: the caller runs Docker and feeds the JSON text in — the
/// Mac pass must not need a Docker daemon to be unit-tested.
/// </summary>
public static class ImageVersions
{
    /// <summary>
    /// Standard OCI annotation keys; the About panel only shows values stored under these exact
    /// names.
    /// </summary>
    private const string RevisionLabel = "org.opencontainers.image.revision";
    private const string CreatedLabel = "org.opencontainers.image.created";
    private const string SourceLabel = "org.opencontainers.image.source";
    private const string ComposeServiceLabel = "com.docker.compose.service";

    /// <summary>
    /// One entry per inspected image, ordered by service name. The service
    /// comes from the compose project's service label so summaries line up
    /// with the compose file's keys; an image without it (dangling, or
    /// inspected by hand) falls back to its repository name.
    /// </summary>
    public static IReadOnlyList<ImageVersion> Parse(string inspectJson)
    {
        var versions = new List<ImageVersion>();
        // Malformed JSON gives an empty list instead of an exception, so a failed inspect leaves
        // the panel blank rather than crashing it.
        try
        {
            using var doc = JsonDocument.Parse(inspectJson);
            // Inspect output is always a JSON array; any other root shape counts as nothing
            // inspected.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return versions;
            }

            foreach (var inspect in doc.RootElement.EnumerateArray())
            {
                if (!inspect.TryGetProperty("Config", out var config) ||
                    config.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A null or absent Labels object becomes a default element, which Label treats as
                // having no labels.
                var labels = config.TryGetProperty("Labels", out var l) &&
                             l.ValueKind == JsonValueKind.Object
                    ? l
                    : default;
                // The fallback chain ends in "(unknown)", so Service is never null and can be
                // sorted.
                var service = Label(labels, ComposeServiceLabel)
                              ?? (inspect.TryGetProperty("Name", out var nameProp)
                                  ? nameProp.GetString()?.TrimStart('/')
                                  : null)
                              ?? "(unknown)";
                var image = config.TryGetProperty("Image", out var imageProp)
                    ? imageProp.GetString() ?? ""
                    : "";
                // The top-level Image field holds the content ID, while Config.Image holds the
                // reference the image was built or pulled as.
                var imageId = inspect.TryGetProperty("Image", out var idProp)
                    ? ShortId(idProp.GetString())
                    : "";
                versions.Add(new ImageVersion(
                    Service: service,
                    Image: image,
                    ImageId: imageId,
                    Revision: Label(labels, RevisionLabel),
                    Built: Built(Label(labels, CreatedLabel)),
                    Source: Label(labels, SourceLabel)));
            }
        }
        catch (JsonException)
        {
            return [];
        }

        // Ordinal ordering keeps the list stable across machine cultures.
        return versions.OrderBy(v => v.Service, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Labels that are absent, non-string or empty all read as null, so the panel treats empty and
    /// missing the same way.
    /// </summary>
    private static string? Label(JsonElement labels, string name) =>
        labels.ValueKind == JsonValueKind.Object &&
        labels.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        (value.GetString() is { Length: > 0 } s)
            ? s
            : null;

    /// <summary>
    /// A created label with no offset is read as UTC rather than local time; unparseable or null
    /// text gives null.
    /// </summary>
    private static DateTimeOffset? Built(string? created) =>
        DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;

    // "sha256:0123456789ab…" → "0123456789ab".
    private static string ShortId(string? id)
    {
        // With no colon IndexOf returns -1, so the slice starts at 0 and the whole id is kept.
        var hex = id?[(id.IndexOf(':') + 1)..] ?? "";
        // IDs of 12 characters or fewer are returned as they are rather than padded.
        return hex.Length <= 12 ? hex : hex[..12];
    }
}
