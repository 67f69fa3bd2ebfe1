using System.Globalization;
using System.Text.RegularExpressions;
using Verity.Installer.Bootstrap;
using Verity.Installer.Compose;
using Verity.Installer.Hosting;

namespace Verity.Installer.Admin;

/// <summary>
/// The console's operations, as awaited calls that return the product's own text rather than printing it.
///
/// <para>
/// Every action that runs Docker returns an <see cref="AdminResult"/> rather than writing to a
/// console. The wizard's last screen and the tray can show the returned text as they see fit.
/// </para>
/// </summary>
public sealed class DeploymentAdmin
{
    // The two settings this console reads from a deployment's .env.

    /// <summary>The daily-backup retention, in days.</summary>
    public const string RetentionKey = "BACKUP_RETENTION_DAYS";

    /// <summary>The hostname the deployment answers on.</summary>
    public const string HostnameKey = "TENANT_HOSTNAME";

    private readonly HostManifestStore manifests;
    private readonly BundleWriter bundleWriter;
    private readonly ComposeOverrideWriter overrideWriter;
    private readonly ComposeRunner compose;

    public DeploymentAdmin(
        HostManifestStore manifests,
        BundleWriter bundleWriter,
        ComposeOverrideWriter overrideWriter,
        ComposeRunner compose)
    {
        this.manifests = manifests;
        this.bundleWriter = bundleWriter;
        this.overrideWriter = overrideWriter;
        this.compose = compose;
    }

    // ----- registry

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Writes a deployment's files and its manifest entry, but does not start it.
    ///
    /// <para>
    /// Split from the start so a caller that wants to do something in between — an operator
    /// confirming the plan, a test checking the files — can. <see cref="StartAsync"/> is the
    /// other half.
    /// </para>
    /// <para>
    /// Records where each volume should live before Docker has been told, and writes the
    /// compose override so that Docker keeps it there.
    /// </para>
    /// </summary>
    public async Task<DeploymentRecord> RegisterAsync(
        string label,
        BootstrapBundle bundle,
        CancellationToken ct)
    {
        // With no manifest yet, the suggested roots are used, and Update is what first stores
        // them.
        var manifest = manifests.Current ?? NewManifest();

        // The label is made into a single folder name, so a label containing a separator cannot
        // place files outside InstallRoot.
        var directory = Path.Combine(manifest.InstallRoot, SanitizeForPath(label));
        await bundleWriter.WriteAsync(bundle, directory, ct);

        var volumes = ComposeVolumeReader.TopLevelVolumes(bundle.DockerComposeYaml);
        // The placements are planned from the volumes the compose file declares. The override is
        // written before the manifest entry, so a recorded deployment always has its override on
        // disk.
        var placements = HostLayout.Plan(label, manifest.DataRoot, volumes);

        await overrideWriter.WriteAsync(directory, placements, ct);

        var record = new DeploymentRecord(label, directory, bundle.TenantId.ToString(), DateTimeOffset.UtcNow)
        {
            Volumes = placements,
        };

        // A record with the same label, in any case, is replaced rather than duplicated.
        // Registering again under an existing label therefore overwrites that entry.
        manifests.Update(m => m with
        {
            Deployments = [.. m.Deployments.Where(d => !SameLabel(d, label)), record],
        });

        return record;
    }

