using System.Diagnostics;
using Photino.NET;

namespace Verity.Installer.Hosting;

/// <summary>
/// The installer's own window, where one can open (only Windows opens one), and the console text
/// shown before any window or host exists.
/// </summary>
public static class AppWindow
{
    private static PhotinoWindow? window;

    public static bool IsOpen => window is not null;

    /// <summary>False when --browser asks for a tab, and wherever no native window opens.</summary>
    public static bool CanShow(string[] args) =>
        OperatingSystem.IsWindows() && !args.Contains("--browser", StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs before any window exists, so the text goes to the console.</summary>
    public static void Notice(string message, bool error = false) =>
        (error ? Console.Error : Console.Out).WriteLine(message);

    /// <summary>
    /// Opens the window on its own STA thread and returns at once. The window counts as work in
    /// progress while it is open; <paramref name="onClosed"/> runs when it closes.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Show(string url, BrowserPresence presence, Action onClosed)
    {
        var thread = new Thread(() =>
        {
            using (presence.BeginRequest())
            {
                window = new PhotinoWindow()
                    .SetTitle("Verity Installer")
                    .SetUseOsDefaultSize(true)
                    .Load(url);
                window.WaitForClose();
                window = null;
            }

            onClosed();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Restores and raises the window; false when there is none.</summary>
    public static bool BringToFront()
    {
        var open = window;
        if (open is null) return false;
        open.Invoke(() =>
        {
            open.SetMinimized(false);
            open.SetTopMost(true);
            open.SetTopMost(false);
        });
        return true;
    }

    /// <summary>Opens an absolute http(s) address in the user's browser; false for anything else.</summary>
    public static bool OpenInBrowser(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;

        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        return true;
    }
}
