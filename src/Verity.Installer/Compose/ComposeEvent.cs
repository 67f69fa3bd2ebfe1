using System.Text.Json;
using System.Text.Json.Serialization;

namespace Verity.Installer.Compose;

/// <summary>One newline-delimited JSON event from <c>docker pull --progress=json</c>.</summary>
public sealed record ComposeEvent(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("parent_id")] string? ParentId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("details")] string? Details,
    [property: JsonPropertyName("current")] long? Current,
    [property: JsonPropertyName("total")] long? Total)
{
    /// <summary>Returns null for any line that isn't a pull event (TTY redraw noise, plain lines).</summary>
    public static ComposeEvent? TryParse(string line)
    {
        var trimmed = line.Trim();
        // Anything not starting with a brace is treated as non-JSON output and skipped.
        if (!trimmed.StartsWith('{')) return null;

        try
        {
            return JsonSerializer.Deserialize<ComposeEvent>(trimmed);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public bool IsLayerTick => Text is "Downloading" or "Extracting" or "Waiting" or "Verifying Checksum";

    public string Describe() =>
        string.Join(' ', new[] { Id, Text, Details == "0B" ? null : Details }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>
/// Turns the event stream into overall byte progress. Progress bars draw 0%→100%
/// once <em>per layer</em>, which looks like a stuck or replaying install even when
/// the total is fine — this keeps one monotonic bar and tells you which layers are
/// still in the air.
/// </summary>
public sealed class PullTracker
{
    private sealed class Layer
    {
        public long Current;
        public long? Total;
        public bool Complete;
    }

    private readonly Dictionary<string, Layer> layers = new(StringComparer.Ordinal);

    public void Observe(ComposeEvent e)
    {
        // Events without both an id and a parent id are image-level status, not layer bytes.
        if (e.Id is null || e.ParentId is null) return; // non-layer events belong to step 1

        switch (e.Text)
        {
            case "Already exists":
                // Cached layers are dropped so they neither inflate the total nor count as done.
                layers.Remove(e.Id);
                return;
            case "Pulling fs layer" or "Waiting":
                layers.TryAdd(e.Id, new Layer());
                return;
            case "Downloading":
            {
                var layer = Get(e.Id);
                if (e.Total is > 0) layer.Total = e.Total;
                // Current only moves forward, so a repeated or older tick cannot pull the bar
                // back.
                if (e.Current is >= 0) layer.Current = Math.Max(layer.Current, e.Current.Value);
                return;
            }
            case "Download complete" or "Verifying Checksum" or "Extracting" or "Pull complete":
            {
                var layer = Get(e.Id);
                layer.Complete = true;
                // A finished layer reports its full size even if the last Downloading tick fell
                // short.
                if (layer.Total is { } total) layer.Current = total;
                return;
            }
        }
    }

    private Layer Get(string id)
    {
        if (!layers.TryGetValue(id, out var layer))
            layers[id] = layer = new Layer();
        return layer;
    }

    public long BytesDone => layers.Values.Sum(l => l.Complete && l.Total is { } t ? t : l.Current);

    public long? EstimatedTotal
    {
        get
        {
            // Layers we haven't heard the size of yet are assumed average — a slight
            // overestimate is the right direction for a progress bar.
            var known = layers.Values.Where(l => l.Total is not null).ToList();
            // With no layer size reported yet there is nothing to scale against, so the bar stays
            // indeterminate.
            if (known.Count == 0) return null;
            // Integer mean of the known sizes, e.g. 100 and 51 bytes give 75.
            var average = known.Sum(l => l.Total!.Value) / known.Count;
            // Completed layers with no size are not counted, since they add nothing to BytesDone
            // either.
            var unknown = layers.Values.Count(l => l.Total is null && !l.Complete);
            return known.Sum(l => l.Total!.Value) + unknown * average;
        }
    }

    /// <summary>
    /// Only an all-complete set reports 100; otherwise the value is capped at 99 so a size estimate
    /// cannot finish the bar early.
    /// </summary>
    public int? Percent => layers.Count > 0 && layers.Values.All(l => l.Complete)
        ? 100
        : EstimatedTotal is > 0 and var total
            ? (int)Math.Min(99, BytesDone * 100 / total)
            : null;
}
