using Verity.Installer.Bootstrap;
using Verity.Installer.Docker;

namespace Verity.Installer.Wizard;

/// <summary>One deployment claimed in this session, written to disk and waiting to be installed.</summary>
public sealed record ClaimedDeployment(string Label, string OutputDirectory, BootstrapBundle Bundle);

/// <summary>What the setup wizard has learned so far in this run of the installer.</summary>
public sealed class WizardSession
{
    public DockerStatus? Docker { get; set; }

    public List<ClaimedDeployment> Deployments { get; } = [];
}
