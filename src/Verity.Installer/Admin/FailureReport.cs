using Verity.Installer.Compose;

namespace Verity.Installer.Admin;

/// <summary>
/// What to write into the log when a start or an update did not work, so that the live window
/// says what is actually wrong instead of stopping at "did not start".
///
/// Two things out of reach of the operator are worth fetching: why each unhealthy service is in
/// that state (docker inspect carries the exit code, a restart count, whether the kernel killed
/// it, and Docker's own error), and whether the engine is answering at all.
/// </summary>
public static class FailureReport
{
    /// <summary>
    /// Caps each unhealthy service's log excerpt; the same number is echoed in the "last 60 lines"
    /// heading, even if fewer lines came back.
    /// </summary>
    private const int LogLines = 60;

    /// <summary>
    /// Writes the diagnosis into <paramref name="addLine"/> and returns the plain-English
    /// explanation, or null when there is nothing better than what the caller already said.
    /// </summary>
    public static async Task<string?> CollectAsync(
        ComposeRunner compose, string directory, IReadOnlyList<ComposeServiceState> services,
        Action<string> addLine, CancellationToken ct)
    {
        addLine("Looking into why it didn't come back.");

        // The engine version line is only written when the call returns something, so a silent
        // engine leaves no line here rather than an empty one.
        if (await compose.DockerVersionAsync(directory, ct) is { } engine)
            addLine(engine);

        string? explanation = null;

        // Same rule as DeploymentHealth.IsUp, inverted: a service with a health check is inspected
        // unless healthy, one without is inspected unless running.
        foreach (var service in services.Where(s => !s.Health.Equals("healthy", StringComparison.OrdinalIgnoreCase)
            && (s.Health.Length > 0 || !s.State.Equals("running", StringComparison.OrdinalIgnoreCase))))
        {
            var (state, logs) = await compose.ServiceDetailsAsync(directory, service.Service, LogLines, ct);

            addLine($"{service.Service}: {state?.Describe() ?? "Docker has no record of this container"}");
            addLine(string.IsNullOrWhiteSpace(logs)
                ? $"{service.Service} wrote nothing to its log."
                : $"{service.Service}'s last {LogLines} lines:{Environment.NewLine}{logs.TrimEnd()}");

            // Only the first service with a recognised cause supplies the explanation; the rest
            // still have their state and logs written.
            explanation ??= ServiceDiagnosis.Explain(service.Service, state, logs);
        }

        if (explanation is not null)
            addLine(explanation);

        return explanation;
    }
}
