using System.Diagnostics;
using System.Reflection;
using Verity.Installer.Admin;
using Verity.Installer.Bootstrap;
using Verity.Installer.Compose;
using Verity.Installer.Docker;
using Verity.Installer.Hosting;
using Verity.Installer.Wizard;
using Microsoft.Extensions.FileProviders;

var noBrowser = args.Contains("--no-browser", StringComparer.OrdinalIgnoreCase)
    || string.Equals(Environment.GetEnvironmentVariable("VERITY_NO_BROWSER"), "1", StringComparison.Ordinal);

// Use a native window only when one plausibly exists: the user did not ask
// for --no-browser, and the machine can open a window at all. Everything else
// falls back to a browser tab.
var useWindow = !noBrowser && AppWindow.CanShow(args);

var builder = WebApplication.CreateBuilder(args.Where(a =>
    !a.Equals("--no-browser", StringComparison.OrdinalIgnoreCase)
    && !a.Equals("--browser", StringComparison.OrdinalIgnoreCase)).ToArray());

// The licensing hub. Baked in at build time per channel; the `HubEndpoint`
// config value overrides the baked value so this stays testable against an
// arbitrary endpoint.
var bakedHubEndpoint = Assembly.GetExecutingAssembly()
    .GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "VerityHubEndpoint")?.Value;

var hubEndpoint = builder.Configuration["HubEndpoint"];
if (string.IsNullOrWhiteSpace(hubEndpoint))
{
    hubEndpoint = bakedHubEndpoint;
}

if (string.IsNullOrWhiteSpace(hubEndpoint))
{
    AppWindow.Notice(
        "No licensing hub endpoint is configured, so this build cannot redeem a claim code.\n"
        + "\n"
        + "This binary was built without one baked in. Either set the HubEndpoint config value:\n"
        + "\n"
        + "    HubEndpoint=https://hub-dev.example ./Verity.Installer\n"
        + "\n"
        + "or rebuild with one:\n"
        + "\n"
        + "    dotnet run --project src/Verity.Installer -p:VerityHubEndpoint=https://hub-dev.example\n"
        + "\n"
        + "Released builds carry the right value for their channel; see infra/get-host and issue #5.",
        error: true);
    return 1;
}

if (!Uri.TryCreate(hubEndpoint, UriKind.Absolute, out var hubUri)
    || (hubUri.Scheme != Uri.UriSchemeHttps && hubUri.Scheme != Uri.UriSchemeHttp))
{
    AppWindow.Notice($"HubEndpoint is not a valid absolute http(s) URL: {hubEndpoint}", error: true);
    return 1;
}

// Single instance, decided BEFORE binding a port so a second start never takes
// a second port or shows a second window. The lock is held for the process's
// lifetime; the kernel releases it on any exit, including a crash. See #70.
var instanceLock = InstanceLock.TryAcquire(InstanceLock.DefaultPath);
if (instanceLock is null)
{
    var existing = await ExistingInstanceAsync(InstanceLock.DefaultPath);
    if (existing is null)
    {
        // Someone holds the lock but has not finished starting up. Their window
        // will appear momentarily; opening a duplicate would be the exact bug
        // this prevents.
        Console.WriteLine("The Verity Installer is already starting up in another window.");
        return 0;
    }

    Console.WriteLine();
    Console.WriteLine("  The Verity Installer is already running. Opening it at:");
    Console.WriteLine();
    Console.WriteLine($"      {existing}");
    Console.WriteLine();

    if (!noBrowser)
    {
        var focused = await TryFocusAsync(existing);
        if (!focused)
        {
            OpenBrowser(existing);
        }
    }

    return 0;
}

using var heldInstanceLock = instanceLock;

var hasExplicitUrls = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS"))
    || !string.IsNullOrWhiteSpace(builder.Configuration["urls"]);

if (!hasExplicitUrls)
{
    builder.WebHost.UseUrls("http://127.0.0.1:0");
}

