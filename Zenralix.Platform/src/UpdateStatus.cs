namespace Zenralix.Platform;

/// <summary>
/// What an update check found.
/// </summary>
public sealed record UpdateStatus
{
    public required UpdateAvailability Availability { get; init; }
    /// <summary>
    /// Null when the check found no particular version to report.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// What to show under the title: the release notes, the error message, or
    /// what was rejected and why.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>True when the offer is the previous version again.</summary>
    public bool IsRollback { get; init; }

    /// <summary>
    /// The driver version the offered release requires; null when no floor
    /// applies.
    /// </summary>
    public string? RequiredDriverVersion { get; init; }

    /// <summary>True when the required driver version can be reached on this
    /// machine.</summary>
    public bool DriverFloorReachableHere { get; init; }

    /// <summary>
    /// Every other availability value, including errors, counts as not available.
    /// </summary>
    public bool IsAvailable => Availability == UpdateAvailability.Available;
    /// <summary>
    /// Any named driver floor blocks installing, even when DriverFloorReachableHere is true; the
    /// caller must handle the driver first.
    /// </summary>
    public bool CanInstall => IsAvailable && RequiredDriverVersion is null;
}

/// <summary>
/// What an install attempt amounted to.
/// </summary>
public sealed record UpdateInstallResult
{
    /// <summary>
    /// Detail and the driver fields add to this outcome and never replace it.
    /// </summary>
    public required UpdateInstallOutcome Outcome { get; init; }
    public string? Detail { get; init; }

    /// <summary>
    /// The driver version that is missing, when that is why the install was
    /// refused.
    /// </summary>
    public string? RequiredDriverVersion { get; init; }

    /// <summary>
    /// Whether the required driver version can be reached on this machine —
    /// only meaningful alongside <see cref="RequiredDriverVersion"/>.
    /// </summary>
    public bool DriverFloorReachableHere { get; init; }

    /// <summary>
    /// Only meaningful with <c>Outcome == Installed</c>. See
    /// <see cref="IUpdateAcceptance"/>.
    /// </summary>
    public IUpdateAcceptance? Acceptance { get; init; }
}
