namespace Zenralix.Core;

/// <summary>
/// The caller audio-out lifecycle.
/// </summary>
public enum CallerAudio
{
    /// <summary>No translated audio is expected for the caller.</summary>
    NotExpected,

    /// <summary>Translated audio was delivered to the caller.</summary>
    Delivered,

    /// <summary>
    /// The outcome of delivery could not be determined.
    /// </summary>
    OrderIndeterminate,

    /// <summary>The caller was held at a gate and gave up.</summary>
    Abandoned
}

/// <summary>
/// The caller audio-out lifecycle, made queryable. A gate reports a reason
/// code rather than a displayed sentence.
/// </summary>
public sealed record CallerAudioState
{
    /// <example>Delivered</example>
    public CallerAudio State { get; init; }

    /// <example>driver_not_healthy</example>
    public string? ReasonCode { get; init; }

    /// <example>null</example>
    public DateTimeOffset? RetryUntil { get; init; }

    /// <example>false</example>
    public bool HearsAgentUntranslated { get; init; }

    /// <example>Playback</example>
    public string? Endpoint { get; init; }
}
