using System.Text.RegularExpressions;
using Verity.Installer.Compose;

namespace Verity.Installer.Admin;

/// <summary>
/// The outcome of waiting for a deployment: whether every service came up, what was seen, a
/// one-line summary and, when something is wrong, a plain-English diagnosis.
/// </summary>
public sealed record HealthReport(
    bool Healthy, IReadOnlyList<ComposeServiceState> Services, string Summary, string? Diagnosis);

/// <summary>
/// The verdict on whether a deployment's services actually came up.
///
/// "The container started" is not the same as "the product is running": `docker compose up`
/// returns as soon as the containers are *created*, so a service that crashes a second later
/// still looks like a successful start.
/// </summary>
public static partial class DeploymentHealth
{
    /// <summary>How long to wait for every service to come up before giving a verdict.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Polls <paramref name="status"/> until every service is up, a service has stopped for good,
    /// or the timeout elapses.
    ///
    /// A service with no health check at all is judged on being running, which is all it can
    /// ever be; the moment a health check is defined it is the whole story, because a service
    /// that is running but has never passed its check is still starting, and has to be waited
    /// for.
    /// </summary>
    public static async Task<HealthReport> WaitAsync(
        Func<CancellationToken, Task<IReadOnlyList<ComposeServiceState>>> status,
        string startupOutput,
        CancellationToken ct,
        TimeSpan? timeout = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The deadline is fixed once, before the first poll, so slow status calls eat into the
        // budget rather than extend it; with the default of two minutes and a three-second
        // interval that is at most about forty polls.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? DefaultTimeout);
        // Injectable so tests can step through polls without real waiting; the default honours ct,
        // so cancelling ends the wait with an exception rather than a report.
        delay ??= Task.Delay;
        IReadOnlyList<ComposeServiceState> services;

        while (true)
        {
            services = await status(ct);

            // An empty list is never healthy: with no containers at all, All would be vacuously
            // true and a deployment that never started would be reported as up.
            if (services.Count > 0 && services.All(IsUp))
                return new HealthReport(true, services, $"All {services.Count} services are up.", null);

            // `ps` still listing a service does not mean it is running — an exited container is
            // listed too, and will list forever, so without this check a stopped database
            // would cost the whole timeout and end as "still starting". A service that has gone
            // cannot become healthy, so stop waiting and diagnose it now. One that is restarting
            // (state "restarting") is deliberately not in that list: it may yet recover.
            if (services.Any(IsTerminal) || DateTimeOffset.UtcNow >= deadline)
                break;

            // The deadline is only checked after a poll, so the verdict can arrive up to one
            // interval plus one status call after the timeout.
            await delay(PollInterval, ct);
        }

        // services always holds the last poll here, so the summary and diagnosis describe what was
        // seen most recently, not the first failure.
        return new HealthReport(false, services, Summarize(services), Diagnose(services, startupOutput));
    }

    /// <summary>
    /// A service with a health check is up once that check reports healthy; a service without
    /// one need only be running.
    /// </summary>
    private static bool IsUp(ComposeServiceState service) =>
        service.Health.Length > 0
            ? service.Health.Equals("healthy", StringComparison.OrdinalIgnoreCase)
            : service.State.Equals("running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A service that has stopped and cannot recover on its own. "exited" gets no restart at all;
    /// "dead" is one Docker could not clean up. Either way, waiting longer changes nothing.
    /// "restarting" is no verdict yet and is not counted here, so such a service isn't given up
    /// on early.
    /// </summary>
    private static bool IsTerminal(ComposeServiceState service) =>
        service.State.Equals("exited", StringComparison.OrdinalIgnoreCase)
        || service.State.Equals("dead", StringComparison.OrdinalIgnoreCase);

    private static string Summarize(IReadOnlyList<ComposeServiceState> services)
    {
        // Without this an empty list would fall through to "All 0 services are up."
        if (services.Count == 0)
            return "No containers are running for this deployment.";

        var notUp = services.Where(s => !IsUp(s))
            .Select(s => $"{s.Service} ({Describe(s)})")
            .ToList();

        return notUp.Count == 0
            ? $"All {services.Count} services are up."
            : "Not ready: " + string.Join(", ", notUp) + ".";
    }

    /// <summary>
    /// Health wins over state when both exist, mirroring IsUp, so a running service with an
    /// unhealthy check is shown as "unhealthy" rather than "running".
    /// </summary>
    private static string Describe(ComposeServiceState service) =>
        service.Health.Length > 0 ? service.Health : service.State.Length > 0 ? service.State : "unknown";

    /// <summary>
    /// Translates what has actually gone wrong into one sentence. The startup logs are checked
    /// first: an image that cannot be pulled produces no containers at all, so the service list
    /// alone would say only "nothing is running", which is true but not what happened.
    /// </summary>
    private static string? Diagnose(IReadOnlyList<ComposeServiceState> services, string startupOutput)
    {
        // Regex.IsMatch throws on null, so a missing startup output is treated as no output.
        var logs = startupOutput ?? "";

        // Order matters: the auth pattern is checked before the later checks get a look. Its bare
        // word "denied" leaves out "permission denied" and "mounts denied", which are not the
        // registry's.
        if (RegistryAuthFailure().IsMatch(logs))
            return "The product images could not be downloaded because this machine is not signed in to "
                + "the image registry (ghcr.io). This is something Quamelin needs to sort out with you — contact "
                + "support and quote \"GHCR pull access\"; the images are private, so an access token is required "
                + "before this deployment can start or update.";

        if (ImageNotFound().IsMatch(logs))
            return "The product image named in this deployment's docker-compose.yml does not exist in the "
                + "registry. That is a fault in the bundle rather than anything you have done — please "
                + "contact Quamelin support with this message.";

        if (NoSpace().IsMatch(logs))
            return "The server has run out of disk space. Free some space and try again.";

        // Checked after the log patterns so a pull failure is named for what it is instead of as
        // "nothing exists".
        if (services.Count == 0)
            return "No containers exist for this deployment. The usual causes are the Docker service not "
                + "running on this machine, or the product images failing to download.";

        var missing = services.Where(s => !IsUp(s)).Select(s => s.Service).ToList();
        // Null when every service is up, which only happens if the last poll turned healthy;
        // callers then have no diagnosis to show.
        return missing.Count == 0
            ? null
            : "These services did not come up: " + string.Join(", ", missing)
                + ". Use the Logs button to see what they said, and send that to Quamelin support if it is not obvious.";
    }

    [GeneratedRegex("(?<!permission |mounts )denied|unauthorized|authentication required|requested access to the resource is denied", RegexOptions.IgnoreCase)]
    private static partial Regex RegistryAuthFailure();

    [GeneratedRegex("manifest unknown|manifest for .* not found|repository does not exist", RegexOptions.IgnoreCase)]
    private static partial Regex ImageNotFound();

    [GeneratedRegex("no space left on device", RegexOptions.IgnoreCase)]
    private static partial Regex NoSpace();
}
