namespace Verity.Installer.Hosting;

/// <summary>
/// Stops the installer once the page has gone away: nothing in progress and no heartbeat for
/// <see cref="Limit"/>.
/// </summary>
public sealed class IdleShutdownService : BackgroundService
{
    /// <summary>"It closes by itself a couple of minutes after you close the browser."</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);

    private readonly BrowserPresence presence;
    private readonly IHostApplicationLifetime lifetime;
    private readonly TimeSpan limit;

    public IdleShutdownService(BrowserPresence presence, IHostApplicationLifetime lifetime)
        : this(presence, lifetime, Limit)
    {
    }

    internal IdleShutdownService(BrowserPresence presence, IHostApplicationLifetime lifetime, TimeSpan limit)
    {
        this.presence = presence;
        this.lifetime = lifetime;
        this.limit = limit;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Checked a couple of dozen times over the limit, so it stops at most a few seconds late.
            while (presence.IdleFor < limit)
                await Task.Delay(limit / 24, stoppingToken);

            lifetime.StopApplication();
        }
        catch (OperationCanceledException)
        {
            // the application is stopping anyway
        }
    }
}
