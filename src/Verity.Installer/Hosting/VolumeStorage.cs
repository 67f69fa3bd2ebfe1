using System.Text.Json;
using System.Text.Json.Serialization;

namespace Verity.Installer.Hosting;

/// <summary>How one deployment's application data is held.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<VolumeStorage>))]
public enum VolumeStorage
{
    /// <summary>A directory on this PC, bound into the containers.</summary>
    Bind,

    /// <summary>A named Docker volume, managed by Docker.</summary>
    DockerManaged,
}
