using System.Collections;
using System.Globalization;
using System.Text.Json;
using Verity.Installer.Compose;
using Verity.Installer.Hosting;

namespace Verity.Installer.Wizard;

/// <summary>
/// The transcript of one install pass over the confirmed products.
///
/// It is written by the install and polled by the browser, so everything is
/// under a lock: the writer appends lines as Compose reports them, the reader
/// asks "what is new since line N". Keeping lines keyed by position (rather
/// than draining them) is what lets two pollers both watch the same job, and
/// is what lets a refreshed page see the entire transcript from the start.
/// </summary>
public sealed class InstallJob
{
    private const string VolumePrompt = "Recreate (data will be lost)?";

    private readonly object gate = new();
    private readonly List<string> lines = new();
    private readonly List<object> results = new();
    private string phase = "prepare";
    private string? label;
    private long bytesDone;
    private long? bytesTotal;
    private int? percent;
    private double bytesPerSecond;
    private readonly Queue<(DateTimeOffset, long Bytes)> samples = new();
    private DateTimeOffset lastProgressLine = DateTimeOffset.MinValue;
    private readonly Dictionary<string, string> lastServiceState = new(StringComparer.Ordinal);
    private bool done;
    private string? error;

    public bool Done
    {
        get
        {
            lock (gate)
                return done;
        }
    }

    public void Begin(string deploymentLabel, string verb = "Installing")
    {
        lock (gate)
        {
            // The transcript, results and quiet count carry over from one deployment to the next
            // in the same pass. Only the progress and service-state tracking start fresh.
            label = deploymentLabel;
            phase = "prepare";
            bytesDone = 0;
            bytesTotal = null;
            percent = null;
            bytesPerSecond = 0;
            samples.Clear();
            lastServiceState.Clear();
        }

        AddLine($"{verb} {deploymentLabel}.");
    }

    /// <summary>Moves to a new phase and announces it in the transcript.</summary>
    public void SetPhase(string newPhase, string announcement)
    {
        lock (gate) phase = newPhase;
        AddLine(announcement);
    }

    public void AddLine(string line) => AddLine(line, countsAsActivity: true);

