/*
 * Wraps the docker command line for one deployment folder. Most public methods build an argument
 * list and pass it through DockerAsync to RunAsync, which starts the process in that folder,
 * gathers both output streams into one list of lines, and returns the exit code with the joined
 * text. Some calls chain: ImageVersionsAsync and ServiceDetailsAsync first list container ids with
 * compose ps and then hand them to docker inspect, and UpgradeAsync pulls before it starts.
 * Docker's answers are read leniently, so rows that are not JSON are skipped and a failed command
 * mostly yields an empty or null answer. Cancellation kills the process tree and then throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Verity.Installer.Admin;

namespace Verity.Installer.Compose;

/// <summary>
/// Runs <c>docker</c> and <c>docker compose</c> for one deployment folder. The program is found by
/// name, so whichever <c>docker</c> comes first on the PATH answers. Standard output and standard
/// error are both read, line by line, into the result.
/// </summary>
public sealed class ComposeRunner
{
    /// <summary>
    /// Reads compose ps in its JSON format, one object per line, into service states. The --all
    /// flag keeps stopped containers in the list, so an exited service is still reported.
    /// </summary>
    public async Task<IReadOnlyList<ComposeServiceState>> StatusAsync(string directory, CancellationToken ct)
    {
        var result = await DockerAsync(directory, null, ct, "compose", "ps", "--all", "--format", "json");
        var states = new List<ComposeServiceState>();
        // Only lines that start with '{' are tried, so blank lines and warning text in the
        // combined output are passed over before any parsing. The exit code is not checked here.
        foreach (var line in result.Output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('{')))
        {
            try
            {
                // A line that starts with '{' but is not valid JSON ends up in the catch below, so
                // it drops that one row rather than failing the whole status.
                using var row = JsonDocument.Parse(line);
                // Text gives an empty string for a missing or non-string field, so a service
                // without a health check gets a Health of "".
                states.Add(new ComposeServiceState(
                    Text(row.RootElement, "Service"), Text(row.RootElement, "State"),
                    Text(row.RootElement, "Health"), Text(row.RootElement, "Status")));
            }
            catch (JsonException)
            {
                // not a row of the table
            }
        }

        return states;
    }

    public async Task<IReadOnlyList<ImageVersion>> ImageVersionsAsync(string directory, CancellationToken ct)
    {
        // Container ids come from compose ps. When there are none, inspect is skipped, because
        // docker inspect needs at least one name.
        var ids = await ContainerIdsAsync(directory, null, ct);
        if (ids.Length == 0) return [];
        // The ids are spread after "inspect" into a single argument list, so every container is
        // inspected in one call.
        var inspect = await DockerAsync(directory, null, ct, ["inspect", .. ids]);
        return ImageVersions.Parse(inspect.Output);
    }

    /// <summary>
    /// With --progress json, compose writes its pull progress as JSON lines, and each one reaches
    /// onLine as it arrives.
    /// </summary>
    public Task<ComposeRunResult> PullAsync(string directory, Action<string>? onLine, CancellationToken ct) =>
        DockerAsync(directory, onLine, ct, "compose", "--progress", "json", "pull");

    public Task<ComposeRunResult> UpAsync(string directory, CancellationToken ct) => UpAsync(directory, null, ct);

    public Task<ComposeRunResult> UpAsync(string directory, Action<string>? onLine, CancellationToken ct) =>
        DockerAsync(directory, onLine, ct, "compose", "up", "-d");

    public Task<ComposeRunResult> StopAsync(string directory, CancellationToken ct) =>
        DockerAsync(directory, null, ct, "compose", "stop");

    public Task<ComposeRunResult> DownAsync(string directory, CancellationToken ct) =>
        DockerAsync(directory, null, ct, "compose", "down");

    /// <summary>The pull, then the start when the pull worked; the output of both.</summary>
    public async Task<ComposeRunResult> UpgradeAsync(string directory, CancellationToken ct)
    {
        // A failed pull is returned unchanged, so its exit code and output are what the caller
        // sees, and nothing is started.
        var pull = await PullAsync(directory, null, ct);
        if (!pull.Success) return pull;
        var up = await UpAsync(directory, ct);
        // The result keeps the start's exit code, with the pull's output placed before the start's
        // and a newline between them.
        return up with { Output = pull.Output + Environment.NewLine + up.Output };
    }

    public Task<ComposeRunResult> LogsAsync(string directory, int lines, CancellationToken ct) =>
        LogsAsync(directory, lines, null, ct);

    /// <summary>The last lines of every service's log, or of one service's.</summary>
    private static Task<ComposeRunResult> LogsAsync(string directory, int lines, string? service, CancellationToken ct)
    {
        // The count is formatted with the invariant culture, so --tail always receives plain
        // digits whatever the current culture is.
        string[] args = ["compose", "logs", "--no-color", "--tail", lines.ToString(System.Globalization.CultureInfo.InvariantCulture)];
        // When a service name is appended, compose shows only that service's log.
        return DockerAsync(directory, null, ct, service is null ? args : [.. args, service]);
    }

    public Task<ComposeRunResult> DeleteWithVolumesAsync(string directory, CancellationToken ct) =>
        DockerAsync(directory, null, ct, "compose", "down", "--volumes");

    /// <summary>For a deployment whose folder is gone: compose finds its containers and volumes by project name.</summary>
    public Task<ComposeRunResult> DeleteProjectResourcesAsync(string project, CancellationToken ct) =>
        DockerAsync(null, null, ct, "compose", "-p", project, "down", "--volumes");

    /// <summary>Runs the backup script the bundle shipped in the deployment folder.</summary>
    public Task<ComposeRunResult> BackupNowAsync(string directory, CancellationToken ct) =>
        RunAsync("sh", directory, null, ct, "backup.sh");

    /// <summary>Declared volume name to Docker's name, for this deployment's volumes that exist.</summary>
    public async Task<IReadOnlyDictionary<string, string>> VolumeNamesAsync(string directory, CancellationToken ct)
    {
        // Volumes are filtered by the compose project label and then by the "project_" prefix.
        // Cutting off the prefix recovers the declared name: for project clinic, the volume
        // clinic_uploads maps uploads to clinic_uploads.
        var project = DeploymentAdmin.ComposeProjectName(directory);
        var result = await DockerAsync(directory, null, ct,
            "volume", "ls", "--quiet", "--filter", $"label=com.docker.compose.project={project}");
        if (!result.Success) return new Dictionary<string, string>();
        return result.Output.Split('\n').Select(l => l.Trim())
            .Where(n => n.StartsWith(project + "_", StringComparison.Ordinal))
            .ToDictionary(n => n[(project.Length + 1)..], n => n);
    }

    /// <summary>The driver options Docker recorded for a volume; null when they can't be read.</summary>
    public async Task<IReadOnlyDictionary<string, string>?> VolumeOptionsAsync(string name, string directory, CancellationToken ct)
    {
        // The template prints the volume's Options map as JSON. A printed null deserializes to
        // null, the same answer as a failure.
        var result = await DockerAsync(directory, null, ct, "volume", "inspect", "--format", "{{json .Options}}", name);
        if (!result.Success) return null;
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(result.Output);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task<ComposeRunResult> RemoveBindPointerVolumeAsync(string name, string directory, CancellationToken ct) =>
        DockerAsync(directory, null, ct, "volume", "rm", name);

    /// <summary>"Docker Engine VERSION", or null when the engine does not answer.</summary>
    public async Task<string?> DockerVersionAsync(string? directory, CancellationToken ct)
    {
        // The command asks for the server's version, so it fails when the client runs but the
        // engine does not answer.
        var result = await DockerAsync(directory, null, ct, "version", "--format", "{{.Server.Version}}");
        return result.Success ? "Docker Engine " + result.Output.Trim() : null;
    }

    public async Task<(ContainerState? State, string Logs)> ServiceDetailsAsync(string directory, string service, int lines, CancellationToken ct)
    {
        // Only the first id is inspected. When compose knows no container for the service, State
        // is null, but the logs are still fetched.
        var ids = await ContainerIdsAsync(directory, service, ct);
        var state = ids.Length == 0 ? null : ContainerState.Parse((await DockerAsync(directory, null, ct, "inspect", ids[0])).Output);
        var logs = await LogsAsync(directory, lines, service, ct);
        return (state, logs.Output);
    }

    /// <summary>Whether the engine answers within <paramref name="budget"/>.</summary>
    public async Task<bool> EngineRespondsAsync(TimeSpan budget, CancellationToken ct)
    {
        // The linked source ends on either the caller's token or the budget. CancelAfter is
        // applied only to the linked source, so the caller's token is left untouched.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(budget);
        try
        {
            // The filter on the catch tells the two cancels apart: running out of budget means the
            // engine did not answer in time, while a cancel from the caller still propagates.
            return await DockerVersionAsync(null, limit.Token) is not null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task<string[]> ContainerIdsAsync(string directory, string? service, CancellationToken ct)
    {
        var result = await DockerAsync(directory, null, ct,
            service is null ? ["compose", "ps", "--all", "--quiet"] : ["compose", "ps", "--all", "--quiet", service]);
        // Only lines made entirely of hex digits are kept, so warning text mixed into the output
        // is never taken for a container id.
        return result.Success
            ? result.Output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l.All(char.IsAsciiHexDigit)).ToArray()
            : [];
    }

    private static string Text(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static Task<ComposeRunResult> DockerAsync(string? directory, Action<string>? onLine, CancellationToken ct, params string[] args) =>
        RunAsync("docker", directory, onLine, ct, args);

    /// <summary>
    /// Runs a program to the end. Each line, from either stream, goes to <paramref name="onLine"/>
    /// in the order it arrived. A cancel kills the whole process tree and ends in
    /// OperationCanceledException.
    /// </summary>
    private static async Task<ComposeRunResult> RunAsync(string program, string? directory, Action<string>? onLine, CancellationToken ct, params string[] args)
    {
        // An empty WorkingDirectory, used when no folder is given, runs the program in the current
        // directory. Setting UseShellExecute to false is required for the stream redirection.
        var start = new ProcessStartInfo(program)
        {
            WorkingDirectory = directory ?? "",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument through as it is, so values that contain spaces need
        // no hand quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = new Process { StartInfo = start };
        var lines = new List<string>();
        // Take is called from the reader threads of both streams. The lock serializes adding to
        // the list and calling onLine, keeping them in one order. A null line only marks the end
        // of a stream.
        void Take(string? line)
        {
            if (line is null) return;
            lock (lines)
            {
                lines.Add(line);
                onLine?.Invoke(line);
            }
        }

        process.OutputDataReceived += (_, e) => Take(e.Data);
        process.ErrorDataReceived += (_, e) => Take(e.Data);

        try
        {
            // When the program cannot be started at all, for instance when it is not on the PATH,
            // a result with exit code -1 and the reason is returned instead of an exception.
            process.Start();
        }
        catch (Win32Exception ex)
        {
            return new ComposeRunResult(-1, $"Could not run {program}: {ex.Message}");
        }

        // Reading begins only after Start. The handlers were attached before this point, so no
        // line is lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored. The cancellation is rethrown afterwards.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* already gone */ }
            throw;
        }

        // The list is read under the same lock the callbacks use, so it is not joined while a late
        // line is still being added.
        lock (lines) return new ComposeRunResult(process.ExitCode, string.Join(Environment.NewLine, lines));
    }
}
