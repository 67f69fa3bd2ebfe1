using Verity.Installer.Compose;
using Verity.Installer.Wizard;

namespace Verity.Installer.Admin;

/// <summary>
/// A docker command, run on behalf of whoever is at the keyboard, that does not come back.
///
/// Without a guard there is nothing to show for this: after the startup lines there is silence
/// until the command gives up, and on a machine where the engine has hung there is no sign of
/// what to wait for either.
///
/// That silence is a diagnosis in its own right: if the engine still answers, the command is
/// what is stuck, and retrying requests the same pull.
/// </summary>
public static class StartGuard
{
    /// <summary>
    /// From the last thing the command said.
    ///
    /// `compose up` prints a line when each image layer finishes, so any real download or
    /// create keeps this well clear. What it cannot tell apart is a layer stuck for ten minutes
    /// mid-pull.
    /// </summary>
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(10);

    /// <summary>How long the probe is allowed to hang before it counts as the problem.</summary>
    public static readonly TimeSpan EngineCheck = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs <c>compose up</c> and reports a command that has gone quiet as itself.
    ///
    /// The command is stopped once it has said nothing for <see cref="Limit"/>; a command that
    /// is merely slow but still talking is left to finish.
    /// </summary>
    public static async Task<(ComposeRunResult Started, string? Explanation)> UpAsync(
        ComposeRunner compose, InstallJob job, string directory, string label, string retry, CancellationToken ct)
    {
        // Linked so the watcher can stop the command without touching the caller's token, and a
        // caller cancel still reaches the command.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started before the command so quiet time is measured from the start, including a command
        // that never prints anything.
        var watcher = WatchAsync(job, stalled);

        try
        {
            return (await compose.UpAsync(directory, line => job.OnComposeLine(line, null), stalled.Token), null);
        }
        // Only when *our* budget is what ended the command: a cancellation from the caller's
        // token is a person pressing Cancel, not a stalled engine, and has to keep its own
        // meaning further up the stack.
        catch (OperationCanceledException) when (stalled.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Explanation uses ct, not the stalled token, which is already cancelled; the exit
            // code 1 with empty output stands for the command that was stopped.
            return (new ComposeRunResult(1, ""), await ExplainAsync(compose, job, directory, label, retry, ct));
        }
        finally
        {
            // Cancelling here is what ends the watcher loop when the command finishes normally;
            // without it the await below would never complete.
            try { await stalled.CancelAsync(); } catch { /* already being torn down */ }
            try { await watcher; } catch { /* the watcher only watches */ }
        }
    }

    private static async Task WatchAsync(InstallJob job, CancellationTokenSource stalled)
    {
        try
        {
            while (!stalled.IsCancellationRequested)
            {
                // QuietFor is sampled every five seconds, so a stall is caught between ten minutes
                // and about ten minutes five seconds of silence.
                await Task.Delay(TimeSpan.FromSeconds(5), stalled.Token);
                if (job.QuietFor >= Limit)
                    await stalled.CancelAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // the command finished while we were waiting
        }
    }

    private static async Task<string> ExplainAsync(
        ComposeRunner compose, InstallJob job, string directory, string label, string retry, CancellationToken ct)
    {
        // The probe gets its own 30-second budget so a hung engine is reported as such instead of
        // the explanation hanging too.
        if (!await compose.EngineRespondsAsync(EngineCheck, ct))
            return $"Docker has stopped responding, so {label} couldn't be restarted. Nothing has been deleted. "
                + "In Docker Desktop, click the bug icon (Troubleshoot) and choose Restart, or restart this computer. "
                + $"When Docker is running again, {retry}.";

        var message = $"Docker is responding, but it didn't finish starting {label} "
            + $"within {(int)Limit.TotalMinutes} minutes. Nothing has been deleted.";

        // Fetches a fresh status because the command was stopped mid-way and no earlier list
        // reflects what exists now.
        if (await FailureReport.CollectAsync(
                compose, directory, await compose.StatusAsync(directory, ct),
                job.AddLine, ct) is { } explanation)
            return message + " " + explanation;

        return message + $" Restart Docker Desktop, then {retry}. If it happens again, send this log to Quamelin support.";
    }
}
