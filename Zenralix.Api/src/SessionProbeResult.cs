namespace Zenralix.Api;

/// <summary>
/// Result of a session readiness probe: the provider that resolved and the
/// selected transport.
/// </summary>
public sealed record SessionProbeResult
{
    /// <summary>The adapter label that resolved.</summary>
    public string? Provider { get; init; }

    /// <summary>Diagnostic echo of the selected transport.</summary>
    public string? Transport { get; init; }
}
