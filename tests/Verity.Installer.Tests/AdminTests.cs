/*
 * Tests the installer's administration parts: health polling and diagnosis driven by scripted poll
 * results with no real waiting; parsing of docker inspect output and the explanations of container
 * failures; writing and pruning of update logs in a temporary folder; the path and name rules of
 * DeploymentAdmin; and last, the parts that run docker through the shared installer fixture. The
 * pure tests feed fixed inputs. The Docker tests build deployment folders from the fixture and
 * steer its docker through environment variables and a lock file.
 */
using Verity.Installer.Admin;
using Verity.Installer.Compose;
using Verity.Installer.Hosting;

namespace Verity.Installer.Tests;

public sealed class DeploymentHealthTests
{
    /// <summary>
    /// S builds a service state with an empty Status. It is internal so that AdminDockerTests can
    /// reuse it.
    /// </summary>
    internal static ComposeServiceState S(string service, string state, string health = "") => new(service, state, health, "");

    /// <summary>
    /// Hands out the scripted polls in turn, one per call, and repeats the last once they run out.
    /// Each call adds to count, so count's length is the number of polls made. With two polls,
    /// calls 1, 2 and 3 return polls[0], polls[1] and polls[1].
    /// </summary>
    private static Func<CancellationToken, Task<IReadOnlyList<ComposeServiceState>>> Polls(List<int> count, params ComposeServiceState[][] polls) =>
        _ => { count.Add(1); return Task.FromResult<IReadOnlyList<ComposeServiceState>>(polls[Math.Min(count.Count, polls.Length) - 1]); };

    /// <summary>
    /// NoWait replaces the delay between polls, so these tests finish at once.
    /// </summary>
    private static readonly Func<TimeSpan, CancellationToken, Task> NoWait = (_, _) => Task.CompletedTask;

    [Fact]
    public async Task A_service_with_a_health_check_is_waited_for_until_it_passes()
    {
        var polls = new List<int>();
        // In the first poll web is still starting, so a second poll follows. There web is healthy,
        // and db, which has no health check, only has to be running.
        var report = await DeploymentHealth.WaitAsync(Polls(polls, [S("web", "running", "starting")], [S("web", "running", "healthy"), S("db", "running")]), "", default, null, NoWait);
        Assert.True(report.Healthy);
        Assert.Equal(2, polls.Count);
    }

    [Fact]
    public async Task An_exited_service_ends_the_wait_at_once_and_is_named()
    {
        var polls = new List<int>();
        // The exited db ends the wait after one poll, even though web is running.
        var report = await DeploymentHealth.WaitAsync(Polls(polls, [S("db", "exited"), S("web", "running")]), "", default, null, NoWait);
        Assert.False(report.Healthy);
        Assert.Single(polls);
        Assert.Equal("Not ready: db (exited).", report.Summary);
        Assert.StartsWith("These services did not come up: db.", report.Diagnosis);
    }

    [Fact]
    public async Task At_the_timeout_the_last_poll_is_the_verdict()
    {
        // With a zero timeout the first poll decides, and an unhealthy service counts as not
        // ready.
        var report = await DeploymentHealth.WaitAsync(Polls([], [S("web", "running", "unhealthy")]), "", default, TimeSpan.Zero, NoWait);
        Assert.False(report.Healthy);
        Assert.Equal("Not ready: web (unhealthy).", report.Summary);
    }

    [Fact]
    public async Task The_diagnosis_names_the_startup_failure_before_the_services()
    {
        // Every case uses a zero timeout, so the verdict comes from the single scripted poll, and
        // only the Diagnosis is returned.
        async Task<string?> Diagnose(string output, params ComposeServiceState[] services) =>
            (await DeploymentHealth.WaitAsync(Polls([], services), output, default, TimeSpan.Zero, NoWait)).Diagnosis;

        // A match in the compose output comes before the service list: the pull-access message
        // wins even though web has exited.
        Assert.Contains("not signed in", await Diagnose("manifest unknown; pull access denied", S("web", "exited")));
        Assert.Contains("does not exist in the registry", await Diagnose("manifest for web:9 not found"));
        Assert.Contains("out of disk space", await Diagnose("write: no space left on device"));
        // A permission error with no message of its own falls back to naming the services. On the
        // next line, no output and no services mean no containers.
        Assert.StartsWith("These services did not come up: web.", await Diagnose("mkdir /srv: permission denied", S("web", "exited")));
        Assert.StartsWith("No containers exist", await Diagnose(""));
    }
}

