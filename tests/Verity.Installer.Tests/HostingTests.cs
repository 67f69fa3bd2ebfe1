/*
 * Unit tests for the host-side rules and stores. They check storage folder validation, network
 * mount detection from mount-table text, translating host paths for Docker and planning each
 * deployment's folders. They also check the small JSON-file stores: pending trial, instance lock,
 * host manifest, Docker setup resume and Docker Desktop settings. The store tests write under a
 * temporary folder that Dispose deletes. The hub client tests swap the network for handlers that
 * either send back a fixed status and body or never answer, so that refusals, non-JSON bodies and
 * timeouts can each be produced.
 */
using System.Text.Json;
using Verity.Installer.Bootstrap;
using Verity.Installer.Docker;
using Verity.Installer.Hosting;
using System.Net;

namespace Verity.Installer.Tests;

public sealed class StorageLocationTests
{
    /// <summary>
    /// The Windows and network flags default to false, so each assertion turns on only the case it
    /// checks.
    /// </summary>
    private static StorageLocationCheck Check(string volume, string path, bool windows = false, bool network = false) =>
        StorageLocation.Check(volume, path, windows, network);

    [Fact]
    public void Each_rule_blocks_or_warns_as_it_says()
    {
        // A path that is only whitespace gives exactly one issue.
        Assert.Equal("A folder is required.", Check("uploads", " ").Issues.Single().Message);
        // The database volume is blocked on a network path. Uploads on a network path is allowed,
        // with a single warning.
        Assert.False(Check("postgres-data", "/tmp/db", network: true).Ok);
        var share = Check("uploads", "/tmp/share", network: true);
        Assert.True(share.Ok);
        Assert.Single(share.Issues);
        // On Windows the database volume is blocked even on a local path.
        Assert.False(Check("postgres-data", "/tmp/db", windows: true).Ok);
        // A relative path is refused with a message asking for a full path.
        Assert.Contains("full path", Check("uploads", "relative/folder").Issues.Single().Message);
        // On Windows a drive path is turned into the Docker Desktop host-mount path, and a
        // non-blocking issue names that translated path.
        var drive = Check("uploads", "C:\\Verity\\data", windows: true);
        Assert.Equal("/run/desktop/mnt/host/c/Verity/data", drive.DevicePath);
        Assert.Contains(drive.Issues, i => !i.Blocking && i.Message.Contains(drive.DevicePath!));
        // The padded path is trimmed and then raises the same issues as a clean path, which here
        // means none.
        Assert.Equal(new StorageLocationCheck("uploads", "/tmp/x", "/tmp/x", []).Issues, Check("uploads", " /tmp/x ").Issues);
    }
}

public sealed class NetworkPathTests
{
    /// <summary>
    /// Each line gives the device, the mount point and the filesystem type, and "\040" is the mount
    /// table's octal escape for a space. The ext4 mount at /mnt/share/local sits inside the nfs4
    /// mount at /mnt/share.
    /// </summary>
    private const string Mounts = "/dev/sda1 / ext4 rw 0 0\nserver:/share /mnt/share nfs4 rw 0 0\n//nas/x /mnt/my\\040nas cifs rw 0 0\n/dev/sdb1 /mnt/share/local ext4 rw 0 0\n";

    [Fact]
    public void The_longest_covering_mount_decides()
    {
        // A trailing slash still matches the nfs4 mount.
        Assert.True(NetworkPath.IsNetwork("/mnt/share/x/", Mounts));
        // The nested ext4 mount has the longer prefix, so it decides and the path counts as local.
        Assert.False(NetworkPath.IsNetwork("/mnt/share/local/x", Mounts));
        // The escaped space is decoded before matching, so "/mnt/my nas" resolves to the cifs
        // mount.
        Assert.True(NetworkPath.IsNetwork("/mnt/my nas/files", Mounts));
        Assert.False(NetworkPath.IsNetwork("/home/me", Mounts));
        // A UNC path counts as network even with no mount table.
        Assert.True(NetworkPath.IsNetwork("\\\\server\\share", null));
    }
}