builder.Services.AddHttpClient<BootstrapClient>(c => c.BaseAddress = hubUri);
builder.Services.AddHttpClient<TrialRequestClient>(c => c.BaseAddress = hubUri);
builder.Services.AddSingleton<DockerDetector>();
builder.Services.AddSingleton<DockerSetup>();
builder.Services.AddSingleton<BundleWriter>();
builder.Services.AddSingleton<ComposeRunner>();
builder.Services.AddSingleton<WizardSession>();
builder.Services.AddSingleton(new PendingTrialStore());
builder.Services.AddSingleton<InstallJobs>();
builder.Services.AddSingleton<UpgradeJobs>();
builder.Services.AddSingleton<ComposeOverrideWriter>();
builder.Services.AddSingleton<HostManifestStore>();
builder.Services.AddSingleton<HostLayoutService>();
builder.Services.AddSingleton<DeploymentAdmin>();
builder.Services.AddSingleton<BrowserPresence>();
builder.Services.AddHostedService<IdleShutdownService>();

var app = builder.Build();

// Whether this host already had a manifest when it started: decides whether
// the page opens as the console or as first-time setup.
var startedWithManifest = app.Services.GetRequiredService<HostManifestStore>().Current is not null;

// The wizard UI is compiled into this assembly and works offline: it talks only
// to the local API below.
var assets = new ManifestEmbeddedFileProvider(Assembly.GetExecutingAssembly(), "wwwroot");
app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = assets });
app.UseStaticFiles(new StaticFileOptions { FileProvider = assets });

app.Use(async (context, next) =>
{
    var presence = context.RequestServices.GetRequiredService<BrowserPresence>();
    using var _ = presence.BeginRequest();
    await next();
});

app.MapPost("/api/heartbeat", (BrowserPresence presence) =>
{
    presence.Beat();
    return Results.NoContent();
});

// Names the host, so the next Installer to start can tell "our own browser
// window was reopened" apart from "another program is using this port". Kept
// cheap and side-effect free: it is polled while another start is deciding.
app.MapGet("/api/instance", () => Results.Ok(new { service = "verity-installer", pid = Environment.ProcessId }));

// Bring the open window to the front. 409 when there is no window to bring
// forward (a browser-tab host), which tells a second start to open a tab.
app.MapPost("/api/window/focus", () =>
    AppWindow.BringToFront() ? Results.NoContent() : Results.Conflict());

// Open http(s) links in the user's own browser rather than a blank Photino
// window. Answered only while a native window is open.
app.MapPost("/api/open-external", (OpenExternalRequest request) =>
    AppWindow.IsOpen && AppWindow.OpenInBrowser(request.Url)
        ? Results.NoContent()
        : Results.BadRequest());

app.MapGet("/api/host", (
    HostManifestStore manifests,
    HostLayoutService layout,
    DeploymentAdmin admin,
    WizardSession session) =>
{
    var manifest = manifests.Current;
    return Results.Ok(new
    {
        mode = startedWithManifest ? "console" : "setup",
        platform = OperatingSystem.IsWindows() ? "windows" : "other",
        hostname = Environment.MachineName,
        manifestPath = manifests.Path,
        layout = layout.Preview(manifest?.InstallRoot, manifest?.DataRoot),
        docker = session.Docker,
        // Deployments claimed earlier in this session, before anything is installed.
        pending = session.Deployments.Select(d => new { label = d.Label, outputDirectory = d.OutputDirectory }),
        deployments = (manifest?.Deployments ?? []).Select(d => new
        {
            label = d.Label,
            directory = d.Directory,
            tenantId = d.TenantId,
            installedUtc = d.InstalledUtc,
            lastUpgradedUtc = d.LastUpgradedUtc,
            lastManualBackupUtc = d.LastManualBackupUtc,
            adopted = d.Adopted,
            volumes = d.Volumes,
            settings = admin.ReadSettings(d),
        }),
    });
});

app.MapPost("/api/host/layout/preview", (LayoutRequest request, HostLayoutService layout) =>
    Results.Ok(layout.Preview(request.InstallRoot, request.DataRoot))
);

