/*
 * Shared host for the integration tests that run through Program. It starts the hub stub on a free
 * port and waits until it answers. It then points process-wide environment variables at stubs and
 * at files under one temporary root, and saves a host manifest. Only after that does it build the
 * web host, so Program sees all of it at startup. It also opens a presence request so the idle
 * shutdown never stops the host mid-run. Helpers adopt and start deployments through the API and
 * poll job progress. Dispose releases the host, kills the hub and deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Verity.Installer.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Verity.Installer.Tests;

/// <summary>
/// One installer host for the tests that go through Program.cs, with stubs/ first on PATH, the
/// hub stand-in on a free port, and the manifest, lock, roots and Docker stand-in's state in a
/// temporary folder.
/// </summary>
public sealed class InstallerFixture : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder to the first folder that contains "stubs".
    /// </summary>
    public static readonly string Repo = FindRepo();
    public readonly string Root = Directory.CreateTempSubdirectory("verity-tests-").FullName;
    public readonly string HubUrl;
    public readonly WebApplicationFactory<Program> Factory;
    public readonly HttpClient Client;
    private readonly Process hub;
    private readonly IDisposable keepAlive;

    public InstallerFixture()
    {
        var port = FreePort();
        HubUrl = $"http://127.0.0.1:{port}";
        // The hub stub takes the port first and then the trial products it lists, which JobTests
        // expects in this order.
        hub = Process.Start(new ProcessStartInfo(Path.Combine(Repo, "stubs", "hub"), [port.ToString(), "Verity Navigator", "Verity Ledger"]))!;
        WaitForHub();

        // PATH entries are separated with ":", as on Unix, and stubs comes first so its docker is
        // found before any real one.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("HubEndpoint", HubUrl);
        Environment.SetEnvironmentVariable("VERITY_NO_BROWSER", "1");
        // The manifest, the lock and the Docker stub's state all live under Root, so a run never
        // touches real host files.
        Environment.SetEnvironmentVariable("VERITY_HOST_MANIFEST", Path.Combine(Root, "host", "host.json"));
        Environment.SetEnvironmentVariable("VERITY_INSTANCE_LOCK", Path.Combine(Root, "instance.lock"));
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", Path.Combine(Root, "docker"));
        // Saving a manifest before the host starts is why the page opens in console mode.
        new HostManifestStore().Save(new HostManifest(Path.Combine(Root, "apps"), Path.Combine(Root, "data")));

        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
        // The tests are the page here: hold the host open however long they take.
        keepAlive = Get<BrowserPresence>().BeginRequest();
    }

    /// <summary>
    /// Resolves a service from the running host's container, so tests act on the same instances the
    /// endpoints use.
    /// </summary>
    public T Get<T>() where T : notnull => (T)Factory.Services.GetService(typeof(T))!;

    /// <summary>A deployment folder with two services, adopted through the endpoint, and started when asked.</summary>
    public async Task<string> AdoptAsync(string label, bool start = true)
    {
        // Adopts through the HTTP endpoint, not the admin class, so that route is exercised too,
        // and fails the test unless both calls return 200.
        var dir = NewDeploymentFolder(label);
        var adopted = await Client.PostAsJsonAsync("/api/deployments/adopt", new { label, directory = dir });
        Assert.Equal(HttpStatusCode.OK, adopted.StatusCode);
        if (start) Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync($"/api/deployments/{label}/start", null)).StatusCode);
        return dir;
    }

    public string NewDeploymentFolder(string label)
    {
        // Each label gets its own folder under Root/deployments. Its .env sets a retention of 7
        // days, and its backup.sh leaves a backup.done file behind when it runs.
        var dir = Directory.CreateDirectory(Path.Combine(Root, "deployments", label)).FullName;
        File.WriteAllText(Path.Combine(dir, "docker-compose.yml"), ComposeYaml);
        File.WriteAllText(Path.Combine(dir, ".env"), "BACKUP_RETENTION_DAYS=7\n");
        File.WriteAllText(Path.Combine(dir, "backup.sh"), "echo backed up > backup.done\n");
        return dir;
    }

    /// <summary>
    /// The web service carries the image, revision label, healthcheck and named volume that the
    /// version, health and storage tests look for. The db service is a second service for the
    /// status lists.
    /// </summary>
    public const string ComposeYaml = """
        services:
          web:
            image: ghcr.io/example/web:2.1
            labels:
              org.opencontainers.image.revision: 0123456789abcdef
            healthcheck:
              test: ["CMD", "true"]
            volumes:
              - uploads:/srv/uploads
          db:
            image: postgres:16
        volumes:
          uploads:
        """;

    public async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>Polls a job's progress until it is done.</summary>
    public async Task<JsonElement> FollowAsync(string path)
    {
        // Up to 600 polls 100 ms apart, about a minute, before it gives up with the path in the
        // exception.
        for (var i = 0; i < 600; i++)
        {
            var job = await JsonAsync(await Client.GetAsync(path));
            if (job.GetProperty("done").GetBoolean()) return job;
            await Task.Delay(100);
        }

        throw new TimeoutException(path);
    }

    private void WaitForHub()
    {
        using var http = new HttpClient();
        // Up to 100 tries 100 ms apart. A connection failure surfaced through .Result arrives as
        // AggregateException and leads to another try.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(HubUrl + "/api/license/bootstrap/trial-products").Result.EnsureSuccessStatusCode();
                return;
            }
            catch (AggregateException) { Thread.Sleep(100); }
        }
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port. The listener closes on dispose, and
        // the port is then handed to the hub.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        // The presence request is released first, then the client and the host, then the hub
        // process. A delete of Root that fails with IOException is ignored.
        keepAlive.Dispose();
        Client.Dispose();
        Factory.Dispose();
        hub.Kill();
        hub.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Every test class marked [Collection("installer")] shares one fixture and so one host.
/// </summary>
[CollectionDefinition("installer")]
public sealed class InstallerCollection : ICollectionFixture<InstallerFixture>;
