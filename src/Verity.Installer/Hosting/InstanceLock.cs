/*
 * Stops two installer processes from running at once by locking a byte in a shared file, and lets
 * a second process learn about the first. The holder gets an InstanceLock from TryAcquire, records
 * its process id, URL and start time with Publish, and releases the lock and deletes the file with
 * Dispose. Other processes call ReadExisting on the same path to read that record.
 */
using System.Text.Json;

namespace Verity.Installer.Hosting;

public sealed record InstanceRecord(int ProcessId, string Url, DateTimeOffset StartedUtc);

public sealed class InstanceLock : IDisposable
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private FileStream? _stream;

    private InstanceLock(string path, FileStream stream)
    {
        _path = path;
        _stream = stream;
    }

    public static string DefaultPath
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("VERITY_INSTANCE_LOCK");
            return string.IsNullOrEmpty(configured)
                ? Path.Combine(Path.GetTempPath(), "verity-installer.lock")
                : configured;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the file cannot be opened or the byte is already
    /// locked, which is how a running instance is detected. The stream is disposed on those paths
    /// so no handle is left open.
    /// </summary>
    public static InstanceLock? TryAcquire(string path)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            stream.Lock(1000000000, 1);
            return new InstanceLock(path, stream);
        }
        catch (IOException)
        {
            stream?.Dispose();
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            stream?.Dispose();
            return null;
        }
    }

    public static InstanceRecord? ReadExisting(string path)
    {
        try
        {
            // ReadWrite sharing lets this open succeed while the holder still has the file open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            return string.IsNullOrWhiteSpace(text)
                ? null
                : JsonSerializer.Deserialize<InstanceRecord>(text, SerializerOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Publish(string url)
    {
        if (_stream is null)
        {
            return;
        }

        var record = new InstanceRecord(Environment.ProcessId, url, DateTimeOffset.UtcNow);
        var text = JsonSerializer.Serialize(record, SerializerOptions);
        // Truncating first drops any longer record left by an earlier holder. Flush(true) asks the
        // OS to write through to disk so readers in other processes can see the record.
        _stream.SetLength(0);
        _stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
        _stream.Flush(true);
    }

    public void Dispose()
    {
        if (_stream is null)
        {
            return;
        }

        // The stream is closed before the delete so the lock is released first. A failed delete is
        // ignored and leaves a stale file that ReadExisting may still parse.
        _stream.Dispose();
        _stream = null;

        try
        {
            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