public sealed class DockerPathTests
{
    [Fact]
    public void Drive_and_unix_paths_are_translated_and_anything_else_refused()
    {
        // The drive letter is lowercased, the trailing separator is dropped and the backslashes
        // are turned into slashes.
        Assert.Equal("/run/desktop/mnt/host/d/Verity/data", DockerPath.ForDocker("D:\\Verity\\data\\").DevicePath);
        // Forward slashes after a drive letter are accepted as well.
        Assert.Equal("/run/desktop/mnt/host/e/x", DockerPath.ForDocker("e:/x").DevicePath);
        // A Unix path passes through with only its trailing slash removed.
        Assert.Equal("/srv/data", DockerPath.ForDocker("/srv/data/").DevicePath);
        // Relative, UNC and empty paths are all refused with the same reason.
        foreach (var bad in new[] { "relative\\x", "\\\\server\\share", "" })
        {
            var refused = DockerPath.ForDocker(bad);
            Assert.False(refused.Ok);
            Assert.Contains("full path to a folder on this computer", refused.Reason);
        }
    }

    [Fact]
    public void A_plan_puts_each_volume_in_the_deployments_own_folder()
    {
        // Each volume goes to dataRoot/label/volume, with the same host and device path. The slash
        // in the label "a/b" becomes "_", so the label stays one folder.
        Assert.Equal([
            new VolumePlacement("uploads", VolumeStorage.Bind, "/data/a_b/uploads", "/data/a_b/uploads", null),
            new VolumePlacement("postgres-data", VolumeStorage.Bind, "/data/a_b/postgres-data", "/data/a_b/postgres-data", null)],
            HostLayout.Plan("a/b", "/data", ["uploads", "postgres-data"]));
        // The label ".." becomes "__", so it cannot point above the data root.
        Assert.Equal("/data/__/uploads", HostLayout.Plan("..", "/data", ["uploads"])[0].HostPath);
    }
}

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("verity-stores-").FullName;

    [Fact]
    public void A_pending_trial_expires_after_a_day_and_is_cleared_only_by_its_own_code()
    {
        var store = new PendingTrialStore(Path.Combine(dir, "pending.json"));
        var issued = DateTimeOffset.UtcNow;
        store.Save(new PendingTrial("CODE-1", "Verity Navigator", "Clinic", "it@clinic.example", issued));
        // Clearing with a different code leaves the saved trial in place.
        store.Clear("CODE-2");
        Assert.Equal("CODE-1", store.Load(issued.AddHours(23))?.ClaimCode);
        // A load at exactly the code's lifetime counts as expired, and the file is deleted as
        // well.
        Assert.Null(store.Load(issued + PendingTrialStore.CodeLifetime));
        Assert.False(File.Exists(Path.Combine(dir, "pending.json")));
    }

    [Fact]
    public void The_instance_record_is_published_read_and_removed()
    {
        var path = Path.Combine(dir, "instance.lock");
        // TryAcquire gives a lock when none is held. The published URL can then be read back by a
        // separate static read of the file.
        using (var held = InstanceLock.TryAcquire(path)!)
        {
            held.Publish("http://localhost:5123");
            Assert.Equal("http://localhost:5123", InstanceLock.ReadExisting(path)!.Url);
        }

        // Disposing the lock removes its file, and a corrupt record reads as null, not as an
        // error.
        Assert.False(File.Exists(path));
        File.WriteAllText(path, "{broken");
        Assert.Null(InstanceLock.ReadExisting(path));
    }

    [Fact]
    public void The_manifest_survives_a_new_store_and_a_corrupt_one_reads_as_none()
    {
        var path = Path.Combine(dir, "host", "host.json");
        // Update is called on a store with no file. The reread data root equals the suggested one,
        // so the update started from the suggested roots. Reading through a new store instance
        // shows the change was saved to disk.
        new HostManifestStore(path).Update(m => m with { Deployments = [new DeploymentRecord("clinic", "/x", null, DateTimeOffset.UtcNow)] });
        var reread = new HostManifestStore(path).Current!;
        Assert.Equal(HostPaths.SuggestedRoots().DataRoot, reread.DataRoot);
        Assert.Equal("clinic", reread.Deployments.Single().Label);

        // A truncated manifest reads as null instead of throwing.
        File.WriteAllText(path, "{\"installRoot\":");
        Assert.Null(new HostManifestStore(path).Current);
    }

    [Fact]
    public void A_setup_resume_is_handed_out_once_and_only_within_a_day()
    {
        var setup = new DockerSetup(dir);
        var file = Path.Combine(dir, "docker-setup-resume.json");
        // The first TakeResume hands out the saved resume and consumes it, so the second call
        // gives null.
        File.WriteAllText(file, JsonSerializer.Serialize(new DockerSetupResume("CODE-1", "Verity Navigator")));
        Assert.Equal(new DockerSetupResume("CODE-1", "Verity Navigator"), setup.TakeResume());
        Assert.Null(setup.TakeResume());

        File.WriteAllText(file, JsonSerializer.Serialize(new DockerSetupResume("CODE-2", null)));
        // A resume written 25 hours ago is past the day limit: it gives null and its file is
        // deleted.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-25));
        Assert.Null(setup.TakeResume());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Start_at_sign_in_is_switched_on_in_the_first_settings_file_only()
    {
        // Both settings files exist. Only settings-store.json is changed, with AutoStart set to
        // true and its other keys kept.
        File.WriteAllText(Path.Combine(dir, "settings-store.json"), "{\"AutoStart\":false,\"Other\":1}");
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{}");
        DockerDesktopSettings.TryEnableStartAtSignIn(dir);
        var store = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "settings-store.json"))).RootElement;
        Assert.True(store.GetProperty("AutoStart").GetBoolean());
        Assert.Equal(1, store.GetProperty("Other").GetInt32());
        Assert.Equal("{}", File.ReadAllText(Path.Combine(dir, "settings.json")));

        // A settings file whose root is not an object is left exactly as it was.
        File.WriteAllText(Path.Combine(dir, "settings-store.json"), "[1]");
        DockerDesktopSettings.TryEnableStartAtSignIn(dir);
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(dir, "settings-store.json")));
    }

    public void Dispose() => Directory.Delete(dir, recursive: true);
}