app.MapPost("/api/host/layout", (LayoutRequest request, HostLayoutService layout) =>
{
    var preview = layout.Preview(request.InstallRoot, request.DataRoot);
    if (!preview.Ok)
    {
        return Results.BadRequest(preview);
    }

    layout.Apply(preview.InstallRoot, preview.DataRoot);
    return Results.Ok(preview);
});

app.MapPost("/api/host/layout/browse", (BrowseRequest request) =>
{
    // No native folder picker outside Windows; answer supported=false and the page
    // falls back to a text field.
    if (!OperatingSystem.IsWindows())
    {
        return Results.Ok(new { supported = false, path = (string?)null });
    }

    var title = request.Field == "dataRoot" ? "Choose the data folder" : "Choose the application folder";
    var path = FolderPicker.Browse(title, request.Current);
    return Results.Ok(new { supported = true, path });
});

app.MapPost("/api/wizard/docker/check", async (DockerDetector detector, DockerSetup setup, WizardSession session, CancellationToken ct) =>
{
    session.Docker = await detector.DetectAsync(ct);
    if (session.Docker.EngineFound)
    {
        // Running now, so a restart this Installer scheduled is no longer needed
        // and must not fire later.
        setup.Clear();
    }

    return Results.Ok(session.Docker);
});

app.MapPost("/api/wizard/docker/start", async (DockerDetector detector, WizardSession session, CancellationToken ct) =>
{
    session.Docker = await detector.StartAsync(ct);
    return Results.Ok(session.Docker);
});

// Runs the whole setup: installs what is missing, starts the engine, and picks
// the backend. Returns at once; the page follows the running copy's log with
// GET /api/wizard/docker/setup (the same pattern the installer uses).
app.MapPost("/api/wizard/docker/setup", (DockerSetupResume? resume, DockerSetup setup) =>
    Results.Ok(setup.Start(resume)));

app.MapGet("/api/wizard/docker/setup", (DockerSetup setup) => Results.Ok(setup.State()));

// Reboot the machine now, from the result page.
app.MapPost("/api/wizard/docker/setup/restart", (DockerSetup setup) =>
{
    setup.RestartNow();
    return Results.NoContent();
});

// Picked up by the next Installer to start: it continues the run and retires
// this now-stale copy, so the host is back on the current build afterwards.
app.MapGet("/api/wizard/docker/setup/resume", (DockerSetup setup) =>
{
    var resume = setup.TakeResume();
    return resume is null ? Results.NoContent() : Results.Ok(resume);
});

app.MapPost("/api/wizard/deployments", async (
    ClaimDeploymentRequest request,
    BootstrapClient bootstrap,
    DeploymentAdmin admin,
    WizardSession session,
    PendingTrialStore pending,
    CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.Label))
    {
        return Results.BadRequest(new { error = "A label is required (e.g. \"Navigator\") — used only to name the local install folder." });
    }

    ClaimResult claim;
    try
    {
        claim = await bootstrap.ClaimAsync(request.ClaimCode, ct);
    }
    catch (BootstrapException ex)
    {
        claim = ClaimResult.Failure(ex.Message);
    }

    if (!claim.Success || claim.Bundle is null)
    {
        return Results.BadRequest(new { error = claim.Error });
    }

    var record = await admin.RegisterAsync(request.Label, claim.Bundle, ct);

    session.Deployments.RemoveAll(d => string.Equals(d.Label, request.Label, StringComparison.OrdinalIgnoreCase));
    session.Deployments.Add(new ClaimedDeployment(request.Label, record.Directory, claim.Bundle));
    // Redeemed — stop offering this code again if the page comes back to life.
    pending.Clear(request.ClaimCode);
    return Results.Ok(new { outputDirectory = record.Directory, tenantId = claim.Bundle.TenantId, volumes = record.Volumes });
});

// The products the hub accepts a trial request for.
app.MapGet("/api/wizard/trial-products", async (TrialRequestClient trial, CancellationToken ct) =>
{
    var products = await trial.GetProductsAsync(ct);
    return Results.Ok(products);
});

