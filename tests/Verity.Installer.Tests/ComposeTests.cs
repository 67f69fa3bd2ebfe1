/*
 * Unit tests for the compose-side helpers, each calling the code directly with inline input and no
 * running host. They cover parsing compose's JSON progress lines, merging per-layer pull progress
 * into one percentage, reading and rewriting .env assignments, and listing top-level volume names
 * from compose YAML. They also cover turning docker inspect output into one version per service,
 * writing the override file for bind volumes, and InstallJob's line buffer, prompt rewording and
 * stall watch. The override tests work in their own temporary folder, which Dispose deletes.
 */
using Verity.Installer.Compose;
using Verity.Installer.Hosting;
using Verity.Installer.Wizard;

namespace Verity.Installer.Tests;

public sealed class ComposeEventTests
{
    /// <summary>
    /// Every event is for service "web" with status "Working" and no details, so a test varies only
    /// the layer id, the text and the byte counts.
    /// </summary>
    private static ComposeEvent E(string id, string text, long? current = null, long? total = null) =>
        new(id, "web", "Working", text, null, current, total);

    [Fact]
    public void Only_json_lines_are_events_and_a_zero_size_is_not_described()
    {
        // Plain text output and broken JSON both give null instead of throwing, so only JSON lines
        // count as events.
        Assert.Null(ComposeEvent.TryParse(" Container web-1  Started"));
        Assert.Null(ComposeEvent.TryParse("{not json"));
        // With details of "0B", Describe gives only the id and text, with no size.
        Assert.Equal("web Pulled", ComposeEvent.TryParse("""{"id":"web","status":"Done","text":"Pulled","details":"0B"}""")!.Describe());
    }

    [Fact]
    public void The_tracker_keeps_one_bar_over_all_layers()
    {
        var tracker = new PullTracker();
        // Three layers start, c turns out to exist already, and a reports 50 of 100 bytes and then
        // 20 of 100.
        foreach (var e in new[] { E("a", "Pulling fs layer"), E("b", "Pulling fs layer"), E("c", "Pulling fs layer"), E("c", "Already exists"), E("a", "Downloading", 50, 100), E("a", "Downloading", 20, 100) })
            tracker.Observe(e);
        // The later, smaller count of 20 does not lower the bytes done. The total of 200 covers
        // layers a and b but not c, which already existed, so the bar reads 50 / 200 = 25%.
        Assert.Equal(50, tracker.BytesDone);
        Assert.Equal(200, tracker.EstimatedTotal);
        Assert.Equal(25, tracker.Percent);

        tracker.Observe(E("a", "Pull complete"));
        tracker.Observe(E("b", "Downloading", 300, 300));
        // Now a is complete and b has 300 of 300 bytes, yet the bar holds at 99 until every layer
        // has reported Pull complete.
        Assert.Equal(99, tracker.Percent);
        tracker.Observe(E("b", "Pull complete"));
        Assert.Equal(100, tracker.Percent);
    }
}

public sealed class EnvFileTests
{
    [Fact]
    public void The_first_assignment_is_read_and_every_one_is_replaced_in_the_files_line_endings()
    {
        // The input has CRLF endings, a comment, a value with spaces around it and a second
        // assignment of the same key.
        var env = "# settings\r\nTAG= 1.2 \r\nTAG=1.3\r\n";
        // The first assignment wins and its value is trimmed. A key that is absent reads as null.
        Assert.Equal("1.2", EnvFile.Read(env, "TAG"));
        Assert.Null(EnvFile.Read(env, "OTHER"));
        // Every TAG line is replaced, while the comment and the CRLF endings are kept.
        Assert.Equal("# settings\r\nTAG=2\r\nTAG=2\r\n", EnvFile.Set(env, "TAG", "2"));
        // A missing key is appended using the file's own CRLF ending.
        Assert.Equal("A=1\r\nB=2\r\n", EnvFile.Set("A=1\r\n", "B", "2"));
        // When the file has no line ending, the last line is ended and the new key is appended
        // with \n.
        Assert.Equal("A=1\nB=2\n", EnvFile.Set("A=1", "B", "2"));
    }
}

public sealed class ComposeVolumeReaderTests
{
    [Fact]
    public void Only_the_keys_directly_under_the_top_level_volumes_are_read()
    {
        // The service-level volumes list, the comment, the nested driver key, the key under
        // networks and the inline "{}" entry must all be left out. The trailing comment after
        // postgres-data must not stop that key from being read.
        var yaml = "services:\r\n  web:\r\n    volumes:\r\n      - nope:/x\r\nvolumes:\r\n  # a comment\r\n  uploads:\r\n    driver: local\r\n  postgres-data:   # db\r\n  inline: {}\r\nnetworks:\r\n  other:\r\n";
        Assert.Equal(["uploads", "postgres-data"], ComposeVolumeReader.TopLevelVolumes(yaml));
        // YAML without a top-level volumes section gives an empty list.
        Assert.Empty(ComposeVolumeReader.TopLevelVolumes("services:\n  web:\n"));
    }
}

