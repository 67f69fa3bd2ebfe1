namespace Verity.Installer.Hosting;

/// <summary>
/// Whether anyone is still using this installer: the page's heartbeat, the requests it makes,
/// and the jobs that outlive those requests.
/// </summary>
public sealed class BrowserPresence
{
    private readonly object gate = new();
    private int inProgress;
    private DateTimeOffset lastActivity = DateTimeOffset.UtcNow;

    /// <summary>Counts as work in progress until disposed; its end counts as activity.</summary>
    public IDisposable BeginRequest()
    {
        lock (gate) inProgress++;
        return new Work(this);
    }

    /// <summary>The page's heartbeat.</summary>
    public void Beat()
    {
        lock (gate) lastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>How long there has been nothing in progress and no activity; zero while something is in progress.</summary>
    public TimeSpan IdleFor
    {
        get
        {
            lock (gate) return inProgress > 0 ? TimeSpan.Zero : DateTimeOffset.UtcNow - lastActivity;
        }
    }

    private void End()
    {
        lock (gate)
        {
            inProgress--;
            lastActivity = DateTimeOffset.UtcNow;
        }
    }

    private sealed class Work(BrowserPresence presence) : IDisposable
    {
        public void Dispose() => presence.End();
    }
}
