/*
 * Runs the built installer through dotnet with --no-browser as a child process, then checks its
 * exit code and console output. Each start points the instance lock and host manifest into a
 * per-test temporary directory, which Dispose deletes. The inherited hub endpoint variable is
 * removed and set only when a hub is given, so results don't depend on the caller's environment.
 */
using System.Diagnostics;

namespace Verity.Installer.Tests;

/// <summary>Job 1, the start: the built program run as a process.</summary>
public sealed class StartTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("verity-start-").FullName;

    private Process Start(string? hub)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Verity.Installer.dll"), "--no-browser"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment.Remove("HubEndpoint");
        if (hub is not null) start.Environment["HubEndpoint"] = hub;
        // Both starts in one test share this lock path, so the second start sees the lock held by
        // the first.
        start.Environment["VERITY_INSTANCE_LOCK"] = Path.Combine(root, "lock");
        start.Environment["VERITY_HOST_MANIFEST"] = Path.Combine(root, "host.json");
        return Process.Start(start)!;
    }

    [Fact]
    public async Task Without_a_valid_hub_it_says_so_and_exits_1()
    {
        // Null covers a missing endpoint and the ftp URL covers a non-http(s) scheme, and each has
        // its own expected message.
        foreach (var hub in new string?[] { null, "ftp://hub.example" })
        {
            using var process = Start(hub);
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            Assert.Equal(1, process.ExitCode);
            Assert.Contains(hub is null ? "No licensing hub endpoint is configured" : "not a valid absolute http(s) URL", error);
        }
    }

    [Fact]
    public async Task One_instance_prints_its_address_and_a_second_start_names_it()
    {
        using var first = Start("http://127.0.0.1:9");
        try
        {
            string? line;
            // Skips output lines until one contains the localhost address; if output ends first,
            // line is null and Trim throws.
            while ((line = await first.StandardOutput.ReadLineAsync()) is not null && !line.Contains("http://localhost:")) { }
            var address = line!.Trim();

            using var second = Start("http://127.0.0.1:9");
            var output = await second.StandardOutput.ReadToEndAsync();
            await second.WaitForExitAsync();

            Assert.Equal(0, second.ExitCode);
            Assert.Contains("already running", output);
            Assert.Contains(address, output);
        }
        finally
        {
            // Kill sits in finally so the first instance is stopped even when an assertion throws.
            first.Kill();
        }
    }

    public void Dispose() => Directory.Delete(root, recursive: true);
}
