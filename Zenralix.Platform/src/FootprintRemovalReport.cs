namespace Zenralix.Platform;

/// <summary>
/// What <see cref="AppFootprint.RemoveAsync"/> removed and what it could not, so the window can
/// name both.
/// </summary>
public sealed record FootprintRemovalReport
{
    /// <summary>File names, and "transcripts (n)" for the transcript folder.</summary>
    public IReadOnlyList<string> Removed { get; init; } = [];

    /// <summary>One line per thing that stayed, with the reason.</summary>
    public IReadOnlyList<string> Failed { get; init; } = [];

    public bool CredentialsForgotten { get; init; }

    /// <summary>What was decided about the start-with-Windows entry.</summary>
    public StartupEntryDecision Startup { get; init; }

    public bool DriverRecordKept { get; init; }

    /// <summary>A kept driver record is asked for, not a failure, so only Failed decides.</summary>
    public bool Succeeded => Failed.Count == 0;
}
