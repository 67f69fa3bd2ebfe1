using System.Net;

namespace Verity.Installer.Bootstrap;

/// <summary>
/// The hub refused a claim or answered with something unusable. The message is the hub's own
/// error, or the status when it gave none, with its detail after it.
/// </summary>
public sealed class BootstrapException(HttpStatusCode status, string? error, string? detail)
    : Exception(string.IsNullOrWhiteSpace(detail)
        ? error ?? $"Claim failed ({(int)status})."
        : $"{error ?? $"Claim failed ({(int)status})."} {detail}");