public sealed class HubClientTests
{
    /// <summary>
    /// Answers every request with the same status and JSON body.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// Never answers: the delay ends only when the request's token is cancelled, which HttpClient's
    /// Timeout brings about.
    /// </summary>
    private sealed class Silent : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The base address lets the clients' relative request paths resolve.
    /// </summary>
    private static HttpClient Hub(HttpStatusCode status, string body) => new(new Answer(status, body)) { BaseAddress = new Uri("http://hub.test") };

    [Fact]
    public async Task Trial_errors_carry_the_hubs_words_or_the_status()
    {
        // A refusal's message is error, then a space, then detail, and the address the code was
        // emailed to is carried along.
        var refused = await new TrialRequestClient(Hub(HttpStatusCode.Conflict, """{"error":"Already requested.","detail":"Check your inbox.","codeEmailedTo":"it@clinic.example"}"""))
            .RequestAsync("Clinic", "it@clinic.example", "Verity Navigator", default);
        Assert.Equal(TrialResult.Failure("Already requested. Check your inbox.", "it@clinic.example"), refused);
        // A body that is not JSON falls back to a message holding the numeric status.
        Assert.Equal("Trial request failed (502).", (await new TrialRequestClient(Hub(HttpStatusCode.BadGateway, "<html>")).RequestAsync("a", "b", "c", default)).Error);
        // A 200 answer with a blank claim code still counts as a failure.
        Assert.False((await new TrialRequestClient(Hub(HttpStatusCode.OK, """{"claimCode":" "}""")).RequestAsync("a", "b", "c", default)).Success);
        // A failed or timed-out product lookup gives an empty list instead of an exception.
        Assert.Empty(await new TrialRequestClient(Hub(HttpStatusCode.InternalServerError, "")).GetProductsAsync(default));
        var slow = new HttpClient(new Silent()) { BaseAddress = new Uri("http://hub.test"), Timeout = TimeSpan.FromMilliseconds(50) };
        Assert.Empty(await new TrialRequestClient(slow).GetProductsAsync(default));
    }

    [Fact]
    public async Task A_refused_claim_is_an_exception_in_the_hubs_words_and_a_good_one_a_bundle()
    {
        // The bootstrap client throws on refusal instead of returning a result, with error and
        // detail joined as for trials.
        var refused = await Assert.ThrowsAsync<BootstrapException>(() =>
            new BootstrapClient(Hub(HttpStatusCode.Forbidden, """{"error":"Code already used.","detail":"Ask for a new one."}""")).ClaimAsync("X", default));
        Assert.Equal("Code already used. Ask for a new one.", refused.Message);
        var broken = await Assert.ThrowsAsync<BootstrapException>(() => new BootstrapClient(Hub(HttpStatusCode.BadGateway, "<html>")).ClaimAsync("X", default));
        Assert.Equal("Claim failed (502).", broken.Message);

        var tenant = Guid.NewGuid();
        // The $$ raw string interpolates the {{tenant}} holes while leaving the single JSON braces
        // as they are.
        var claim = await new BootstrapClient(Hub(HttpStatusCode.OK, $$"""{"tenantId":"{{tenant}}","dockerComposeYaml":"services: {}","envFile":"","setupGuideMarkdown":"","backupScript":""}""")).ClaimAsync("X", default);
        Assert.True(claim.Success);
        Assert.Equal(tenant, claim.Bundle!.TenantId);
    }
}