public sealed class ServiceDiagnosisTests
{
    [Fact]
    public void Inspect_output_is_read_and_anything_else_is_no_container()
    {
        // RestartCount sits at the top level and the rest under State. An OOMKilled exit is
        // described as running out of memory.
        var state = ContainerState.Parse("""[{"RestartCount":3,"State":{"Status":"exited","ExitCode":137,"OOMKilled":true,"Error":""}}]""");
        Assert.Equal(new ContainerState("exited", 137, "", true, 3, "", ""), state);
        Assert.Contains("stopped for running out of memory", state!.Describe());
        // An empty array, plain error text and an object without State all parse to null.
        Assert.Null(ContainerState.Parse("[]"));
        Assert.Null(ContainerState.Parse("Error: No such object"));
        Assert.Null(ContainerState.Parse("""[{"Id":"abc"}]"""));
    }

    /// <summary>
    /// Builds an exited container with the given code and error, and no OOM flag or restarts.
    /// </summary>
    private static ContainerState Exited(int code, string error = "") => new("exited", code, error, false, 0, "", "");

    [Fact]
    public void Each_known_failure_gets_its_own_sentence_in_order()
    {
        // Exit code 137 wins over the permission text in the log, showing that the checks run in a
        // fixed order.
        Assert.Contains("ran out of memory", ServiceDiagnosis.Explain("db", Exited(137), "permission denied"));
        Assert.Contains("storage folder: error while mounting volume", ServiceDiagnosis.Explain("db", Exited(1, "error while mounting volume"), ""));
        Assert.Contains("run out of space", ServiceDiagnosis.Explain("db", Exited(1), "could not extend file"));
        // The version mismatch wins over the permission-denied text in the same log.
        Assert.Contains("different version of the database", ServiceDiagnosis.Explain("db", Exited(1), "database files are incompatible with server; permission denied"));
        Assert.Contains("looks damaged", ServiceDiagnosis.Explain("db", Exited(1), "PANIC: could not locate a valid checkpoint record"));
        Assert.Contains("isn't allowed to read or write", ServiceDiagnosis.Explain("db", Exited(1), "open: permission denied"));
        Assert.Contains("blocked by Docker", ServiceDiagnosis.Explain("db", Exited(1), "operation not permitted"));
        // With exit code 2 and a blank log, the generic exit-code sentence is given. Exit 0, or
        // exit 1 with an unrecognised log, gives null.
        Assert.Contains("(exit code 2)", ServiceDiagnosis.Explain("db", Exited(2), " "));
        Assert.Null(ServiceDiagnosis.Explain("db", Exited(0), ""));
        Assert.Null(ServiceDiagnosis.Explain("db", Exited(1), "shutting down"));
    }
}

