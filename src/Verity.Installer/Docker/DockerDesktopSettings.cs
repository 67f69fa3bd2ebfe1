/*
 * Turns on Docker Desktop's AutoStart setting in the user's roaming Docker folder, as a best
 * effort. It checks settings-store.json and then settings.json, and edits only the first of them
 * that exists. If that file is not a JSON object, or AutoStart is already true, the file is left
 * untouched. I/O, permission and JSON errors are swallowed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Verity.Installer.Docker;

internal static class DockerDesktopSettings
{
    public static void TryEnableStartAtSignIn() =>
        TryEnableStartAtSignIn(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker"));

    internal static void TryEnableStartAtSignIn(string folder)
    {
        foreach (var name in new[] { "settings-store.json", "settings.json" })
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject settings)
                {
                    return;
                }

                // Only a real JSON true counts as already set; a string "true", false or a missing
                // key is overwritten.
                if (settings["AutoStart"]?.GetValueKind() == JsonValueKind.True)
                {
                    return;
                }

                settings["AutoStart"] = true;
                File.WriteAllText(path,
                    settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
            }

            return;
        }
    }
}