app.MapPost("/api/wizard/trial-request", async (TrialRequestRequest request, TrialRequestClient trial, PendingTrialStore pending, CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.DisplayName) || string.IsNullOrWhiteSpace(request.ContactEmail) || string.IsNullOrWhiteSpace(request.Product))
    {
        return Results.BadRequest(new { error = "Organization name, contact email, and product are all required." });
    }

    var result = await trial.RequestAsync(request.DisplayName, request.ContactEmail, request.Product, ct);
    if (!result.Success || result.ClaimCode is null)
    {
        return Results.BadRequest(new { error = result.Error, codeEmailedTo = result.CodeEmailedTo });
    }

    // Keep it (this machine only, 24h) so quitting the wizard and coming back to
    // redeem the freshly emailed code does not start from a blank form.
    pending.Save(new PendingTrial(result.ClaimCode, request.Product, request.DisplayName.Trim(), request.ContactEmail.Trim(), DateTimeOffset.UtcNow));
    return Results.Ok(new { claimCode = result.ClaimCode, product = request.Product });
});

// A request not yet redeemed on this machine: reopening the wizard offers to
// resume entering its code rather than starting over. Absent once it has been
// redeemed, and gone after a day whether or not it was.
app.MapGet("/api/wizard/pending-trial", (PendingTrialStore pending) =>
{
    var entry = pending.Load(DateTimeOffset.UtcNow);
    return entry is null
        ? Results.NoContent()
        : Results.Ok(new { claimCode = entry.ClaimCode, product = entry.Product, organization = entry.Organization, email = entry.Email });
});

// Forget a deployment this Installer registered (its files and data are untouched),
// and clear it from the wizard's own list.
app.MapDelete("/api/wizard/deployments/{label}", (string label, DeploymentAdmin admin, WizardSession session) =>
{
    session.Deployments.RemoveAll(d => string.Equals(d.Label, label, StringComparison.OrdinalIgnoreCase));
    admin.Forget(label);
    return Results.Ok();
});

app.MapPost("/api/wizard/install", async (InstallJobs jobs, DockerDetector detector, WizardSession session, CancellationToken ct) =>
{
    session.Docker ??= await detector.DetectAsync(ct);

    if (session.Docker is null || !session.Docker.EngineFound || !session.Docker.ComposeFound)
    {
        return Results.BadRequest(new { error = "Docker Engine + Compose must be detected before installing." });
    }

    if (session.Deployments.Count == 0)
    {
        return Results.BadRequest(new { error = "No deployments have been claimed yet." });
    }

    return jobs.TryStart()
        ? Results.Accepted("/api/wizard/install/progress", new { started = true })
        : Results.Conflict(new { error = "An install is already running." });
});

// Progress is polled rather than streamed. Clients pass ?since to fetch only
// new lines.
app.MapGet("/api/wizard/install/progress", (int? since, InstallJobs jobs) =>
{
    var job = jobs.Current;
    return job is null ? Results.NotFound(new { error = "No install has been started." }) : Results.Ok(job.Snapshot(since ?? 0));
});

app.MapGet("/api/deployments/{label}/status", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
        Results.Ok(new { services = await admin.StatusAsync(record, ct) })));

// What each image is serving now, and what it would be replaced with.
app.MapGet("/api/deployments/{label}/versions", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
        Results.Ok(new { services = await admin.VersionsAsync(record, ct) })));

// Starts an update of one deployment and returns at once; the page follows it
// with GET .../upgrade/progress.
app.MapPost("/api/deployments/{label}/upgrade", async (string label, DeploymentAdmin admin, UpgradeJobs upgrades) =>
    await WithDeploymentAsync(admin, label, record => Task.FromResult(upgrades.TryStart(record)
        ? Results.Accepted($"/api/deployments/{Uri.EscapeDataString(label)}/upgrade/progress", new { started = true })
        : Results.Conflict(new { error = $"{label} is already being updated." }))));

app.MapGet("/api/deployments/{label}/upgrade/progress", (string label, int? since, UpgradeJobs upgrades) =>
{
    var job = upgrades.Find(label);
    return job is null
        ? Results.NotFound(new { error = "No update has been started for this product." })
        : Results.Ok(job.Snapshot(since ?? 0));
});