public sealed class UpdateLogTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose removes.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("verity-updatelog-").FullName;
    /// <summary>
    /// A fixed UTC instant keeps the generated ids predictable.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every log has the same label, output and five-second duration. Only the start time and the
    /// success flag vary.
    /// </summary>
    private string Write(DateTimeOffset at, bool success = true) =>
        UpdateLog.Write(dir, "Clinic", at, at.AddSeconds(5), success, "Line one\nline two", [], [], null, "pulled");

    [Fact]
    public void Logs_are_written_listed_newest_first_and_read_back_by_id_only()
    {
        var first = Write(At);
        var second = Write(At, success: false);
        // A file whose name does not follow the update-stamp pattern is placed in the log folder,
        // to show that List and Read ignore it.
        File.WriteAllText(Path.Combine(UpdateLog.FolderFor(dir), "update-notes.log"), "Started (UTC): 2026-03-01T12:00:00Z");

        // Two logs started in the same second share a stamp, and the second gets a "-2" suffix.
        Assert.Equal("update-20260301-120000", first);
        Assert.Equal("update-20260301-120000-2", second);
        var list = UpdateLog.List(dir);
        // The list is newest first, so the suffixed log comes before the first.
        Assert.Equal([second, first], list.Select(l => l.Id));
        // The entry's summary is the output's lines joined with a space.
        Assert.Equal(new UpdateLogEntry(first, At, true, "Line one line two"), list[1]);
        Assert.Contains("Docker output:", UpdateLog.Read(dir, first));
        // An id carrying a path part is refused, so Read stays inside the log folder.
        Assert.Null(UpdateLog.Read(dir, "../update-20260301-120000"));
        Assert.Null(UpdateLog.Read(dir, "update-notes"));
    }

    [Fact]
    public void Only_the_newest_are_kept()
    {
        // Keep + 2 logs are written a minute apart. The two oldest are pruned, so the log from the
        // first minute after the start is gone and the one from the second minute is kept.
        for (var i = 0; i < UpdateLog.Keep + 2; i++) Write(At.AddMinutes(i));
        var ids = UpdateLog.List(dir).Select(l => l.Id).ToList();
        Assert.Equal(UpdateLog.Keep, ids.Count);
        Assert.DoesNotContain("update-20260301-120100", ids);
        Assert.Contains("update-20260301-120200", ids);
    }

    /// <summary>
    /// Removes the temporary folder together with every log written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, recursive: true);
}

public sealed class DeploymentAdminRuleTests
{
    [Fact]
    public void Only_ordinary_product_folders_are_safe_to_delete()
    {
        // The roots and the folders above them are refused, including with a trailing slash, while
        // a folder inside the data root is allowed. Without a manifest, /srv/verity is allowed.
        var manifest = new HostManifest("/srv/verity/apps", "/srv/verity/data");
        Assert.False(DeploymentAdmin.IsSafeToDelete("/", manifest));
        Assert.False(DeploymentAdmin.IsSafeToDelete("/srv/", manifest));
        Assert.False(DeploymentAdmin.IsSafeToDelete("/srv/verity/data/", manifest));
        Assert.True(DeploymentAdmin.IsSafeToDelete("/srv/verity/data/clinic", manifest));
        Assert.True(DeploymentAdmin.IsSafeToDelete("/srv/verity", null));
    }

    [Fact]
    public void The_hostname_comes_from_the_guides_https_line_and_the_project_from_the_folder()
    {
        // Only an https address that is not localhost yields a hostname, with the backticks
        // stripped. The project name lowercases the folder name and drops the space and the dot:
        // "My Clinic.1" becomes myclinic1.
        Assert.Equal("clinic.example.com", DeploymentAdmin.HostnameIn("It is reachable at `https://clinic.example.com`."));
        Assert.Null(DeploymentAdmin.HostnameIn("reachable at https://localhost"));
        Assert.Equal("myclinic1", DeploymentAdmin.ComposeProjectName("/deploy/My Clinic.1/"));
    }
}

/// <summary>The parts that run docker, against the stand-in.</summary>
[Collection("installer")]
public sealed class AdminDockerTests(InstallerFixture fx)
{
    [Fact]
    public async Task A_failure_report_names_the_engine_and_each_service_that_is_not_up()
    {
        // Web is unhealthy and so is looked into, with no container record and an empty log. The
        // expected lines never mention db, which is running without a health check.
        var dir = fx.NewDeploymentFolder("report");
        var lines = new List<string>();
        var explanation = await FailureReport.CollectAsync(fx.Get<ComposeRunner>(), dir,
            [DeploymentHealthTests.S("web", "running", "unhealthy"), DeploymentHealthTests.S("db", "running")], lines.Add, default);

        Assert.Null(explanation);
        Assert.Equal(["Looking into why it didn't come back.", "Docker Engine 27.5.1", "web: Docker has no record of this container", "web wrote nothing to its log."], lines);
    }

