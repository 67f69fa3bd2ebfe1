using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Verity.Installer.Compose;

namespace Verity.Installer.Admin;

/// <summary>One write-down in the update log: when it ran and how it ended.</summary>
public sealed record UpdateLogEntry(string Id, DateTimeOffset StartedUtc, bool Success, string Summary);

/// <summary>
/// Keeps a plain-text record of every update as a file in the deployment folder. Retention is count-only — the newest <see cref="Keep"/>
/// files survive, older ones are deleted when a new one is written.
/// </summary>
public static partial class UpdateLog
{
    public const string FolderName = "update-logs";
    public const int Keep = 20;

    private const string StartedKey = "Started (UTC): ";
    private const string ResultKey = "Result: ";
    private const string SummaryKey = "Summary: ";

    // The deployment folder may be shared with other files, so cleanup lists only files whose names this code could have
    // produced — never a glob that could match something it doesn't own. The suffix only appears on a same-second clash.
    [GeneratedRegex(@"^update-\d{8}-\d{6}(-\d+)?$")]
    private static partial Regex IdPattern();

    public static string FolderFor(string deploymentDirectory) => Path.Combine(deploymentDirectory, FolderName);

    public static string Write(string deploymentDirectory, string label, DateTimeOffset startedUtc, DateTimeOffset finishedUtc,
        bool success, string summary, IReadOnlyList<ImageVersion> before, IReadOnlyList<ImageVersion> after, HealthReport? health, string output)
    {
        var folder = FolderFor(deploymentDirectory);
        Directory.CreateDirectory(folder);

        // Second resolution is the whole name, but two runs can land in one second, and the name is what decides the newest
        // ones to keep.
        var id = $"update-{startedUtc.UtcDateTime:yyyyMMdd-HHmmss}";
        // Starts at 2 so the first clash reads as the second run in that second; the unsuffixed
        // name counts as the first. Example: three runs in one second give update-20250101-120000,
        // then -2, then -3.
        var suffix = 2;
        while (File.Exists(Path.Combine(folder, id + ".log")))
        {
            id = $"update-{startedUtc.UtcDateTime:yyyyMMdd-HHmmss}-{suffix}";
            suffix++;
        }

        var report = new StringBuilder()
            .AppendLine($"{label} update")
            .AppendLine(StartedKey + startedUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture))
            .AppendLine(ResultKey + (success ? "Updated" : "Failed"))
            .AppendLine(SummaryKey + OneLine(summary))
            .AppendLine($"Took: {(int)(finishedUtc - startedUtc).TotalSeconds} seconds")
            .AppendLine()
            .AppendLine("Versions before:").Append(VersionLines(before))
            .AppendLine()
            .AppendLine("Versions after:").Append(VersionLines(after))
            .AppendLine();

        if (health is not null)
        {
            report.AppendLine("Health check:")
                .AppendLine("  " + health.Summary);
            if (!string.IsNullOrWhiteSpace(health.Diagnosis))
                report.AppendLine("  " + health.Diagnosis);
            foreach (var s in health.Services)
                report.AppendLine($"  {s.Service}: {s.State} {s.Health}".TrimEnd());
            report.AppendLine();
        }

        report.AppendLine("Docker output:")
            .AppendLine(string.IsNullOrWhiteSpace(output) ? "  (none)" : output.TrimEnd());

        // Overwrites if another writer created the same name after the existence check. Naming is
        // only unique within one process's run order.
        File.WriteAllText(Path.Combine(folder, id + ".log"), report.ToString());

        // Pruning runs after the write so the new log is among those kept.
        Prune(folder);
        return id;
    }

    /// <summary>Every log that can still be read, newest first. A file that can't be opened, or has no recognisable start time, is left out.</summary>
    public static IReadOnlyList<UpdateLogEntry> List(string deploymentDirectory)
    {
        var folder = FolderFor(deploymentDirectory);
        if (!Directory.Exists(folder))
            return Array.Empty<UpdateLogEntry>();

        var entries = new List<UpdateLogEntry>();
        foreach (var file in Directory.EnumerateFiles(folder, "update-*.log"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (!IdPattern().IsMatch(id))
                continue; // not one of ours, though it shares the folder and the prefix

            try
            {
                // Everything wanted is in the first few lines, so skip the (possibly very long) Docker output at the end.
                var head = File.ReadLines(file).Take(5).ToList();
                var started = Value(head, StartedKey);
                // The start is written in round-trip form with its offset. AssumeUniversal only
                // matters for a hand-edited value that has none.
                if (started is null || !DateTimeOffset.TryParse(started, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var at))
                    continue;

                // Any result text other than the exact word Write uses for success reads as a
                // failure, including a missing Result line.
                entries.Add(new UpdateLogEntry(id, at, Value(head, ResultKey) == "Updated", Value(head, SummaryKey) ?? ""));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Two runs can land in the same second; then the name carries the order.
        return entries.OrderByDescending(e => e.StartedUtc).ThenByDescending(e => e.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>One log's full text by id, or null. The id is a plain file name — never a path.</summary>
    public static string? Read(string deploymentDirectory, string id)
    {
        // Checking the pattern first rejects separators and "..", so a caller's id can never reach
        // outside the log folder.
        if (!IdPattern().IsMatch(id))
            return null;

        var file = Path.Combine(FolderFor(deploymentDirectory), id + ".log");
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    /// <summary>Deletes everything but the newest <see cref="Keep"/>. Per file, so one that can't be deleted just stays.</summary>
    private static void Prune(string folder)
    {
        // Orders by name, not file time, because copying or touching a file changes its timestamp
        // but not its name. Compared without the extension, a suffix sorts after the unsuffixed
        // name under ordinal order, so a later clash in the same second counts as newer.
        var oldFirst = Directory.EnumerateFiles(folder, "update-*.log")
            .Where(f => IdPattern().IsMatch(Path.GetFileNameWithoutExtension(f)))
            .OrderByDescending(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal) // the name is the time, so this is newest first
            .Skip(Keep);

        foreach (var file in oldFirst)
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static string VersionLines(IReadOnlyList<ImageVersion> versions)
    {
        if (versions.Count == 0)
            return "  (not known)" + Environment.NewLine;

        var sb = new StringBuilder();
        foreach (var v in versions.OrderBy(v => v.Service, StringComparer.Ordinal))
        {
            // Keeps at most seven characters of the revision. A shorter one is shown whole, and an
            // empty one is left out.
            var commit = v.Revision is { Length: > 0 } r ? ", commit " + r[..Math.Min(7, r.Length)] : "";
            var built = v.Built is { } b ? $", built {b.UtcDateTime:yyyy-MM-dd HH:mm} UTC" : "";
            sb.AppendLine($"  {v.Service}: {v.Image} ({v.ImageId}{commit}{built})");
        }

        return sb.ToString();
    }

    private static string? Value(List<string> lines, string key)
    {
        var line = lines.FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal));
        // Only the first line starting with the key counts, so a later line with the same prefix
        // cannot override it.
        return line is null ? null : line[key.Length..].Trim();
    }

    /// <summary>A failure text from Docker can carry line breaks; the one line this puts in the summary must stay one line.</summary>
    private static string OneLine(string value) => value.ReplaceLineEndings(" ").Trim();
}