// Saved update sessions, so the console can show what happened in a session
// that has since been replaced by a later one.
app.MapGet("/api/deployments/{label}/update-logs", async (string label, DeploymentAdmin admin) =>
    await WithDeploymentAsync(admin, label, record => Task.FromResult(Results.Ok(new
    {
        folder = UpdateLog.FolderFor(record.Directory),
        logs = UpdateLog.List(record.Directory),
    }))));

app.MapGet("/api/deployments/{label}/update-logs/{id}", async (string label, string id, DeploymentAdmin admin) =>
    await WithDeploymentAsync(admin, label, record =>
    {
        var content = UpdateLog.Read(record.Directory, id);
        return Task.FromResult(content is null
            ? Results.NotFound(new { error = "That update log isn't there any more." })
            : Results.Ok(new { id, content }));
    }));

app.MapGet("/api/deployments/{label}/health", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var report = await admin.CheckHealthAsync(record, null, ct, TimeSpan.FromSeconds(5));
        return Results.Ok(report);
    }));

// Stop tracking a deployment on this host. Its files and data are untouched.
app.MapPost("/api/deployments/{label}/forget", (string label, DeploymentAdmin admin, WizardSession session) =>
{
    var record = admin.Find(label);
    if (record is null)
    {
        return Results.NotFound(new { error = $"No deployment called \"{label}\" is registered on this host." });
    }

    admin.Forget(record.Label);
    session.Deployments.RemoveAll(d => string.Equals(d.Label, record.Label, StringComparison.OrdinalIgnoreCase));
    return Results.Ok(new AdminResult(true, $"{record.Label} is no longer listed here. Its files and data were left as they were.", null));
});

// The single destructive path. See DeploymentAdmin.DeleteEverythingAsync.
app.MapPost("/api/deployments/{label}/delete-everything", async (string label, DeleteEverythingRequest request, DeploymentAdmin admin, WizardSession session, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.DeleteEverythingAsync(record, request.Confirm, ct);
        if (result.Success)
        {
            session.Deployments.RemoveAll(d => string.Equals(d.Label, record.Label, StringComparison.OrdinalIgnoreCase));
        }

        return result.Success ? Results.Ok(result) : Results.BadRequest(result);
    }));

app.MapPost("/api/deployments/{label}/remove", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.RemoveContainersAsync(record, ct);
        return Results.Ok(result);
    }));

app.MapPost("/api/deployments/{label}/backup", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.BackupNowAsync(record, ct);
        return Results.Ok(result);
    }));

// Stop and start a deployment.
app.MapPost("/api/deployments/{label}/stop", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.StopAsync(record, ct);
        return Results.Ok(result);
    }));

app.MapPost("/api/deployments/{label}/start", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.StartAsync(record, ct);
        return Results.Ok(result);
    }));

app.MapGet("/api/deployments/{label}/logs", async (string label, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.LogsAsync(record, ct);
        return Results.Ok(result);
    }));

app.MapPut("/api/deployments/{label}/retention", async (string label, RetentionRequest request, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.SetRetentionAsync(record, request.Days, ct);
        return result.Success ? Results.Ok(result) : Results.BadRequest(result);
    }));

// Where a volume's data lives, and whether a proposed location is usable. The
// check runs when the path changes, before it is saved: see #68.
app.MapPost("/api/deployments/{label}/storage/check", (string label, StorageRequest request) =>
    Results.Ok(DeploymentAdmin.CheckVolumeLocation(request.Volume, request.HostPath)));

app.MapPut("/api/deployments/{label}/storage", async (string label, StorageRequest request, DeploymentAdmin admin, CancellationToken ct) =>
    await WithDeploymentAsync(admin, label, async record =>
    {
        var result = await admin.SetVolumeLocationAsync(record, request.Volume, request.HostPath, ct);
        return result.Success ? Results.Ok(result) : Results.BadRequest(result);
    }));

app.MapPost("/api/deployments/adopt", (AdoptRequest request, DeploymentAdmin admin) =>
{
    var result = admin.Adopt(request.Label, request.Directory);
    if (!result.Success)
    {
        return Results.BadRequest(result);
    }

    return Results.Ok(result);
});