    [Fact]
    public async Task A_start_that_goes_quiet_is_stopped_and_a_silent_engine_is_named()
    {
        var dir = fx.NewDeploymentFolder("stalled");
        // Each watcher tick, every ten milliseconds, moves the supplied clock on by ninety
        // seconds, so the start goes quiet almost at once.
        var job = new Wizard.InstallJob();
        var now = DateTimeOffset.UtcNow;
        using var watching = new CancellationTokenSource();
        // Ninety seconds of quiet a tick: past StartGuard's limit within a few ticks.
        _ = job.WatchForStallsAsync(TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(10), () => now += TimeSpan.FromSeconds(90), watching.Token);

        // Holding the stand-in's state lock keeps `compose up` from ever answering.
        var state = Environment.GetEnvironmentVariable("DOCKER_STUB_STATE")!;
        // The state folder may not exist yet. The lock file is opened with FileShare.None and held
        // for the whole block.
        Directory.CreateDirectory(state);
        using (new FileStream(Path.Combine(state, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // The start begins before the engine is switched off, so it is already waiting when
            // the engine goes silent.
            var up = StartGuard.UpAsync(fx.Get<ComposeRunner>(), job, dir, "Clinic", "try again", default);
            Environment.SetEnvironmentVariable("DOCKER_STUB_ENGINE", "off");
            try
            {
                // StartGuard gives up with exit code 1 and an explanation that names the
                // deployment and the silent engine.
                var (started, explanation) = await up;
                Assert.Equal(1, started.ExitCode);
                Assert.StartsWith("Docker has stopped responding, so Clinic couldn't be restarted.", explanation);
            }
            finally
            {
                // The engine variable is cleared and the watcher cancelled even when an assertion
                // fails, because environment variables are shared by every test in the collection.
                Environment.SetEnvironmentVariable("DOCKER_STUB_ENGINE", null);
                await watching.CancelAsync();
            }
        }
    }

    [Fact]
    public async Task Reconcile_follows_a_moved_folder_and_resets_dockers_stale_record()
    {
        var admin = fx.Get<DeploymentAdmin>();
        // The deployment is adopted without starting, its uploads volume is placed on old-disk,
        // and then it is started so that Docker records the volume with that device.
        var dir = await fx.AdoptAsync("moved", start: false);
        var before = Path.Combine(fx.Root, "old-disk", "uploads");
        Assert.True((await admin.SetVolumeLocationAsync(admin.Find("moved")!, "uploads", before, default)).Success);
        Assert.True((await admin.StartAsync(admin.Find("moved")!, default)).Success);

        var after = Path.Combine(fx.Root, "new-disk", "uploads");
        var record = admin.Find("moved")!;
        // Only the record's HostPath moves to new-disk, as if the folder had been moved, while
        // Docker still holds the old device.
        record = record with { Volumes = [.. record.Volumes.Select(v => v.Volume == "uploads" ? v with { HostPath = after } : v)] };
        var log = new List<string>();
        var reconciled = await admin.ReconcileVolumesAsync(record, log.Add, default);

        // Reconcile rewrites the device path in the record and in the compose override, and resets
        // Docker's moved_uploads volume. No containers remain afterwards.
        Assert.Equal(after, reconciled.Volumes.Single(v => v.Volume == "uploads").DevicePath);
        Assert.Contains($"device: \"{after}\"", File.ReadAllText(Path.Combine(dir, ComposeOverrideWriter.FileName)));
        Assert.Contains("Reset Docker's record of moved_uploads.", log);
        Assert.Empty(await fx.Get<ComposeRunner>().StatusAsync(dir, default));
    }
}
