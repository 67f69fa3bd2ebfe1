using System.Runtime.InteropServices;
using Verity.Installer.Hosting;

namespace Verity.Installer.Docker;

/// <summary>
/// Finds out whether Docker is present — and, when it is not, offers Docker Desktop
/// or shows the Docker Engine route rather than a bare "is installed: false".
/// </summary>
public sealed class DockerDetector
{
    /// <summary>
    /// Detects Docker, starts it when it is installed but not running, and waits for
    /// the engine to answer — so moving from the Docker page to setup never asks the
    /// customer to switch Docker Desktop on first. Bounded: after four minutes the
    /// latest detection is returned as it stands.
    /// </summary>
    public async Task<DockerStatus> StartAsync(CancellationToken ct)
    {
        // Without a Docker Desktop launcher there is nothing this installer can start, so a single
        // detection is returned with no waiting.
        var desktop = DockerDesktopExe();
        if (desktop is null)
        {
            return await DetectAsync(ct);
        }

        // Switch on the "Start Docker Desktop when you sign in" setting first. Its settings
        // file may not exist yet, in which case this does nothing and the call after the
        // engine answers gets another chance.
        DockerDesktopSettings.TryEnableStartAtSignIn();

        try
        {
            // UseShellExecute lets Windows launch the program as if opened from the Start menu.
            // The handle is released at once, because only the engine answering matters here.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(desktop) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { /* installed but not launchable — detection reports the truth */ }

        // The deadline is fixed once, before polling. With StartTimeout at four minutes and a poll
        // every three seconds, that is about eighty detections at most, and the last one is
        // returned even when the engine never answered.
        var deadline = DateTime.UtcNow + StartTimeout;
        while (true)
        {
            var status = await DetectAsync(ct);
            // The deadline is checked after a detection, not before, so at least one fresh result
            // is always returned.
            if (status.EngineFound || DateTime.UtcNow > deadline)
            {
                // Try the sign-in setting again, now that Docker Desktop has had the chance
                // to create its settings file.
                DockerDesktopSettings.TryEnableStartAtSignIn();
                return status;
            }
            // Poll every three seconds until the engine answers or the deadline passes.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(4);

    /// <summary>
    /// The Docker Desktop launcher on Windows, or null when it is not installed or this is
    /// not Windows. Checks the per-user location too — recent Docker Desktop releases
    /// install per user rather than for the whole machine.
    /// </summary>
    internal static string? DockerDesktopExe()
    {
        // Docker Desktop is looked for only on Windows; on other systems StartAsync falls straight
        // through to a single detection.
        if (!OperatingSystem.IsWindows()) return null;
        string[] roots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        };
        // The machine-wide location is tried before the per-user one, so a machine-wide install
        // wins when both exist.
        return roots
            .Select(root => Path.Combine(root, "Docker", "Docker", "Docker Desktop.exe"))
            .FirstOrDefault(File.Exists);
    }

    // Docker Desktop on Windows shares the host's drives with its engine under its own
    // mount path rather than the usual /mnt. This tells from the engine's reported
    // platform whether it is Docker Desktop; anything unknown counts as "no".
    internal static bool IsDockerDesktop(string? platform)
        => platform?.Contains("Docker Desktop", StringComparison.OrdinalIgnoreCase) == true;

    public async Task<DockerStatus> DetectAsync(CancellationToken ct)
    {
        // The server version only prints when the engine itself answers. A CLI with no running
        // engine exits non-zero, which counts as "engine not found".
        var (engineOk, version) = await RunAsync("docker", "version --format {{.Server.Version}}", ct);
        var (composeOk, _) = await RunAsync("docker", "compose version", ct);
        string? platform = null;
        if (engineOk)
        {
            // Which mount root Windows drive paths translate to depends on which engine answered.
            // It is recorded here as shared state, on every successful detection, before any paths
            // are built.
            var sysinfo = await RunAsync("docker", "info --format {{.OperatingSystem}}", ct);
            platform = sysinfo.StdOut;
            if (OperatingSystem.IsWindows())
            {
                DockerPath.WindowsDriveRoot = IsDockerDesktop(platform) ? "/run/desktop/mnt/host" : "/mnt";
            }
        }

        // Docker Desktop is installed but no engine has answered yet — it has to be
        // running before any of the above can say so, and that reads exactly like
        // "not installed" in everything else these two fields drive (this page's
        // heading and its install buttons).
        var desktop = DockerDesktopExe();
        var isInstalled = engineOk || desktop is not null;
        // `docker --version` is only run when neither the engine nor Docker Desktop was found,
        // because the || short-circuits. It catches a CLI installed without Docker Desktop whose
        // engine is down.
        isInstalled = isInstalled || (await RunAsync("docker", "--version", ct)).Answered;

        return new DockerStatus(
            EngineFound: engineOk,
            ComposeFound: composeOk,
            Version: engineOk ? version : null,
            InstallOptions: InstallOptionsFor(isInstalled),
            Platform: platform,
            // The CLI answering `docker --version` also counts as installed, even when
            // no engine answers.
            IsInstalled: isInstalled,
            // Installed (the program is there) but its engine has not answered yet —
            // not absent. The page words this "Docker is off" rather than "not here",
            // and hides any install button, which has nothing to offer when it is
            // already there and simply waiting to be started.
            NeedsStart: !engineOk && desktop is not null);
    }

    private static async Task<(bool Answered, string? StdOut)> RunAsync(string fileName, string arguments, CancellationToken ct)
    {
        try
        {
            using var process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            process.Start();
            // Stdout is drained before waiting for exit, because a full output pipe could
            // otherwise block the child and the wait would never end. Stderr is redirected but
            // never read, so a very chatty error stream could still stall the child.
            var stdout = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            // A non-zero exit is treated exactly like a missing program: no output is kept.
            return process.ExitCode == 0 ? (true, stdout.Trim()) : (false, null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // A missing executable surfaces as Win32Exception or FileNotFoundException. Both mean
            // "did not answer", not an error. Cancellation still propagates.
            return (false, null);
        }
    }

    // On Windows, Docker Desktop first and Docker Engine as the route for IT staff;
    // elsewhere, Docker Engine only. Nothing is offered when Docker is already installed.
    private static IReadOnlyList<DockerInstallOption> InstallOptionsFor(bool alreadyInstalled)
    {
        // Install options are empty whenever anything Docker-like is present, so the page never
        // offers to install over an existing installation.
        if (alreadyInstalled)
        {
            return Array.Empty<DockerInstallOption>();
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new[]
            {
                new DockerInstallOption(
                    Name: "Docker Desktop (recommended)",
                    Description: "An ordinary Windows program. Download it, install it like any other program, and open it once. After that it runs quietly in the background and you never need to open it again. It's free for personal use and small organizations. Larger organizations may need a paid plan, and Docker's website has the details.",
                    LinkLabel: "Download Docker Desktop",
                    Url: "https://www.docker.com/products/docker-desktop/"),
                new DockerInstallOption(
                    Name: "Docker Engine (for IT staff)",
                    Description: "Free for every organization, with no program to keep open, but it takes a few technical setup steps. A good choice for a computer used only as a server, or if your organization is too large for Docker Desktop's free plan. Turn on WSL2 first, then install Docker Engine inside it.",
                    LinkLabel: "WSL2 setup guide",
                    Url: "https://learn.microsoft.com/windows/wsl/install"),
            };
        }
        return new[]
        {
            new DockerInstallOption(
                Name: "Docker Engine",
                Description: "Install it with your system's package manager, or with the script at get.docker.com. Then check that the 'docker compose' command works.",
                LinkLabel: "Docker Engine install docs",
                Url: "https://docs.docker.com/engine/install/"),
        };
    }
}
