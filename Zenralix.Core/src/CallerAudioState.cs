namespace Zenralix.Core;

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
