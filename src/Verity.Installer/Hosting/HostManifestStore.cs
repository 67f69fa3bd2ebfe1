/*
 * Keeps one host manifest as a JSON file and caches it in memory behind a single gate. Current
 * reads the file on first access, and Save writes the file and replaces the cache. Update does a
 * read-modify-write under the same gate, starting a fresh manifest from the suggested roots when
 * none exists.
 */
using System.Text.Json;

namespace Verity.Installer.Hosting;

public sealed class HostManifestStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly Lock _gate = new();
    private readonly string _path;
    private HostManifest? _manifest;
    /// <summary>
    /// This flag is separate from _manifest so that a null result from a missing or unreadable file
    /// is cached too. Later changes that other processes make to the file are not picked up.
    /// </summary>
    private bool _loaded;

    public HostManifestStore()
        : this(HostPaths.ManifestFile())
    {
    }

    public HostManifestStore(string path)
    {
        _path = path;
    }

    public string Path => _path;

    public HostManifest? Current
    {
        get
        {
            lock (_gate)
            {
                if (!_loaded)
                {
                    _manifest = ReadFromDisk();
                    _loaded = true;
                }

                return _manifest;
            }
        }
    }

    public HostManifest Save(HostManifest manifest)
    {
        lock (_gate)
        {
            var directory = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The whole document is written beside the target and then moved over it, so the
            // manifest path holds either the old JSON or the new JSON, never a partial write.
            var scratch = _path + ".tmp";
            File.WriteAllText(scratch, JsonSerializer.Serialize(manifest, SerializerOptions));
            File.Move(scratch, _path, overwrite: true);

            _manifest = manifest;
            _loaded = true;
            return manifest;
        }
    }

    public HostManifest Update(Func<HostManifest, HostManifest> change)
    {
        lock (_gate)
        {
            var (installRoot, dataRoot) = HostPaths.SuggestedRoots();
            var current = Current ?? new HostManifest(installRoot, dataRoot);
            return Save(change(current));
        }
    }

    private HostManifest? ReadFromDisk()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<HostManifest>(File.ReadAllText(_path), SerializerOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A malformed or unreadable file is treated like a missing one, so the next Update
            // starts from a new manifest and overwrites it.
            return null;
        }
    }
}