    /// <summary>
    /// Records a deployment that was installed without this console and is already running.
    ///
    /// <para>
    /// The volumes are adopted as <see cref="VolumeStorage.DockerManaged"/> whatever the compose
    /// file says. Docker has already created them, so its own location for each is the only one
    /// that is true.
    /// </para>
    /// </summary>
    public AdminResult Adopt(string label, string directory)
    {
        if (string.IsNullOrWhiteSpace(label))
            return AdminResult.Fail("A label is required.");

        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return AdminResult.Fail($"No such folder: {directory}");

        var composePath = Path.Combine(directory, "docker-compose.yml");
        if (!File.Exists(composePath))
            return AdminResult.Fail($"{directory} does not contain a docker-compose.yml, so it is not a Verity deployment folder.");

        // Adopting never replaces an entry, unlike RegisterAsync. A label already in use, in any
        // case, is refused.
        if (manifests.Current?.Deployments.Any(d => SameLabel(d, label)) == true)
            return AdminResult.Fail($"A deployment called \"{label}\" is already registered.");

        var placements = ComposeVolumeReader
            .TopLevelVolumes(File.ReadAllText(composePath))
            .Select(v => new VolumePlacement(
                v,
                VolumeStorage.DockerManaged,
                HostPath: null,
                DevicePath: null,
                Note: "Adopted as-is. This deployment was not installed by this console, so its data is wherever it already was - run 'docker volume inspect' to find it."))
            .ToList();

        // The full path is stored so that later compose calls and deletes do not depend on the
        // current directory.
        var record = new DeploymentRecord(label, Path.GetFullPath(directory), TenantId: null, DateTimeOffset.UtcNow)
        {
            Volumes = placements,
            Adopted = true,
        };

        manifests.Update(m => m with
        {
            Deployments = [.. m.Deployments, record],
        });

        return new AdminResult(true, $"Adopted \"{label}\" at {record.Directory}.", null);
    }

    public DeploymentRecord? Find(string label) =>
        manifests.Current?.Deployments.FirstOrDefault(d => SameLabel(d, label));

    /// <summary>
    /// Removes a deployment from the console's list without touching Docker.
    ///
    /// <para>
    /// This only ever edits the list. The containers, the database and everything the product has
    /// stored are left exactly as they are, and an operator who later wants to run a deployment
    /// from those files by hand can still do so — <c>docker compose up</c> does not need this
    /// console at all. See <see cref="Hosting.HostManifest"/>.
    /// </para>
    /// </summary>
    public void Forget(string label)
    {
        manifests.Update(m => m with
        {
            Deployments = [.. m.Deployments.Where(d => !SameLabel(d, label))],
        });
    }

    /// <summary>
    /// Removes a deployment and everything it needs to exist, leaving no trace on this computer.
    ///
    /// <para>
    /// This one takes the data with it. The containers and their volumes are removed through
    /// Docker first, and then every folder the deployment keeps its files and data in is deleted.
    /// </para>
    ///
    /// <para>
    /// The confirmation is the deployment's own name, typed back, because deleting this is
    /// unrecoverable.
    /// </para>
    ///
    /// <para>
    /// Removal stops at any folder that is not an ordinary product folder, and the deployment's
    /// parent under the data folder is removed only when it is empty afterwards.
    /// </para>
    /// </summary>
    public async Task<AdminResult> DeleteEverythingAsync(
        DeploymentRecord record,
        string? confirmation,
        CancellationToken ct)
    {
        // The comparison ignores case and surrounding spaces. A null or blank confirmation never
        // matches a label, because labels are required to be non-blank when adopted.
        if (!string.Equals(confirmation?.Trim(), record.Label, StringComparison.OrdinalIgnoreCase))
        {
            return AdminResult.Fail($"Type \"{record.Label}\" to confirm.");
        }

        var output = new List<string>();

        // With its compose file Docker removes exactly this deployment's containers and volumes;
        // without it they are found by the compose project name.
        var composePath = Path.Combine(record.Directory, "docker-compose.yml");
        // The compose file is checked first because a deployment folder may already be partly
        // gone. The project-name fallback still reaches its containers and volumes.
        var result = File.Exists(composePath)
            ? await compose.DeleteWithVolumesAsync(record.Directory, ct)
            : await compose.DeleteProjectResourcesAsync(ComposeProjectName(record.Directory), ct);
        output.Add(result.Output);

        // Folders are deleted only after Docker reports success. A failure returns before any file
        // is touched and before the record is forgotten, so the operator can retry the whole call.
        if (!result.Success)
        {
            // Do not go on to delete folders while the containers are still running against them.
            return new AdminResult(false,
                $"Docker couldn't remove {record.Label}'s containers and database, so nothing was deleted. Make sure Docker is running, then try again.",
                Lines(output));
        }

        var manifest = manifests.Current;
        var leftBehind = new List<string>();
        // Only bind volumes have folders of their own. Docker-managed and adopted volumes are
        // removed by the compose call above. The deployment directory is added last, and Distinct
        // drops a bind path that repeats it in a different case.
        var folders = record.Volumes
            .Where(v => v.Storage == VolumeStorage.Bind && v.HostPath != null)
            .Select(v => v.HostPath!)
            .Append(record.Directory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var folder in folders)
        {
            // A folder that is already missing counts as removed, so repeating a partly finished
            // delete does not report it.
            if (!Directory.Exists(folder)) continue;

            // This is checked for every folder, including the deployment directory. A placement
            // that points at a drive root or a shared root is listed for the operator instead of
            // being deleted.
            if (!IsSafeToDelete(folder, manifest))
            {
                leftBehind.Add($"{folder} (not removed automatically: it isn't an ordinary product folder)");
                continue;
            }

            try
            {
                Directory.Delete(folder, recursive: true);
                output.Add($"Deleted {folder}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                leftBehind.Add($"{folder} ({ex.Message})");
            }
        }

        // The deployment's own parent under the data folder goes only when nothing is left in it.
        if (manifest != null)
        {
            // The parent folder is rebuilt from the label in the same way HostLayout.Plan was
            // given it. It is removed non-recursively and only when empty, so anything else stored
            // there survives.
            var parent = Path.Combine(manifest.DataRoot, SanitizeForPath(record.Label));
            if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()
                && IsSafeToDelete(parent, manifest))
            {
                Directory.Delete(parent);
            }
        }

        // The record is forgotten even when some folders were left behind, because its containers
        // and volumes are already gone. The summary lists what remains so it can be deleted by
        // hand.
        Forget(record.Label);

        var summary = leftBehind.Count == 0
            ? $"{record.Label} and all its data were removed."
            : $"{record.Label} was removed, but these folders are still there and can be deleted by hand: {string.Join("; ", leftBehind)}";

        return new AdminResult(true, summary, Lines(output));
    }

