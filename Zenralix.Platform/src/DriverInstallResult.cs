namespace Zenralix.Platform;

/// <summary>
/// How a driver install told the caller what happened.
/// </summary>
public sealed record DriverInstallResult
{
    /// <summary>How the install ended, for the dialog to decide what to say and offer.</summary>
    public required DriverInstallOutcome Outcome { get; init; }

    /// <summary>The exit status of the step that ended the install.</summary>
    public int Code { get; init; }

    /// <summary>
    /// Human-readable context, and never a driver name or a hardware
    /// identity: it can end up in a shared diagnostics bundle.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>Whether the install took.</summary>
    public bool Succeeded => Outcome is DriverInstallOutcome.Installed or DriverInstallOutcome.RestartRequired;

    /// <summary>Whether Windows has to restart before the driver can be used.</summary>
    public bool RestartRequired => Outcome == DriverInstallOutcome.RestartRequired;
}