static async Task<IResult> WithDeploymentAsync(DeploymentAdmin admin, string label, Func<DeploymentRecord, Task<IResult>> action)
{
    var record = admin.Find(label);
    if (record is null)
    {
        return Results.NotFound(new { error = $"No deployment called \"{label}\" is registered on this host." });
    }

    return await action(record);
}

app.Lifetime.ApplicationStarted.Register(() =>
{
    var url = app.Urls.FirstOrDefault()?.Replace("127.0.0.1", "localhost") ?? "http://localhost";

    // Before the window opens, so a second start sees this instance's URL by the
    // time its window appears and can bring the right window to the front.
    heldInstanceLock.Publish(url);

    if (useWindow && OperatingSystem.IsWindows())
    {
        AppWindow.Show(url, app.Services.GetRequiredService<BrowserPresence>(), app.Lifetime.StopApplication);
        return;
    }

    Console.WriteLine();
    Console.WriteLine("  ============================================================");
    Console.WriteLine("    Verity Installer is running.");
    Console.WriteLine();
    Console.WriteLine("    If a browser window did not open by itself, open this");
    Console.WriteLine("    address yourself:");
    Console.WriteLine();
    Console.WriteLine($"        {url}");
    Console.WriteLine();
    Console.WriteLine("    Leave this window open while you work.");
    Console.WriteLine("    It closes by itself a couple of minutes after you close the browser,");
    Console.WriteLine("    or press Ctrl+C here to stop it now.");
    Console.WriteLine("  ============================================================");
    Console.WriteLine();

    if (noBrowser)
    {
        return;
    }

    if (!OpenBrowser(url))
    {
        Console.WriteLine("  (No browser could be opened on this machine. Use the address above,");
        Console.WriteLine("   or forward that port over SSH if you are connected remotely.)");
        Console.WriteLine();
    }
});

app.Run();
return 0;

/// <summary>
/// Who is already running, asked of its own /api/instance. Retried briefly: a
/// previous start holds the lock before its web host has answered once, so a
/// probe that lands in that window must not be read as "not running".
/// </summary>
static async Task<string?> ExistingInstanceAsync(string lockPath)
{
    using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

    for (var attempt = 0; attempt < 3; attempt++)
    {
        var record = InstanceLock.ReadExisting(lockPath);
        if (!string.IsNullOrWhiteSpace(record?.Url))
        {
            try
            {
                using var response = await probe.GetAsync(new Uri(new Uri(record.Url), "/api/instance"));
                if (response.IsSuccessStatusCode
                    && (await response.Content.ReadAsStringAsync()).Contains("verity-installer", StringComparison.Ordinal))
                {
                    return record.Url;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
            {
                // Stale file: the holder died and its lock has since released. Retry.
            }
        }

        await Task.Delay(TimeSpan.FromSeconds(1));
    }

    return null;
}

static async Task<bool> TryFocusAsync(string url)
{
    using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    try
    {
        using var response = await probe.PostAsync(new Uri(new Uri(url), "/api/window/focus"), content: null);
        return response.IsSuccessStatusCode;
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
    {
        return false;
    }
}

static bool OpenBrowser(string url)
{
    try
    {
        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }

        if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", url);
            return true;
        }

        if (OperatingSystem.IsLinux())
        {
            Process.Start("xdg-open", url);
            return true;
        }
    }
    catch (Exception)
    {
        return false;
    }

    return false;
}

public partial class Program;

public sealed record OpenExternalRequest(string Url);
public sealed record LayoutRequest(string? InstallRoot, string? DataRoot);
public sealed record BrowseRequest(string? Field, string? Current);
public sealed record ClaimDeploymentRequest(string Label, string ClaimCode);
public sealed record TrialRequestRequest(string DisplayName, string ContactEmail, string Product);
public sealed record DeleteEverythingRequest(string? Confirm);
public sealed record RetentionRequest(int Days);
public sealed record StorageRequest(string Volume, string HostPath);
public sealed record AdoptRequest(string Label, string Directory);
