/*
 * Keeps one pending trial claim on disk as JSON, by default in the host manifest's folder. Save
 * writes a temp file and then moves it over the target, so the target is replaced in one step
 * rather than written in place. Load returns the trial only while it is younger than CodeLifetime.
 * Clear deletes the file unconditionally, or only when the stored claim code matches the one
 * given.
 */
using System.Text.Json;

namespace Verity.Installer.Hosting;

public sealed record PendingTrial(
    string ClaimCode,
    string Product,
    string Organization,
    string Email,
    DateTimeOffset IssuedAt);

public sealed class PendingTrialStore
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromHours(24);

    private readonly string _file;

    public PendingTrialStore(string? path = null)
    {
        _file = path ?? Path.Combine(
            Path.GetDirectoryName(HostPaths.ManifestFile())!, "pending-trial.json");
    }

    public void Save(PendingTrial trial)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temp = _file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(trial));
        File.Move(temp, _file, overwrite: true);
    }

    public PendingTrial? Load(DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(_file))
            {
                return null;
            }

            var trial = JsonSerializer.Deserialize<PendingTrial>(File.ReadAllText(_file));
            // At exactly 24 hours the code counts as expired: issued at 10:00, checked at 10:00
            // the next day gives a difference equal to CodeLifetime, and the file is deleted.
            if (trial is null || now - trial.IssuedAt >= CodeLifetime)
            {
                Clear();
                return null;
            }

            return trial;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable file is left in place and reported as no trial.
            return null;
        }
    }

    public void Clear(string? claimCode = null)
    {
        try
        {
            if (claimCode is not null && File.Exists(_file))
            {
                var stored = JsonSerializer.Deserialize<PendingTrial>(File.ReadAllText(_file));
                // A file that deserializes to null has no code here, so it is kept whenever a code
                // is given.
                if (stored?.ClaimCode != claimCode)
                {
                    return;
                }
            }

            File.Delete(_file);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }
    }
}