    /// <summary>
    /// A folder the console is willing to delete without being asked twice: never a drive root,
    /// never a folder directly beneath one, and never the install or data root itself.
    /// </summary>
    internal static bool IsSafeToDelete(string folder, HostManifest? manifest)
    {
        string full;
        try
        {
            // The trailing separator is trimmed so that "C:\data\" and "C:\data" compare as the
            // same folder here and against the manifest roots below.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Anything that resolves to no root at all, or to the drive root itself, is refused before
        // depth is counted. Substring(root.Length) below relies on root being non-empty.
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)
            || string.Equals(Path.TrimEndingDirectorySeparator(root), full, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Counts the folder names below the root, ignoring doubled separators. For example,
        // C:\Verity\data has a depth of 2 and may be deleted, while C:\Verity has a depth of 1 and
        // is refused. This keeps a single mistaken HostPath from removing a top-level folder.
        var depth = full.Substring(root.Length)
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Length;
        if (depth < 2)
        {
            return false;
        }

        if (manifest != null)
        {
            // The shared roots hold every deployment, so deleting either one would take other
            // deployments' files with it. They are compared in the same trimmed, full and
            // case-insensitive form as the folder.
            foreach (var shared in new[] { manifest.InstallRoot, manifest.DataRoot })
            {
                if (!string.IsNullOrWhiteSpace(shared)
                    && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(shared)), full, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// This mirrors how compose derives a project name from the folder: the last segment,
    /// lowercased, with everything except ASCII letters, digits, '-' and '_' dropped. For example,
    /// C:\Deploy\My Clinic.1\ gives "myclinic1".
    /// </summary>
    internal static string ComposeProjectName(string directory)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)).ToLowerInvariant();
        return new string(name.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
    }

    // ----- deployment actions

    public async Task<IReadOnlyList<ComposeServiceState>> StatusAsync(DeploymentRecord record, CancellationToken ct)
    {
        return await compose.StatusAsync(record.Directory, ct);
    }

    public async Task<IReadOnlyList<ImageVersion>> VersionsAsync(DeploymentRecord record, CancellationToken ct)
    {
        return await compose.ImageVersionsAsync(record.Directory, ct);
    }

    /// <summary>
    /// Pulls the images the compose file pins and recreates what is out of date.
    /// The database records and uploaded files that live in named volumes are untouched.
    /// </summary>
    public async Task<AdminResult> UpgradeAsync(DeploymentRecord record, CancellationToken ct)
    {
        var result = await compose.UpgradeAsync(record.Directory, ct);
        if (result.Success)
        {
            // The upgrade time is recorded only when compose reports success.
            Touch(record.Label, r => r with { LastUpgradedUtc = DateTimeOffset.UtcNow });
        }

        return new AdminResult(
            result.Success,
            result.Success ? "Upgraded to the latest published images." : "Upgrade failed.",
            result.Output);
    }

    public async Task<AdminResult> BackupNowAsync(DeploymentRecord record, CancellationToken ct)
    {
        var result = await compose.BackupNowAsync(record.Directory, ct);
        if (result.Success)
        {
            Touch(record.Label, r => r with { LastManualBackupUtc = DateTimeOffset.UtcNow });
        }

        return new AdminResult(result.Success, result.Success ? "Backup written." : "Backup failed.", result.Output);
    }

    public async Task<AdminResult> StopAsync(DeploymentRecord record, CancellationToken ct)
    {
        var result = await compose.StopAsync(record.Directory, ct);
        return new AdminResult(result.Success, result.Success ? "Stopped." : "Could not stop.", result.Output);
    }

    public async Task<AdminResult> RemoveContainersAsync(DeploymentRecord record, CancellationToken ct)
    {
        var result = await compose.DownAsync(record.Directory, ct);
        return new AdminResult(
            result.Success,
            result.Success
                ? "Containers removed. Your database and backups were not touched — starting this deployment again will pick up exactly where it left off."
                : "Could not remove the containers.",
            result.Output);
    }

    /// <summary>
    /// Waits for a deployment to be genuinely healthy — see <see cref="DeploymentHealth"/> for why
    /// this is separate from waiting for the containers to be running.
    ///
    /// <para>
    /// A <paramref name="timeout"/> of <see langword="null"/> leaves the wait to
    /// <see cref="DeploymentHealth"/>'s own default.
    /// </para>
    /// </summary>
    public Task<HealthReport> CheckHealthAsync(
        DeploymentRecord record,
        string? startupOutput,
        CancellationToken ct,
        TimeSpan? timeout = null)
    {
        return DeploymentHealth.WaitAsync(
            token => compose.StatusAsync(record.Directory, token),
            startupOutput,
            ct,
            timeout);
    }

    public async Task<AdminResult> StartAsync(DeploymentRecord record, CancellationToken ct)
    {
        // A folder moved by hand since the last start — a backup drive came back under another
        // letter, or someone copied the deployment to another disk — would otherwise start fine
        // and put an empty database into the volumes Docker remembers.
        var log = new List<string>();
        // Reconciling runs before every start and may rewrite the override. The reconciled record
        // is the one used from here on.
        record = await ReconcileVolumesAsync(record, log.Add, ct);

        var result = await compose.UpAsync(record.Directory, ct);
        // The reconcile messages come before compose's output, and blank lines are dropped.
        var output = string.Join(Environment.NewLine, log.Append(result.Output).Where(s => !string.IsNullOrWhiteSpace(s)));

        return new AdminResult(result.Success, result.Success ? "Started." : "Could not start.", output);
    }

    /// <summary>
    /// Brings Docker's idea of where a deployment's data lives back into agreement with this
    /// console's registry, moving nothing.
    ///
    /// <para>
    /// A Docker bind-mount volume's path is stored when the volume is created and never
    /// re-checked, so a folder that has moved since would leave Docker pointing at the old one.
    /// </para>
    ///
    /// <para>
    /// This recomputes each kept folder's path for Docker and rewrites the compose override when
    /// that changed. Where the device Docker has recorded for a volume
    /// (<see cref="ComposeRunner.VolumeOptionsAsync"/>) differs from the registry's, the containers
    /// are taken down and exactly those volume records are removed, so the next start recreates
    /// them against the right folder.
    /// </para>
    /// </summary>
    public async Task<DeploymentRecord> ReconcileVolumesAsync(DeploymentRecord record, Action<string> log, CancellationToken ct)
    {
        // The list is copied so the record passed in is left unchanged. The record returned
        // carries any new device paths.
        var placements = record.Volumes.ToList();
        var changed = false;

        // A folder can come back under another letter or on another disk between runs, which
        // changes the path Docker has to be given for it.
        for (var i = 0; i < placements.Count; i++)
        {
            var placement = placements[i];
            if (placement.Storage != VolumeStorage.Bind || placement.HostPath is null) continue;

            try
            {
                // The folder is created before its Docker path is worked out, because a missing
                // folder would otherwise be bind-mounted as an empty one. A failure is only logged
                // so that the remaining volumes are still checked.
                Directory.CreateDirectory(placement.HostPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log($"Could not create {placement.HostPath}: {ex.Message}");
            }

            var docker = DockerPath.ForDocker(placement.HostPath);
            // A conversion that is not Ok leaves the stored DevicePath as it was, rather than
            // clearing it.
            if (docker.Ok && docker.DevicePath != placement.DevicePath)
            {
                placements[i] = placement with { DevicePath = docker.DevicePath };
                changed = true;
                log($"{FriendlyVolume(placement.Volume)}: Docker will find {placement.HostPath} at {docker.DevicePath}.");
            }
        }

        if (changed)
        {
            await overrideWriter.WriteAsync(record.Directory, placements, ct);
            Touch(record.Label, r => r with { Volumes = placements });
            record = record with { Volumes = placements };
        }

        var binds = placements.Where(p => p.Storage == VolumeStorage.Bind && p.DevicePath is not null).ToList();
        if (binds.Count == 0) return record;

        var names = await compose.VolumeNamesAsync(record.Directory, ct);
        var stale = new List<string>();

        foreach (var bind in binds)
        {
            // Compose prefixes volume names with the project, so the declared name is mapped to
            // Docker's actual name first. A volume Docker has never created gets the right path
            // when it is first made.
            if (!names.TryGetValue(bind.Volume, out var actual)) continue; // has never been created
            var options = await compose.VolumeOptionsAsync(actual, record.Directory, ct);
            // Only a recorded "device" option that differs from the registry counts as stale. A
            // volume whose options cannot be read is left alone.
            if (options is not null && options.TryGetValue("device", out var device) && device != bind.DevicePath)
            {
                stale.Add(actual);
            }
        }

        if (stale.Count == 0) return record;

        log("Docker still has the old folder location; recreating the containers. Your data stays where it is.");

        // Volumes in use by containers cannot be removed, so the containers go first. If taking
        // them down fails, nothing is removed and the start goes ahead with Docker's existing
        // records.
        var downResult = await compose.DownAsync(record.Directory, ct);
        if (!downResult.Success)
        {
            log(downResult.Output);
            return record;
        }

        foreach (var actual in stale)
        {
            // Only Docker's record of the volume is removed, not the bound folder, so the files
            // stay where they are.
            var removed = await compose.RemoveBindPointerVolumeAsync(actual, record.Directory, ct);
            log(removed.Success ? $"Reset Docker's record of {actual}." : removed.Output);
        }

        return record;
    }

    public async Task<AdminResult> LogsAsync(DeploymentRecord record, CancellationToken ct)
    {
        // Only the last 200 log lines are asked for.
        var result = await compose.LogsAsync(record.Directory, 200, ct);
        return new AdminResult(result.Success, result.Success ? "" : "Could not read logs.", result.Output);
    }

    // ----- storage

    /// <summary>
    /// Moves a named volume's data to a different folder.
    ///
    /// <para>
    /// This is the one deployment action that changes where data lives rather than starting or
    /// stopping anything, so it is the one that has to be able to say "no, and here is why".
    /// It refuses while the deployment is running and whenever
    /// <see cref="Verity.Installer.Hosting.StorageLocation"/> reports a blocking issue.
    /// </para>
    ///
    /// <para>
    /// Nothing is copied. What was in the old folder is told about afterwards, so the deployment
    /// cannot start on an empty directory without the operator knowing why.
    /// </para>
    /// </summary>
    public async Task<AdminResult> SetVolumeLocationAsync(DeploymentRecord record, string volume, string hostPath, CancellationToken ct)
    {
        var placement = record.Volumes.FirstOrDefault(v => v.Volume.Equals(volume, StringComparison.OrdinalIgnoreCase));
        if (placement is null)
        {
            return AdminResult.Fail($"\"{volume}\" is not a storage location for this deployment.");
        }

        var states = await compose.StatusAsync(record.Directory, ct);
        // Any service in the "running" state, in any case, blocks the change. Stopped or exited
        // services do not.
        var running = states.Where(s => s.State.Equals("running", StringComparison.OrdinalIgnoreCase))
                            .Select(s => s.Service)
                            .ToList();
        if (running.Count > 0)
        {
            return AdminResult.Fail(
                $"Stop this deployment first — {string.Join(", ", running)} {(running.Count == 1 ? "is" : "are")} " +
                "still running. Changing where data is kept while the product is using it would hand it an empty folder on the next start, " +
                "which looks exactly like losing everything.");
        }

        // The check supplies both the normalised HostPath and the DevicePath Docker needs. Only
        // the blocking issues make up the refusal text.
        var check = StorageLocation.Check(volume, hostPath);
        if (!check.Ok)
        {
            return AdminResult.Fail(string.Join(" ", check.Issues.Where(i => i.Blocking).Select(i => i.Message)));
        }

        // The volume becomes a bind mount whatever it was before, and any adoption note is
        // cleared.
        var updated = placement with
        {
            Storage = VolumeStorage.Bind,
            HostPath = check.HostPath,
            DevicePath = check.DevicePath,
            Note = null,
        };

        var placements = record.Volumes
            .Select(v => v.Volume.Equals(volume, StringComparison.OrdinalIgnoreCase) ? updated : v)
            .ToList();

        // The override is written before the manifest is updated, matching the order in
        // RegisterAsync.
        await overrideWriter.WriteAsync(record.Directory, placements, ct);
        Touch(record.Label, r => r with { Volumes = placements });

        var oldPath = placement.HostPath;
        // The warning is added only when an earlier folder existed and differs. A volume that was
        // Docker-managed has no old path, so it gets no warning.
        var moved = oldPath is not null && oldPath.Length > 0 && oldPath != check.HostPath
            ? $" Anything already in {oldPath} was left there — copy it across before starting, or the product will start empty."
            : "";

        return new AdminResult(
            true,
            $"{FriendlyVolume(volume)} will now be kept in {check.HostPath}.{moved}",
            null);
    }

    /// <summary>
    /// What a folder would make Docker do with a path, without writing or moving anything.
    ///
    /// <para>
    /// Exposed so the dashboard can explain a refusal while the operator is still in the dialog,
    /// rather than only afterwards.
    /// </para>
    /// </summary>
    public static StorageLocationCheck CheckVolumeLocation(string volume, string hostPath) =>
        StorageLocation.Check(volume, hostPath);

    private static string FriendlyVolume(string volume) => volume switch
    {
        "postgres-data" => "The database",
        "postgres-backups" => "Backups",
        _ => volume,
    };

    // ----- what the operator is allowed to change

    /// <summary>
    /// What this console knows about one deployment's settings, read from where the product itself
    /// keeps them.
    ///
    /// <para>
    /// Read from the deployment's own <c>.env</c>, and from its setup guide for the hostname, rather
    /// than asked from the backend — because the deployment may be stopped.
    /// </para>
    /// </summary>
    public DeploymentSettings ReadSettings(DeploymentRecord record)
    {
        var envPath = Path.Combine(record.Directory, ".env");
        if (!File.Exists(envPath))
        {
            return new DeploymentSettings(RetentionDays: null, Hostname: null);
        }

        var env = File.ReadAllText(envPath);

        var days = Verity.Installer.Compose.EnvFile.Read(env, RetentionKey);
        // A missing or non-integer retention value gives null rather than a default.
        return new DeploymentSettings(
            RetentionDays: int.TryParse(days, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : null,
            Hostname: NullIfBlank(Verity.Installer.Compose.EnvFile.Read(env, HostnameKey)) ?? HostnameFromSetupGuide(record.Directory));
    }

    /// <summary>
    /// The hostname, from the setup guide the wizard wrote, for a deployment whose <c>.env</c>
    /// does not name one; <see langword="null"/> when there is no guide.
    /// </summary>
    private static string? HostnameFromSetupGuide(string directory)
    {
        var guidePath = Path.Combine(directory, "SETUP.md");
        if (!File.Exists(guidePath))
        {
            return null;
        }

        return HostnameIn(File.ReadAllText(guidePath));
    }

    /// <summary>
    /// The hostname written in a deployment's setup guide, or <see langword="null"/> when the guide
    /// does not name one.
    ///
    /// <para>
    /// Named for what it actually recognises — the line
    /// <c>reachable at `https://{hostname}`</c>.
    /// </para>
    /// </summary>
    internal static string? HostnameIn(string setupGuide)
    {
        // The backtick is optional, and the host must end in a dot and a letter-only suffix of two
        // or more letters. A bare name such as localhost or an IP address is therefore not
        // matched.
        var match = Regex.Match(setupGuide, @"reachable at `?https://(?<host>[A-Za-z0-9.-]+\.[A-Za-z]{2,})");
        return match.Success ? match.Groups["host"].Value : null;
    }

    /// <summary>
    /// Sets how long the host's daily backup keeps a backup, by changing the deployment's
    /// <c>.env</c> — the same file the backup service reads.
    ///
    /// <para>
    /// The backup container reads its settings when it starts, so this takes effect on the next
    /// upgrade or restart. The wording says so, because quietly writing a file that nothing
    /// reads again until later would be a setting that does nothing.
    /// </para>
    /// </summary>
    public async Task<AdminResult> SetRetentionAsync(DeploymentRecord record, int days, CancellationToken ct)
    {
        // Anything outside 1 to 3650 days, which is about ten years, is refused before the file is
        // read. Zero and negative values never reach the .env file.
        if (days is < 1 or > 3650)
        {
            return AdminResult.Fail("Retention must be between 1 and 3650 days.");
        }

        var envPath = Path.Combine(record.Directory, ".env");
        if (!File.Exists(envPath))
        {
            return AdminResult.Fail($"No .env file at {envPath}.");
        }

        var current = await File.ReadAllTextAsync(envPath, ct);
        // The value is written with the invariant culture so it reads back through int.TryParse in
        // ReadSettings.
        var updated = Verity.Installer.Compose.EnvFile.Set(current, RetentionKey, days.ToString(CultureInfo.InvariantCulture));
        await File.WriteAllTextAsync(envPath, updated, ct);

        return new AdminResult(
            true,
            $"Backups will be kept for {days} days. The backup service reads this when it next starts — " +
            "use Upgrade, or restart the deployment, to apply it now.",
            null);
    }

    /// <summary>
    /// Records that a deployment was just upgraded, without calling docker at all.
    /// </summary>
    public void NoteUpgraded(string label)
    {
        Touch(label, r => r with { LastUpgradedUtc = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// A label with no matching record leaves the manifest unchanged. Matching ignores case, as it
    /// does everywhere else in this class.
    /// </summary>
    private void Touch(string label, Func<DeploymentRecord, DeploymentRecord> change)
    {
        manifests.Update(m => m with
        {
            Deployments = [.. m.Deployments.Select(d => SameLabel(d, label) ? change(d) : d)],
        });
    }

    // ----- small helpers

    private static HostManifest NewManifest()
    {
        var (installRoot, dataRoot) = HostPaths.SuggestedRoots();
        return new HostManifest(installRoot, dataRoot);
    }

    private static bool SameLabel(DeploymentRecord record, string label) =>
        string.Equals(record.Label, label, StringComparison.OrdinalIgnoreCase);

    internal static string SanitizeForPath(string label)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character is replaced by '_' rather than removed, so "a/b"
        // becomes "a_b", and distinct labels rarely collapse to the same folder. A label made only
        // of dots ("." or "..") would name the root itself or its parent, so its dots become '_' too.
        if (label.All(c => c == '.')) return new string('_', label.Length);
        return new string(label.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Blank and whitespace-only lines are dropped, so empty tool output adds no empty lines.
    /// </summary>
    internal static string Lines(IEnumerable<string> lines) =>
        string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
}
