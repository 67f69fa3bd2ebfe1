namespace Verity.Installer.Hosting;

/// <summary>The two roots a host keeps its deployments under, and what is wrong with them.</summary>
public sealed record LayoutPreview(bool Ok, string InstallRoot, string DataRoot, IReadOnlyList<StorageIssue> Issues);

/// <summary>Chooses and stores where this host keeps its deployments' files and their data.</summary>
public sealed class HostLayoutService(HostManifestStore manifests)
{
    /// <summary>Checks both roots; a blank one is filled with the suggested root.</summary>
    public LayoutPreview Preview(string? installRoot, string? dataRoot)
    {
        var (suggestedInstall, suggestedData) = HostPaths.SuggestedRoots();
        installRoot = string.IsNullOrWhiteSpace(installRoot) ? suggestedInstall : installRoot.Trim();
        dataRoot = string.IsNullOrWhiteSpace(dataRoot) ? suggestedData : dataRoot.Trim();

        var issues = StorageLocation.Check("apps", installRoot).Issues.Select(i => i with { Message = "Install folder: " + i.Message })
            .Concat(StorageLocation.Check("data", dataRoot).Issues.Select(i => i with { Message = "Data folder: " + i.Message }))
            .ToList();
        return new LayoutPreview(!issues.Any(i => i.Blocking), installRoot, dataRoot, issues);
    }

    public void Apply(string installRoot, string dataRoot) =>
        manifests.Update(m => m with { InstallRoot = installRoot, DataRoot = dataRoot });
}
