/*
 * Integration tests that call the shared host's HTTP API, with the Docker and hub stubs behind it.
 * Most tests adopt a deployment under their own label, because the host, the wizard session and
 * the environment variables are shared by every test in the collection. Tests that change shared
 * state put it back at the end: the session is cleared, the stub engine switch is reset and the
 * pending trial is removed. The Json and Post helpers assert the status code before parsing the
 * body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Verity.Installer.Admin;
using Verity.Installer.Bootstrap;
using Verity.Installer.Hosting;
using Verity.Installer.Wizard;

namespace Verity.Installer.Tests;

/// <summary>One short test a job, through Program.cs as it joins itself.</summary>
[Collection("installer")]
public sealed class JobTests(InstallerFixture fx)
{
    private HttpClient Client => fx.Client;

    /// <summary>
    /// The status is asserted first, so a wrong status fails with a clear message instead of a JSON
    /// parse error.
    /// </summary>
    private async Task<JsonElement> Json(Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await call;
        Assert.Equal(expected, response.StatusCode);
        return await fx.JsonAsync(response);
    }

    /// <summary>
    /// Sends an empty POST when there is no body, and JSON otherwise.
    /// </summary>
    private Task<JsonElement> Post(string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK) =>
        Json(body is null ? Client.PostAsync(path, null) : Client.PostAsJsonAsync(path, body), expected);

    /// <summary>
    /// Turns each service into "service:state" and sorts the list, so the assertions do not depend
    /// on the order the engine lists services in.
    /// </summary>
    private static string[] States(JsonElement status) =>
        status.GetProperty("services").EnumerateArray().Select(s => s.GetProperty("service").GetString() + ":" + s.GetProperty("state").GetString()).Order().ToArray();

    [Fact]
    public async Task The_page_is_served_and_opens_as_the_console_when_a_manifest_was_there()
    {
        var page = await Client.GetStringAsync("/");
        Assert.Contains("<title>Verity Installer</title>", page);
        // Console mode follows from the manifest the fixture saved before the host started.
        Assert.Equal("console", (await Json(Client.GetAsync("/api/host"))).GetProperty("mode").GetString());
    }

    [Fact]
    public async Task Heartbeat_answers_and_the_idle_shutdown_waits_for_work_in_progress()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await Client.PostAsync("/api/heartbeat", null)).StatusCode);

        // The presence, lifetime and service are built here, not taken from the host, so the
        // shutdown they trigger stops only this lifetime. The idle limit is 300 ms: an open
        // request holds it off for 800 ms, and 800 ms after it is released the shutdown has fired.
        var presence = new BrowserPresence();
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        using var service = new IdleShutdownService(presence, lifetime, TimeSpan.FromMilliseconds(300));
        var work = presence.BeginRequest();
        await service.StartAsync(default);
        await Task.Delay(800);
        Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);

        work.Dispose();
        await Task.Delay(800);
        Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task Window_helpers_name_the_host_and_refuse_without_a_window()
    {
        var instance = await Json(Client.GetAsync("/api/instance"));
        Assert.Equal("verity-installer", instance.GetProperty("service").GetString());
        // Focus gives 409 and open-external gives 400, because the fixture set VERITY_NO_BROWSER
        // and no window was ever opened.
        Assert.Equal(HttpStatusCode.Conflict, (await Client.PostAsync("/api/window/focus", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("/api/open-external", new { url = "https://docs.docker.com/" })).StatusCode);
    }

    [Fact]
    public async Task Host_overview_lists_the_manifest_its_roots_and_deployments()
    {
        await fx.AdoptAsync("overview", start: false);
        var host = await Json(Client.GetAsync("/api/host"));
        // The host reports the manifest path from the environment variable the fixture set.
        Assert.Equal(Environment.GetEnvironmentVariable("VERITY_HOST_MANIFEST"), host.GetProperty("manifestPath").GetString());
        Assert.Equal(fx.Get<HostManifestStore>().Current!.DataRoot, host.GetProperty("layout").GetProperty("dataRoot").GetString());
        var listed = host.GetProperty("deployments").EnumerateArray().Single(d => d.GetProperty("label").GetString() == "overview");
        // The retention of 7 comes from the .env file that NewDeploymentFolder wrote.
        Assert.Equal(7, listed.GetProperty("settings").GetProperty("retentionDays").GetInt32());
    }

    [Fact]
    public async Task Host_layout_previews_fills_blanks_refuses_a_relative_folder_and_applies()
    {
        // A blank install root is filled in with the suggested default.
        var preview = await Post("/api/host/layout/preview", new { installRoot = "", dataRoot = fx.Root + "/data2" });
        Assert.Equal(HostPaths.SuggestedRoots().InstallRoot, preview.GetProperty("installRoot").GetString());

        var refused = await Post("/api/host/layout", new { installRoot = "relative/apps", dataRoot = fx.Root + "/data2" }, HttpStatusCode.BadRequest);
        Assert.False(refused.GetProperty("ok").GetBoolean());

        await Post("/api/host/layout", new { installRoot = fx.Root + "/apps", dataRoot = fx.Root + "/data2" });
        // Applying the layout changes the data root in the shared host for the tests that run
        // after this one.
        Assert.Equal(fx.Root + "/data2", fx.Get<HostManifestStore>().Current!.DataRoot);

        var browse = await Post("/api/host/layout/browse", new { field = "dataRoot", current = "" });
        Assert.False(browse.GetProperty("supported").GetBoolean());
    }

    [Fact]
    public async Task Docker_check_and_start_report_the_engine_and_a_stopped_one()
    {
        var found = await Post("/api/wizard/docker/check");
        Assert.True(found.GetProperty("engineFound").GetBoolean());
        Assert.True(found.GetProperty("composeFound").GetBoolean());
        // The engine, Compose and version are whatever the stub docker reports.
        Assert.Equal("27.5.1", found.GetProperty("version").GetString());
        Assert.True((await Post("/api/wizard/docker/start")).GetProperty("engineFound").GetBoolean());

        // DOCKER_STUB_ENGINE=off makes the stub report an installed but stopped engine. The
        // variable is process-wide, so the finally block always clears it.
        Environment.SetEnvironmentVariable("DOCKER_STUB_ENGINE", "off");
        try
        {
            var stopped = await Post("/api/wizard/docker/check");
            Assert.False(stopped.GetProperty("engineFound").GetBoolean());
            Assert.True(stopped.GetProperty("isInstalled").GetBoolean());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOCKER_STUB_ENGINE", null);
        }
    }

    [Fact]
    public async Task Docker_setup_is_unsupported_here_and_its_state_restart_and_resume_answer()
    {
        var setup = await Post("/api/wizard/docker/setup", new { claimCode = "CODE", product = "Verity Navigator" });
        // Docker setup is not supported in this host, so its state stays idle and resume answers
        // 204 with nothing to hand out.
        Assert.Equal("unsupported", setup.GetProperty("problem").GetString());
        Assert.Equal("idle", (await Json(Client.GetAsync("/api/wizard/docker/setup"))).GetProperty("phase").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await Client.PostAsync("/api/wizard/docker/setup/restart", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.GetAsync("/api/wizard/docker/setup/resume")).StatusCode);
    }

    [Fact]
    public async Task A_claim_ends_in_the_hubs_refusal_and_a_claimed_deployment_can_be_forgotten()
    {
        // The hub stub refuses this claim code, and a blank label is rejected as well.
        var refused = await Post("/api/wizard/deployments", new { label = "Shop", claimCode = "ABCD-1234" }, HttpStatusCode.BadRequest);
        Assert.Contains("refused", refused.GetProperty("error").GetString());
        await Post("/api/wizard/deployments", new { label = " ", claimCode = "ABCD-1234" }, HttpStatusCode.BadRequest);

        var session = fx.Get<WizardSession>();
        // The claimed deployment is added straight to the session. Deleting "claimed" in lower
        // case still removes "Claimed".
        session.Deployments.Add(new ClaimedDeployment("Claimed", fx.Root, Bundle()));
        Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync("/api/wizard/deployments/claimed")).StatusCode);
        Assert.Empty(session.Deployments);
    }

    [Fact]
    public async Task Trials_list_the_hubs_products_show_its_refusal_and_offer_a_pending_code()
    {
        var products = await Json(Client.GetAsync("/api/wizard/trial-products"));
        // These are the product names the fixture passed to the hub stub.
        Assert.Equal(["Verity Navigator", "Verity Ledger"], products.EnumerateArray().Select(p => p.GetString()!));

        var refused = await Post("/api/wizard/trial-request", new { displayName = "Clinic", contactEmail = "it@clinic.example", product = "Verity Navigator" }, HttpStatusCode.BadRequest);
        Assert.Contains("refused", refused.GetProperty("error").GetString());
        // The stub refuses the trial, and an empty contact email is rejected with 400.
        await Post("/api/wizard/trial-request", new { displayName = "Clinic", contactEmail = "", product = "Verity Navigator" }, HttpStatusCode.BadRequest);

        // Answers 204 until a trial is saved. The trial is cleared afterwards so later tests start
        // without one.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.GetAsync("/api/wizard/pending-trial")).StatusCode);
        fx.Get<PendingTrialStore>().Save(new PendingTrial("TRIAL-1", "Verity Navigator", "Clinic", "it@clinic.example", DateTimeOffset.UtcNow));
        Assert.Equal("TRIAL-1", (await Json(Client.GetAsync("/api/wizard/pending-trial"))).GetProperty("claimCode").GetString());
        fx.Get<PendingTrialStore>().Clear();
    }

    [Fact]
    public async Task Install_runs_the_claimed_deployments_to_healthy_with_progress()
    {
        // Registering from a bundle gives the deployment a folder, and the session then holds it
        // as claimed. The session is cleared in finally because every test shares it.
        var record = await fx.Get<DeploymentAdmin>().RegisterAsync("Installed", Bundle(), default);
        var session = fx.Get<WizardSession>();
        session.Deployments.Add(new ClaimedDeployment("Installed", record.Directory, Bundle()));
        try
        {
            // Install answers 202 and runs in the background, so progress is polled from position
            // 0 until done.
            Assert.Equal(HttpStatusCode.Accepted, (await Client.PostAsync("/api/wizard/install", null)).StatusCode);
            var job = await fx.FollowAsync("/api/wizard/install/progress?since=0");

            var result = job.GetProperty("results")[0];
            Assert.True(result.GetProperty("ok").GetBoolean(), job.ToString());
            Assert.Contains("Installed is answering.", job.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
            Assert.Equal(100, job.GetProperty("percent").GetInt32());
        }
        finally
        {
            session.Deployments.Clear();
        }
    }

    [Fact]
    public async Task Status_lists_each_service_as_the_engine_has_it()
    {
        await fx.AdoptAsync("status");
        // The stub engine reports both services running once they are started.
        Assert.Equal(["db:running", "web:running"], States(await Json(Client.GetAsync("/api/deployments/status/status"))));
    }

    [Fact]
    public async Task Versions_read_each_running_image()
    {
        await fx.AdoptAsync("versions");
        // Index 1 is web because versions come sorted by service name, db before web.
        var web = (await Json(Client.GetAsync("/api/deployments/versions/versions"))).GetProperty("services")[1];
        Assert.Equal("ghcr.io/example/web:2.1", web.GetProperty("image").GetString());
        // The revision is read from the label in the fixture's compose file.
        Assert.Equal("0123456789abcdef", web.GetProperty("revision").GetString());
    }

    [Fact]
    public async Task Update_pulls_restarts_checks_health_and_keeps_a_log()
    {
        var dir = await fx.AdoptAsync("update");
        // The upgrade runs as a background job and leaves a log whose content records the result.
        Assert.Equal(HttpStatusCode.Accepted, (await Client.PostAsync("/api/deployments/update/upgrade", null)).StatusCode);
        var job = await fx.FollowAsync("/api/deployments/update/upgrade/progress?since=0");
        Assert.True(job.GetProperty("results")[0].GetProperty("success").GetBoolean(), job.ToString());

        var logs = await Json(Client.GetAsync("/api/deployments/update/update-logs"));
        var id = logs.GetProperty("logs")[0].GetProperty("id").GetString();
        var log = await Json(Client.GetAsync($"/api/deployments/update/update-logs/{id}"));
        Assert.Contains("Result: Updated", log.GetProperty("content").GetString());

        var admin = fx.Get<DeploymentAdmin>();
        // A direct UpgradeAsync call also succeeds and stamps LastUpgradedUtc on the record.
        Assert.True((await admin.UpgradeAsync(admin.Find("update")!, default)).Success);
        Assert.NotNull(admin.Find("update")!.LastUpgradedUtc);
    }

    [Fact]
    public async Task Health_reports_all_services_up()
    {
        await fx.AdoptAsync("health");
        var health = await Json(Client.GetAsync("/api/deployments/health/health"));
        Assert.True(health.GetProperty("healthy").GetBoolean());
    }

    [Fact]
    public async Task Forget_drops_the_record_and_leaves_the_files()
    {
        var dir = await fx.AdoptAsync("forget", start: false);
        await Post("/api/deployments/forget/forget");
        // After forgetting, the label is unknown to the API (404), while the compose file stays on
        // disk.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/deployments/forget/status")).StatusCode);
        Assert.True(File.Exists(Path.Combine(dir, "docker-compose.yml")));
    }

    [Fact]
    public async Task Delete_everything_wants_the_name_then_removes_containers_volumes_and_folders()
    {
        var dir = await fx.AdoptAsync("doomed");
        // A confirmation that is not the label is refused and the folder survives.
        await Post("/api/deployments/doomed/delete-everything", new { confirm = "something else" }, HttpStatusCode.BadRequest);
        Assert.True(Directory.Exists(dir));

        // The padded, upper-case label is still accepted, so the confirmation is matched after
        // trimming and without regard to case. The folder, the record and the volumes must all be
        // gone afterwards.
        await Post("/api/deployments/doomed/delete-everything", new { confirm = " DOOMED " });
        Assert.False(Directory.Exists(dir));
        Assert.Null(fx.Get<DeploymentAdmin>().Find("doomed"));
        Assert.Empty(await fx.Get<Compose.ComposeRunner>().VolumeNamesAsync(dir, default));
    }

    [Fact]
    public async Task Remove_containers_leaves_nothing_running()
    {
        await fx.AdoptAsync("removed");
        await Post("/api/deployments/removed/remove");
        // After removal the status lists no services at all.
        Assert.Empty(States(await Json(Client.GetAsync("/api/deployments/removed/status"))));
    }

    [Fact]
    public async Task Backup_now_runs_the_bundles_script_and_records_it()
    {
        var dir = await fx.AdoptAsync("backup", start: false);
        // The backup runs the deployment's backup.sh, whose backup.done file shows it ran in the
        // deployment folder, and stamps LastManualBackupUtc.
        Assert.True((await Post("/api/deployments/backup/backup")).GetProperty("success").GetBoolean());
        Assert.True(File.Exists(Path.Combine(dir, "backup.done")));
        Assert.NotNull(fx.Get<DeploymentAdmin>().Find("backup")!.LastManualBackupUtc);
    }

    [Fact]
    public async Task Stop_and_start_change_what_the_engine_runs()
    {
        await fx.AdoptAsync("stopstart");
        await Post("/api/deployments/stopstart/stop");
        // Stopped services show as exited, not absent, and start brings both back to running.
        Assert.Equal(["db:exited", "web:exited"], States(await Json(Client.GetAsync("/api/deployments/stopstart/status"))));
        await Post("/api/deployments/stopstart/start");
        Assert.Equal(["db:running", "web:running"], States(await Json(Client.GetAsync("/api/deployments/stopstart/status"))));
    }

    [Fact]
    public async Task Logs_show_what_the_services_wrote()
    {
        await fx.AdoptAsync("logs");
        var logs = await Json(Client.GetAsync("/api/deployments/logs/logs"));
        // The text is what the stub docker prints as the services' logs.
        Assert.Contains("web started", logs.GetProperty("output").GetString());
    }

    [Fact]
    public async Task Retention_is_written_to_the_env_file_within_its_bounds()
    {
        var dir = await fx.AdoptAsync("retention", start: false);
        // 30 is accepted and 0 is refused, and the .env keeps 30 with its \n ending.
        Assert.Equal(HttpStatusCode.OK, (await Client.PutAsJsonAsync("/api/deployments/retention/retention", new { days = 30 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PutAsJsonAsync("/api/deployments/retention/retention", new { days = 0 })).StatusCode);
        Assert.Equal("BACKUP_RETENTION_DAYS=30\n", File.ReadAllText(Path.Combine(dir, ".env")));
    }

    [Fact]
    public async Task Storage_is_checked_refused_while_running_and_set_once_stopped()
    {
        var dir = await fx.AdoptAsync("storage");
        var folder = Path.Combine(fx.Root, "moved", "uploads");
        // A relative folder fails the check. Setting storage is refused while the deployment runs
        // and accepted once it is stopped, writing the quoted folder as the device in the override
        // file.
        var check = await Post("/api/deployments/storage/storage/check", new { volume = "uploads", hostPath = "relative/uploads" });
        Assert.False(check.GetProperty("ok").GetBoolean());

        var body = new { volume = "uploads", hostPath = folder };
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PutAsJsonAsync("/api/deployments/storage/storage", body)).StatusCode);
        await Post("/api/deployments/storage/stop");
        Assert.Equal(HttpStatusCode.OK, (await Client.PutAsJsonAsync("/api/deployments/storage/storage", body)).StatusCode);
        Assert.Contains($"device: \"{folder}\"", File.ReadAllText(Path.Combine(dir, "docker-compose.override.yml")));
    }

    [Fact]
    public async Task Adopt_takes_a_compose_folder_once_and_refuses_anything_else()
    {
        var dir = await fx.AdoptAsync("adopted", start: false);
        // Finding "ADOPTED" in upper case returns the "adopted" record, so lookups ignore case.
        Assert.True(fx.Get<DeploymentAdmin>().Find("ADOPTED")!.Adopted);
        // Adopting the same label again is refused. Root is refused as well, since it holds no
        // docker-compose.yml of its own.
        await Post("/api/deployments/adopt", new { label = "adopted", directory = dir }, HttpStatusCode.BadRequest);
        await Post("/api/deployments/adopt", new { label = "empty", directory = fx.Root }, HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// Each call makes a fresh tenant id and uses the fixture's compose file, a retention of 7
    /// days, a guide that mentions a URL and a backup script that echoes ok.
    /// </summary>
    internal static BootstrapBundle Bundle() =>
        new(Guid.NewGuid(), InstallerFixture.ComposeYaml, "BACKUP_RETENTION_DAYS=7\n", "reachable at `https://clinic.example.com`", "echo ok\n");
}
