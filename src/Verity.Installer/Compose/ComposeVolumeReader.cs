using System.Text.RegularExpressions;

namespace Verity.Installer.Compose;

/// <summary>
/// Reads the top-level named-volume keys from a compose file. The source-built
/// compose has no top-level <c>volumes:</c> key, so Compose derives the project
/// prefix from the compose directory name; reading the keys out lets the
/// volume-backup step resolve <c>verity-n8n</c> to the real
/// <c>&lt;project&gt;_verity-n8n</c> volume instead of failing with a prune hint.
/// </summary>
/// <remarks>
/// The compose file is the source of truth for the key names — nothing here
/// hardcodes them, so new volumes appear without touching the backup script.
/// A small line scan rather than a YAML dependency: the only shape that matters
/// is the keys directly under the key-0 <c>volumes:</c>, at the indent of the
/// first entry.
/// </remarks>
public static partial class ComposeVolumeReader
{
    /// <summary>
    /// Named volumes declared at the compose file's top level, in declaration
    /// order. Empty when the file has no top-level <c>volumes:</c> key.
    /// </summary>
    public static IReadOnlyList<string> TopLevelVolumes(string composeYaml)
    {
        // Null, empty or whitespace-only input yields an empty list rather than throwing, so
        // callers can pass an unread file straight in.
        if (string.IsNullOrWhiteSpace(composeYaml))
        {
            return [];
        }

        var volumes = new List<string>();
        var inVolumeBlock = false;
        int? entryIndent = null;

        foreach (var raw in composeYaml.Split('\n'))
        {
            // Splitting on '\n' alone leaves '\r' on CRLF files, and a trailing '\r' would defeat
            // the regex end anchors.
            var line = raw.TrimEnd('\r');
            if (line is "" || IsComment(line))
            {
                continue;
            }

            // Only spaces count as indent; a tab-indented line reads as indent 0 and would end or
            // skip the block.
            var indent = line.Length - line.TrimStart(' ').Length;
            if (indent == 0)
            {
                // The first unindented key after the volumes block closes it, so nothing from
                // later top-level keys is read.
                if (inVolumeBlock)
                {
                    break; // out of the volumes block
                }

                inVolumeBlock = TopLevelVolumesKey().IsMatch(line);
                continue;
            }

            if (!inVolumeBlock)
            {
                continue;
            }

            // The first indented line fixes the entry indent; an entry like "  data:" at 2 spaces
            // sets it, and its 4-space "driver:" child is then skipped.
            entryIndent ??= indent;
            if (indent != entryIndent)
            {
                continue; // nested under a volume entry (driver:, name:, ...)
            }

            // Entries written as list items or with inline values such as "data: {}" do not match
            // and are left out.
            var entry = VolumeEntryKey().Match(line);
            if (entry.Success)
            {
                volumes.Add(entry.Groups["name"].Value);
            }
        }

        return volumes;
    }

    private static bool IsComment(string line) => line.TrimStart().StartsWith('#');

    [GeneratedRegex(@"^volumes:\s*(#.*)?$")]
    private static partial Regex TopLevelVolumesKey();

    [GeneratedRegex(@"^\s+(?<name>[A-Za-z0-9][A-Za-z0-9._-]*):\s*(#.*)?$")]
    private static partial Regex VolumeEntryKey();
}