    private void AddLine(string line, bool countsAsActivity)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (gate)
        {
            // TrimEnd removes the trailing whitespace or newline Compose leaves. Blank lines were
            // dropped above.
            lines.Add(line.TrimEnd());

            // Anything that reaches the transcript is evidence that the work is
            // going somewhere.
            if (countsAsActivity) quiet = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Compose's own output, made legible, and measured.
    /// </summary>
    public void OnComposeLine(string line, PullTracker? tracker)
    {
        // Compose asks whether to recreate a volume it no longer recognises.
        // The volume is kept with its data, so the prompt is replaced with
        // what actually happened.
        var prompt = line.IndexOf(VolumePrompt, StringComparison.Ordinal);
        if (prompt >= 0)
        {
            // The volume name is taken from the first double-quoted text before the prompt. If
            // there is none, a generic phrase is used.
            var volume = line[..prompt].Split('"') is { Length: >= 2 } q ? q[1] : "A storage volume";
            AddLine($"{volume} was set up differently from what Docker expected. Docker kept it as it is, with its data, and carried on.");
            // Only what follows the prompt is parsed, so any event Compose wrote on the same line
            // is still handled.
            line = line[(prompt + VolumePrompt.Length)..];
        }

        var ev = ComposeEvent.TryParse(line);
        if (ev is null)
        {
            AddLine(line);
            return;
        }

        if (tracker != null)
        {
            tracker.Observe(ev);
            UpdateDownload(tracker);
        }

        // A single layer reporting its own ticks is the noise; the aggregate
        // line from UpdateDownload is what a person should be reading.
        if (ev.ParentId == null) AddLine(ev.Describe());
    }

    /// <summary>
    /// The state of the job for the browser, with the transcript lines added
    /// since <paramref name="since"/>.
    /// </summary>
    public object Snapshot(int since)
    {
        lock (gate)
        {
            // A poller with a stale or bogus position gets an empty or full list rather than an
            // exception. Next is the position to send on the next poll.
            since = Math.Clamp(since, 0, lines.Count);
            return new
            {
                deployment = label,
                phase,
                percent,
                bytesDone,
                bytesTotal,
                bytesPerSecond = (long)bytesPerSecond,
                lines = lines.Skip(since).ToList(),
                next = lines.Count,
                done,
                error,
                results = done ? results.ToList() : null
            };
        }
    }

    /// <summary>Everything logged so far, for the bug report.</summary>
    public string Transcript()
    {
        lock (gate)
            return string.Join(Environment.NewLine, lines);
    }

    private void UpdateDownload(PullTracker tracker)
    {
        string? report = null;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            bytesDone = tracker.BytesDone;

            // Bytes that moved count as news from Docker.
            if (bytesDone != lastActivityBytes)
            {
                lastActivityBytes = bytesDone;
                quiet = TimeSpan.Zero;
            }

            bytesTotal = tracker.EstimatedTotal;
            percent = tracker.Percent;

            samples.Enqueue((now, bytesDone));
            // Keeps about the last five seconds of samples, but never empties the queue. The
            // newest sample stays, so Peek below always has an element.
            while (samples.Count > 1 && now - samples.Peek().Item1 > TimeSpan.FromSeconds(5))
                samples.Dequeue();

            var oldest = samples.Peek();
            var span = (now - oldest.Item1).TotalSeconds;
            // The speed is measured over the window, from its oldest sample to now. Over half a
            // second or less the last speed is kept, so the first tick of a download does not show
            // a wild rate. For example, 20 MB moved over 4 s gives 5 MB/s. The Max stops a
            // negative speed if the tracker's count goes down.
            bytesPerSecond = span > 0.5 ? Math.Max(0, (bytesDone - oldest.Item2) / span) : bytesPerSecond;

            // The transcript shows this too, but only every few seconds, so
            // the bar and the number move smoothly in between.
            if (now - lastProgressLine > TimeSpan.FromSeconds(4) && bytesTotal is > 0)
            {
                lastProgressLine = now;
                report = $"Downloaded {Size(bytesDone)} of about {Size(bytesTotal.Value)}"
                    + (percent is { } p ? $" ({p}%)" : "")
                    + (bytesPerSecond > 0 ? $" at {Size((long)bytesPerSecond)}/s" : "");
            }
        }
        // AddLine takes the lock itself, so the report is built under the lock and added after the
        // lock is released.
        if (report != null) AddLine(report);
    }

    /// <summary>
    /// What each container is doing while nothing else is being logged.
    /// Only changes are reported, so a healthy install adds a line or two an
    /// hour rather than one a second.
    /// </summary>
    public void NoteServices(IReadOnlyList<ComposeServiceState> services)
    {
        foreach (var s in services)
        {
            var state = string.IsNullOrWhiteSpace(s.Health) ? s.State : $"{s.State} ({s.Health})";
            bool changed;
            lock (gate)
            {
                // A service seen for the first time always counts as a change, so each service is
                // reported once.
                changed = !lastServiceState.TryGetValue(s.Service, out var before) || before != state;
                lastServiceState[s.Service] = state;
            }

            if (changed) AddLine($"{s.Service}: {state}");
        }
    }

    public void AddResult(object result)
    {
        lock (gate) results.Add(result);
    }

    public void Fail(string message)
    {
        lock (gate) error = message;
        AddLine(message);
    }

    public void Complete()
    {
        lock (gate)
        {
            phase = "done";
            done = true;
        }
    }

    /// <summary>
    /// How long the current phase has said nothing.
    /// </summary>
    public TimeSpan QuietFor
    {
        get
        {
            lock (gate) return quiet;
        }
    }

    private TimeSpan quiet;

    private long lastActivityBytes;

    private static int Minutes(TimeSpan t) => (int)Math.Round(t.TotalMinutes);