public sealed class ImageVersionsTests
{
    [Fact]
    public void Inspect_output_becomes_one_version_a_service_sorted()
    {
        // There are three containers: one with no compose service label and a sha256 id, one with
        // full labels, and one with no Config at all.
        var json = """
            [{"Name":"/clinic-worker-1","Image":"sha256:0123456789abcdef0123","Config":{"Image":"worker:1","Labels":null}},
             {"Name":"/clinic-web-1","Image":"abc","Config":{"Image":"web:2","Labels":{"com.docker.compose.service":"api",
               "org.opencontainers.image.revision":"r1","org.opencontainers.image.created":"2026-02-01T10:00:00","org.opencontainers.image.source":""}}},
             {"Name":"/no-config"}]
            """;
        // The worker falls back to its container name without the leading slash, and its id loses
        // the "sha256:" prefix and is cut to 12 characters. The container with no Config is
        // dropped, the empty source becomes null, and rows are ordered by service so "api" comes
        // first.
        Assert.Equal([
            new ImageVersion("api", "web:2", "abc", "r1", new DateTimeOffset(2026, 2, 1, 10, 0, 0, TimeSpan.Zero), null),
            new ImageVersion("clinic-worker-1", "worker:1", "0123456789ab", null, null, null)], ImageVersions.Parse(json));
        // Output that is not JSON, as docker prints for an unknown object, gives an empty list
        // instead of an exception.
        Assert.Empty(ImageVersions.Parse("Error: No such object"));
    }
}

public sealed class ComposeOverrideWriterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("verity-override-").FullName;

    [Fact]
    public async Task Binds_are_written_with_their_folders_and_none_removes_the_file()
    {
        var folder = Path.Combine(dir, "data", "uploads");
        // The bind device has a space, a backslash and quotes to exercise escaping. The
        // Docker-managed volume must produce no entry.
        await new ComposeOverrideWriter().WriteAsync(dir, [
            new VolumePlacement("uploads", VolumeStorage.Bind, folder, "C:\\Data \"1\"", null),
            new VolumePlacement("postgres-data", VolumeStorage.DockerManaged, null, null, null)], default);

        var written = File.ReadAllText(Path.Combine(dir, ComposeOverrideWriter.FileName));
        // Line endings are normalised first so the check holds whatever newline the writer uses.
        // The backslash and the quotes must come out escaped inside the quoted device value.
        Assert.Contains("  uploads:\n    driver: local\n    driver_opts:\n      type: none\n      o: bind\n      device: \"C:\\\\Data \\\"1\\\"\"", written.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("postgres-data", written);
        // The writer creates the bind folder itself.
        Assert.True(Directory.Exists(folder));

        // Once no volume is bound, writing again deletes the override file.
        await new ComposeOverrideWriter().WriteAsync(dir, [new VolumePlacement("uploads", VolumeStorage.DockerManaged, null, null, null)], default);
        Assert.False(File.Exists(Path.Combine(dir, ComposeOverrideWriter.FileName)));
    }

    public void Dispose() => Directory.Delete(dir, recursive: true);
}

public sealed class InstallJobTests
{
    [Fact]
    public void A_snapshot_carries_the_lines_since_a_clamped_position()
    {
        // Begin adds a line of its own, so the buffer holds two lines once "two" is added, with
        // its trailing spaces and newline trimmed.
        var job = new InstallJob();
        job.Begin("Clinic");
        job.AddLine("two  \n");
        Assert.Equal(["two"], Lines(job.Snapshot(1)));
        // Positions are clamped: 99 lands at the end and gives nothing, and -3 lands at 0 and
        // gives both lines.
        Assert.Empty(Lines(job.Snapshot(99)));
        Assert.Equal(2, Lines(job.Snapshot(-3)).Length);
    }

    [Fact]
    public void The_volume_prompt_is_told_as_what_happened_and_the_rest_of_the_line_still_parsed()
    {
        var job = new InstallJob();
        // Compose's recreate prompt arrives with a JSON event on the same line. The prompt becomes
        // a plain sentence naming the quoted volume, and the event after it still becomes "web
        // Started".
        job.OnComposeLine("Volume \"clinic_uploads\" exists but doesn't match configuration in compose file. Recreate (data will be lost)? {\"id\":\"web\",\"text\":\"Started\"}", null);
        Assert.Equal(["clinic_uploads was set up differently from what Docker expected. Docker kept it as it is, with its data, and carried on.", "web Started"], Lines(job.Snapshot(0)));
    }

    [Fact]
    public async Task Quiet_time_warns_once_per_stretch_and_sleep_is_not_counted()
    {
        var job = new InstallJob();
        job.SetPhase("pull", "Downloading.");
        var now = DateTimeOffset.UtcNow;
        // The fake clock first stands still, then jumps 5 minutes, which is reported as sleep,
        // then takes eight 1.5-minute steps. Those steps add up to 8 × 1.5 = 12 quiet minutes, and
        // they cross the 10-minute limit once, on the seventh step at 10.5.
        var gaps = new Queue<TimeSpan>([TimeSpan.Zero, TimeSpan.FromMinutes(5), .. Enumerable.Repeat(TimeSpan.FromMinutes(1.5), 8)]);
        await job.WatchForStallsAsync(TimeSpan.FromMinutes(10), TimeSpan.FromMilliseconds(1), () =>
        {
            // When the steps run out the job is completed, which ends the watch loop, and the
            // clock stops moving.
            if (gaps.Count == 0) job.Complete();
            return now += gaps.Count > 0 ? gaps.Dequeue() : TimeSpan.Zero;
        }, default);

        var lines = Lines(job.Snapshot(0));
        Assert.Contains("This computer was asleep for about 5 minutes. Waiting for Docker again.", lines);
        Assert.Single(lines, l => l.StartsWith("Nothing has arrived for 10 minutes"));
        // QuietFor is 12 minutes, not 17, because the 5-minute sleep is left out of the count.
        Assert.Equal(TimeSpan.FromMinutes(12), job.QuietFor);
    }

    /// <summary>
    /// A snapshot is an object with a "lines" property, which is read here through reflection.
    /// </summary>
    private static string[] Lines(object snapshot) =>
        ((IEnumerable<string>)snapshot.GetType().GetProperty("lines")!.GetValue(snapshot)!).ToArray();
}
