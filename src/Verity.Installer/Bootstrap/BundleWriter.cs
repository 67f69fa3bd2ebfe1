namespace Verity.Installer.Bootstrap;

// Writes the bootstrap bundle the cloud claim endpoint returned to disk so the
// rest of the install can run.
//
// Files written: docker-compose.yml, .env, backup.sh, and SETUP.md. The output
// directory is created if it does not exist; existing files are overwritten
// without prompting.
//
// Writes happen file-by-file. A failure midway leaves the directory in a
// partial state.
public sealed class BundleWriter
{
    public async Task<string> WriteAsync(BootstrapBundle bundle, string outputDirectory, CancellationToken ct)
    {
        // CreateDirectory is a no-op when the directory already exists, so reruns reach the writes
        // and overwrite the previous bundle.
        Directory.CreateDirectory(outputDirectory);

        await File.WriteAllTextAsync(
            Path.Combine(outputDirectory, "docker-compose.yml"), bundle.DockerComposeYaml, ct);
        await File.WriteAllTextAsync(
            Path.Combine(outputDirectory, ".env"), bundle.EnvFile, ct);
        // backup.sh is written as plain text with no executable bit set.
        await File.WriteAllTextAsync(
            Path.Combine(outputDirectory, "backup.sh"), bundle.BackupScript, ct);
        await File.WriteAllTextAsync(
            Path.Combine(outputDirectory, "SETUP.md"), bundle.SetupGuideMarkdown, ct);

        // The input path is echoed back unchanged, not resolved to an absolute path.
        return outputDirectory;
    }
}