    /// <summary>
    /// Adds a warning to the transcript whenever the current phase has been
    /// quiet for <paramref name="quietFor"/>.
    /// </summary>
    public Task WatchForStallsAsync(TimeSpan quietFor, CancellationToken ct) =>
        WatchForStallsAsync(
            quietFor,
            TimeSpan.FromSeconds(15),
            () => DateTimeOffset.UtcNow,
            ct);

    /// <summary>
    /// A gap between two ticks longer than this (plus the tick itself) means
    /// the computer was asleep.
    /// </summary>
    public static readonly TimeSpan SleepGap = TimeSpan.FromMinutes(2);

    /// <summary>
    /// What actually watches. The quiet count grows by the time the clock
    /// shows between two ticks, so delays that overrun on a loaded machine
    /// are counted in full, while a gap caused by sleep is not counted.
    /// </summary>
    internal async Task WatchForStallsAsync(TimeSpan quietFor, TimeSpan tick, Func<DateTimeOffset> clock, CancellationToken ct)
    {
        var lastTick = clock();
        var warnedAtQuiet = TimeSpan.Zero;
        try
        {
            while (!Done)
            {
                await Task.Delay(tick, ct);

                var now = clock();
                var observed = now - lastTick;
                lastTick = now;

                // A machine that slept shows a long gap between two ticks. That
                // is not Docker being slow, so it is not counted as quiet.
                if (observed > SleepGap + tick)
                {
                    // Warnings and sleep notices pass countsAsActivity false. If they reset quiet,
                    // the watcher would silence itself after its own first message.
                    AddLine($"This computer was asleep for about {Minutes(observed)} minutes. Waiting for Docker again.", countsAsActivity: false);
                    continue;
                }

                string? warning = null;
                lock (gate)
                {
                    // The count grows by the clock's gap between ticks, not by the tick length, so
                    // a delay that overran on a busy machine is counted in full. For example, a 15
                    // s tick that took 40 s adds 40 s of quiet.
                    quiet += observed;

                    // Activity reset the quiet count since the last warning.
                    if (quiet < warnedAtQuiet) warnedAtQuiet = TimeSpan.Zero;

                    // Each warning fires after another full quietFor beyond the last one. With
                    // quietFor at 10 minutes, warnings come at about 10, 20 and 30 minutes of
                    // silence, not on every tick after the first.
                    if (!done && quiet - warnedAtQuiet >= quietFor)
                    {
                        warnedAtQuiet = quiet;
                        var minutes = Minutes(quiet);
                        warning = phase switch
                        {
                            "pull" =>
                                $"Nothing has arrived for {minutes} minutes (downloaded {Size(bytesDone)} so far). "
                                + "Check this computer's internet connection, and that Docker is running and not paused. "
                                + "Some workplace firewalls block downloads from ghcr.io, where Verity's programs come from.",
                            "start" =>
                                $"No news from Docker for {minutes} minutes. If it stays silent for {Minutes(Admin.StartGuard.Limit)} "
                                + "minutes, the installer stops waiting and checks that Docker is still responding.",
                            _ => $"No news from Docker for {minutes} minutes. Check that Docker is running and not paused."
                        };
                    }
                }

                if (warning != null) AddLine(warning, countsAsActivity: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal static string Size(long bytes) => bytes switch
    {
        >= 1_000_000_000 => (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
        >= 1_000_000 => (bytes / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        >= 1_000 => (bytes / 1000d).ToString("0", CultureInfo.InvariantCulture) + " kB",
        _ => bytes.ToString(CultureInfo.InvariantCulture) + " B"
    };
}

/// <summary>
/// One install at a time is the contract with Docker: two concurrent
/// <c>compose up</c>s over the same products would race over ports and
/// volumes.
/// </summary>
public sealed class InstallJobs(
    ComposeRunner compose,
    Admin.DeploymentAdmin admin,
    WizardSession session,
    Hosting.BrowserPresence presence,
    Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime)
{
    private readonly object gate = new();
    private InstallJob? current;

    public InstallJob? Current
    {
        get
        {
            lock (gate) return current;
        }
    }

    public bool TryStart()
    {
        InstallJob job;
        lock (gate)
        {
            // The check and the swap share the lock, so two requests cannot both start an install.
            // A finished job is replaced, and its transcript is gone with it.
            if (current is { Done: false }) return false;
            current = new InstallJob();
            job = current;
            // Started inside the lock, so the job is current before it begins writing.
            _ = Task.Run(() => RunAsync(job));
        }

        return true;
    }

    private async Task RunAsync(InstallJob job)
    {
        using var keepAlive = presence.BeginRequest();
        var ct = lifetime.ApplicationStopping;

        // A deployment that never answers must not look like a hung installer:
        // say something after every stretch of silence, until there is news.
        _ = job.WatchForStallsAsync(Admin.UpgradeJobs.QuietWarning, ct);

        try
        {
            // The list is copied, so a change to the session's deployments during the install does
            // not break the loop.
            foreach (var deployment in session.Deployments.ToList())
                await InstallOneAsync(job, deployment, ct);
        }
        catch (Exception ex)
        {
            job.Fail("The install stopped unexpectedly: " + ex.Message);
        }
        finally
        {
            // Complete runs even after a failure. Without it, Done would never turn true and
            // TryStart would refuse every later install.
            job.Complete();
        }
    }

    private async Task InstallOneAsync(InstallJob job, ClaimedDeployment deployment, CancellationToken ct)
    {
        var dir = deployment.OutputDirectory;
        job.Begin(deployment.Label);

        // A product installed before gets its volumes checked and repaired
        // first, so the containers started below mount the owner's storage.
        var record = admin.Find(deployment.Label);
        if (record != null)
        {
            job.SetPhase("prepare", "Checking this product's folders.");
            await admin.ReconcileVolumesAsync(record, job.AddLine, ct);
        }

        job.SetPhase("pull", $"Downloading {deployment.Label}.");

        var tracker = new PullTracker();
        var pull = await compose.PullAsync(dir, line => job.OnComposeLine(line, tracker), ct);
        if (!pull.Success)
        {
            job.AddLine("The download did not finish.");
            job.AddResult(new { deployment = deployment.Label, ok = false, started = false, failedStage = "pull", output = pull.Output, health = (Admin.HealthReport?)null });
            return;
        }

        job.SetPhase("start", $"Starting {deployment.Label}.");
        var (up, startFailure) = await Admin.StartGuard.UpAsync(
            compose, job, dir, deployment.Label, "try the install again", ct);
        // A start-guard failure means the start was given up as silent or unresponsive. No failure
        // report is collected, unlike the plain failed start below.
        if (startFailure != null)
        {
            job.AddLine(startFailure);
            job.AddResult(new { deployment = deployment.Label, ok = false, started = false, failedStage = "start", output = pull.Output + Environment.NewLine + up.Output, health = (Admin.HealthReport?)null });
            return;
        }

        if (!up.Success)
        {
            job.AddLine(deployment.Label + " did not start.");
            await Admin.FailureReport.CollectAsync(
                compose, dir, await compose.StatusAsync(dir, ct), job.AddLine, ct);
            job.AddResult(new { deployment = deployment.Label, ok = false, started = false, failedStage = "start", output = pull.Output + Environment.NewLine + up.Output, health = (Admin.HealthReport?)null });
            return;
        }

        job.SetPhase("health", $"Waiting for {deployment.Label} to answer.");
        var health = await Admin.DeploymentHealth.WaitAsync(async token =>
        {
            var services = await compose.StatusAsync(dir, token);
            job.NoteServices(services);
            return services;
        }, up.Output, ct);
        job.AddLine(health.Healthy ? $"{deployment.Label} is answering." : health.Summary);

        // The failure details are gathered only when the deployment did not answer; a healthy
        // deployment needs no report.
        if (!health.Healthy)
            await Admin.FailureReport.CollectAsync(compose, dir, health.Services, job.AddLine, ct);

        job.AddResult(new { deployment = deployment.Label, ok = health.Healthy, started = true, failedStage = health.Healthy ? (string?)null : "health", output = pull.Output + Environment.NewLine + up.Output, health = (Admin.HealthReport?)health });
    }
}
