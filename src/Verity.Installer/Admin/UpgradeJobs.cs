using Verity.Installer.Compose;
using Verity.Installer.Hosting;
using Verity.Installer.Wizard;

namespace Verity.Installer.Admin;

/// <summary>
/// Runs a deployment's "update to the latest published images" off the request thread, and keeps the result where the
/// browser can get it back.
///
/// <para>Only one runs per deployment: a second press is refused while the first is still going rather than starting another pull on the same files.</para>
/// </summary>
public sealed class UpgradeJobs
{
    /// <summary>How long the job may go without output before it is flagged as quiet.</summary>
    public static readonly TimeSpan QuietWarning = TimeSpan.FromMinutes(3);

    private readonly ComposeRunner compose;
    private readonly DeploymentAdmin admin;
    private readonly Hosting.BrowserPresence presence;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime;

    public UpgradeJobs(ComposeRunner compose, DeploymentAdmin admin,
        Hosting.BrowserPresence presence, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime)
    {
        this.compose = compose;
        this.admin = admin;
        this.presence = presence;
        this.lifetime = lifetime;
    }

    private readonly object gate = new();
    private readonly Dictionary<string, InstallJob> jobs = new(StringComparer.OrdinalIgnoreCase);

    public InstallJob? Find(string label) { lock (gate) return jobs.TryGetValue(label, out var job) ? job : null; }

    /// <summary>Starts the update, unless one for the same deployment is still going — then nothing, and false comes back for the caller to send somewhere sensible.</summary>
    public bool TryStart(DeploymentRecord record)
    {
        InstallJob job;
        lock (gate)
        {
            // A finished job for the label is replaced, so Find then returns the new job and the
            // old result is dropped.
            if (jobs.TryGetValue(record.Label, out var existing) && !existing.Done)
                return false; // the caller goes to /progress/<label> rather than starting a second pull on the same files

            job = new InstallJob();
            jobs[record.Label] = job;
            // Started inside the lock, so a second TryStart can never see the label free before
            // this job is registered. The task is not awaited; RunAsync reports everything through
            // the job.
            _ = Task.Run(() => RunAsync(job, record));
            return true;
        }
    }

    private async Task RunAsync(InstallJob job, DeploymentRecord record)
    {
        // Held for the whole job, which outlives the request that started it.
        using var keepAlive = presence.BeginRequest();

        // One token for the whole job, ended when the application stops.
        var ct = lifetime.ApplicationStopping;
        var startedUtc = DateTimeOffset.UtcNow;
        job.Begin(record.Label, "Updating");

        // A download that runs for minutes says nothing by default, and the progress page then looks hung.
        job.WatchForStallsAsync(QuietWarning, ct);

        // What was running before, and what runs after, for the update log.
        IReadOnlyList<ImageVersion> before = Array.Empty<ImageVersion>();
        IReadOnlyList<ImageVersion> after = Array.Empty<ImageVersion>();
        var success = false;
        string? message = null;
        HealthReport? health = null;

        try
        {
            before = await admin.VersionsAsync(record, ct);

            job.SetPhase("pull", "Downloading the latest version. The running version keeps working until this finishes.");
            var tracker = new PullTracker();
            var pull = await compose.PullAsync(record.Directory, line => job.OnComposeLine(line, tracker), ct);
            if (!pull.Success)
            {
                // Nothing touched the running containers yet, which is why this can simply stop.
                message = "The download did not finish, so nothing was changed. The running version is still in use.";
            }
            else
            {
                job.SetPhase("start", "Restarting with the new version.");

                var reconciled = await admin.ReconcileVolumesAsync(record, job.AddLine, ct);
                // Later steps, including the log write, use the reconciled record's directory and
                // label.
                record = reconciled;

                (ComposeRunResult up, string? healed) = await StartGuard.UpAsync(compose, job, record.Directory, record.Label,
                    "click Update to the latest version again", ct);
                // A message from StartGuard takes priority over up's result and leaves success
                // false.
                if (healed is not null)
                {
                    message = healed;
                }
                else if (up.Success)
                {
                    // Recorded as soon as the start succeeds, before the health check, so a
                    // deployment that fails the health check still counts as upgraded.
                    admin.NoteUpgraded(record.Label);

                    // Pulled and started, but does it answer?
                    job.SetPhase("health", "Checking that " + record.Label + " answers.");
                    health = await DeploymentHealth.WaitAsync(async t =>
                    {
                        var statusNow = await compose.StatusAsync(record.Directory, t);
                        job.NoteServices(statusNow);
                        return statusNow;
                    }, up.Output, ct);

                    success = health.Healthy;
                    message = health.Healthy ? "Upgraded to the latest published images." : health.Summary;
                    // A collected failure reason replaces the health summary; with none, the
                    // summary stays as the message.
                    if (!health.Healthy && await FailureReport.CollectAsync(compose, record.Directory, health.Services, job.AddLine, ct) is { } why)
                        message = why;
                }
                else
                {
                    message = "The new version could not be started.";
                    // Status is taken again after the failed start so the report reflects the
                    // containers as they are now.
                    var later = await compose.StatusAsync(record.Directory, ct);
                    if (await FailureReport.CollectAsync(compose, record.Directory, later, job.AddLine, ct) is { } why)
                        message += " " + why;
                }
            }

            // After the update has run, so this is what is on the PC now.
            after = await admin.VersionsAsync(record, ct);
        }
        catch (Exception ex)
        {
            // Also covers cancellation when the application stops. Success is set back to false,
            // since a throw after the health check passed still stops the update, and the message
            // is always set before it is used below.
            success = false;
            message = "The update stopped unexpectedly: " + ex.Message;
        }

        // Every path reaching here has set message, which is why the null-forgiving operator
        // holds.
        if (success)
            job.AddLine(message!);
        else
            job.Fail(message!);

        // A file in the deployment folder that outlives this process. Written before the result is offered. Not fatal: the
        // update already happened, so a folder this couldn't be written to costs nothing but the record.
        string? logId = null;
        try
        {
            // Passes the transcript before AddResult, so the log holds the final line but not the
            // result object.
            logId = UpdateLog.Write(record.Directory, record.Label, startedUtc, DateTimeOffset.UtcNow, success, message!, before, after, health, job.Transcript());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        job.AddResult(new { record.Label, Success = success, Message = message, Health = health, LogId = logId });
        // Complete comes last, so a job seen as Done already carries its result, and only then can
        // TryStart start another.
        job.Complete();
    }
}
