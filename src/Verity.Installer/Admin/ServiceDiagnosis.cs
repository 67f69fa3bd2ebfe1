using System.Text.Json;
using System.Text.RegularExpressions;

namespace Verity.Installer.Admin;

/// <summary>
/// What a stopped or unhealthy container says about itself, and what that means for the
/// person at the keyboard. Pure: the text can be tested without Docker.
/// </summary>
public sealed record ContainerState(
    string Status, int ExitCode, string Error, bool OomKilled, int RestartCount, string StartedAt, string FinishedAt)
{
    /// <summary>
    /// Null when the container no longer exists — `docker compose up -d` gave up (a mount that
    /// could not be prepared, an image that could not be run) or someone removed it — and
    /// `docker compose logs` then has nothing to say either.
    /// </summary>
    public static ContainerState? Parse(string inspectJson)
    {
        try
        {
            // An empty or non-JSON string throws JsonException and ends as null, the same as "no
            // container".
            using var document = JsonDocument.Parse(inspectJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array
                || document.RootElement.GetArrayLength() is 0)
                return null;

            var container = document.RootElement[0];
            // A container entry without State throws KeyNotFoundException, caught below; missing
            // fields inside State fall back to "" or 0 instead.
            var state = container.GetProperty("State");

            return new ContainerState(
                Text(state, "Status"),
                state.TryGetProperty("ExitCode", out var code) && code.TryGetInt32(out var number) ? number : 0,
                Text(state, "Error"),
                state.TryGetProperty("OOMKilled", out var oom) && oom.ValueKind is JsonValueKind.True,
                container.TryGetProperty("RestartCount", out var restarts) && restarts.TryGetInt32(out var count) ? count : 0,
                Text(state, "StartedAt"),
                Text(state, "FinishedAt"));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
            ? value.GetString() ?? "" : "";

    public string Describe() =>
        $"status {Status}, exit code {ExitCode}, restarted {RestartCount} times"
        + (OomKilled ? ", stopped for running out of memory" : "")
        + (Error.Length > 0 ? ", Docker's error: " + Error : "");
}

public static partial class ServiceDiagnosis
{
    /// <summary>
    /// One sentence for when a service stays down, or null when what it said was ordinary. The
    /// patterns matter: a known failure such as "permission denied" is worth naming rather than
    /// leaving the operator to read a log they have never seen before.
    /// </summary>
    public static string? Explain(string service, ContainerState? state, string? logs)
    {
        logs ??= "";

        // Exit code 137 is 128 plus SIGKILL; it is counted as memory even when OOMKilled is false,
        // so a manual kill reads the same way.
        if (state?.OomKilled == true || state?.ExitCode == 137)
            return $"{service} was stopped because Docker ran out of memory. In Docker Desktop, open Settings › "
                + "Resources and give it more memory (at least 4 GB), or close other programs, then restart it.";

        // Needs a non-empty Docker error because the sentence quotes it; mount text in the logs
        // alone is not enough.
        if (state?.Error is { Length: > 0 } && (Mount().IsMatch(state.Error) || Mount().IsMatch(logs)))
            return $"Docker couldn't connect {service} to its storage folder: {state.Error} Check that the folder "
                + "still exists and the drive is connected, then restart it.";

        if (NoSpace().IsMatch(logs) || NoSpace().IsMatch(state?.Error ?? ""))
            return "The computer, or Docker's disk, has run out of space. Free some space, then restart it.";

        // Version mismatch and damage are checked before the generic "permission denied", so a
        // database log that also mentions permissions still gets the more specific message.
        if (Incompatible().IsMatch(logs))
            return $"{service}'s data was made by a different version of the database than the one now installed. "
                + "Don't delete anything: contact Quamelin support with this log.";

        if (Damaged().IsMatch(logs))
            return $"{service}'s data looks damaged, perhaps from a power cut or the computer being switched off "
                + "while it was writing. Don't delete anything: contact Quamelin support with this log. Your nightly "
                + "backups are kept separately.";

        if (Permission().IsMatch(logs))
            return $"{service} isn't allowed to read or write its data folder. Contact Quamelin support with this log.";

        if (NotPermitted().IsMatch(logs) || NotPermitted().IsMatch(state?.Error ?? ""))
            return $"{service} was blocked by Docker from starting. This happens with an older version of Docker "
                + "Desktop and a newer program. Update Docker Desktop (Check for updates in its menu), then restart it.";

        // Last resort: a non-zero exit with an empty log. Exit code 0 or any log text gives null,
        // leaving the caller's own wording.
        if (state is not null && state.ExitCode is not 0 && string.IsNullOrWhiteSpace(logs))
            return $"{service} stops as soon as it starts, before it writes anything (exit code {state.ExitCode}). "
                + "Updating Docker Desktop often fixes this. If it doesn't, send this log to Quamelin support.";

        return null;
    }

    [GeneratedRegex("error while mounting|mounts denied|no such file or directory.*mount|invalid mount config|bind source path does not exist", RegexOptions.IgnoreCase)]
    private static partial Regex Mount();

    [GeneratedRegex("no space left on device|could not extend file", RegexOptions.IgnoreCase)]
    private static partial Regex NoSpace();

    [GeneratedRegex("database files are incompatible with server", RegexOptions.IgnoreCase)]
    private static partial Regex Incompatible();

    [GeneratedRegex("could not locate a valid checkpoint record|invalid primary checkpoint|invalid magic number|PANIC:.*(corrupt|invalid)", RegexOptions.IgnoreCase)]
    private static partial Regex Damaged();

    [GeneratedRegex("permission denied", RegexOptions.IgnoreCase)]
    private static partial Regex Permission();

    [GeneratedRegex("operation not permitted|seccomp", RegexOptions.IgnoreCase)]
    private static partial Regex NotPermitted();
}
