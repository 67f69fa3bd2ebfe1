using System.Text.RegularExpressions;

namespace Verity.Installer.Compose;

/// <summary>
/// .env file assignments — the one place defaults travel from the compose
/// file's <c>${VAR:-default}</c> form into the tenant's own .env, so
/// compose-edit's "effective value = .env over compose" model works.
/// Comments and unrelated lines are preserved.
/// </summary>
public static partial class EnvFile
{
    /// <summary>
    /// The value assigned to <paramref name="key"/>, or null when absent.
    /// Quotes and inline whitespace are not interpreted — values are image
    /// tags and option keys, which the editor treats as opaque text.
    /// </summary>
    public static string? Read(string content, string key)
    {
        // Returns the first matching assignment, so with duplicate keys the earliest wins.
        foreach (var raw in content.Split('\n'))
        {
            var m = Assignment().Match(raw.TrimEnd('\r'));
            if (m.Success && m.Groups["key"].Value == key)
            {
                // The Trim drops a leading space after '=', so "TAG= 1.2 " reads as "1.2".
                return m.Groups["value"].Value.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// <paramref name="content"/> with <paramref name="key"/> set to
    /// <paramref name="value"/> — replacing an existing assignment, or
    /// appending one when the key is new. Other lines (and their line
    /// endings) are untouched.
    /// </summary>
    public static string Set(string content, string key, string value)
    {
        // A new line uses CRLF if any line in the file already does, so appended text matches the
        // file's style.
        var eol = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = content.Split('\n');
        var replaced = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var crlf = lines[i].EndsWith('\r');
            var body = crlf ? lines[i][..^1] : lines[i];
            var m = Assignment().Match(body);
            // Every matching line is rewritten, so duplicate assignments all end up with the same
            // value.
            if (m.Success && m.Groups["key"].Value == key)
            {
                // The line is rebuilt as bare key=value, dropping any leading whitespace or inline
                // text from the old line.
                lines[i] = key + "=" + value + (crlf ? "\r" : "");
                replaced = true;
            }
        }

        var joined = string.Join('\n', lines);
        if (replaced)
        {
            return joined;
        }

        // Adds a line break only when the file lacks a trailing one; for "A=1" setting B=2 gives
        // "A=1\nB=2\n".
        var suffix = joined.EndsWith('\n') ? "" : eol;
        return joined + suffix + key + "=" + value + eol;
    }

    [GeneratedRegex(@"^\s*(?<key>[A-Za-z_][A-Za-z0-9_]*)\s*=(?<value>.*)$")]
    private static partial Regex Assignment();
}
