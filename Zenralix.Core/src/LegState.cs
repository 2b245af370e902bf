namespace Zenralix.Core;

/// <summary>
/// One leg's state.
/// </summary>
public sealed record LegState
{
    /// <example>TargetToSource</example>
    public required Direction Direction { get; init; }

    /// <example>Generating</example>
    public TranslateState State { get; init; }

    /// <example>sess_9f2c4a17b3e84</example>
    public string? SessionId { get; init; }

    /// <example>listening-a157a00d</example>
    public string? ProviderId { get; init; }

    /// <example>Playback</example>
    public string? ProviderLabel { get; init; }

    /// <summary>
    /// The capabilities of this leg's provider. The property is nullable, so code that reads it
    /// must handle null before checking flags such as EmitsAudio or MidSessionTargetChange. Its
    /// limits, MaxConnectionSeconds and SilenceTimeoutSeconds, are themselves nullable, so a
    /// present record still need not report them.
    /// </summary>
    public ProviderCapabilities? Capabilities { get; init; }

    /// <example>null</example>
    public int? LegCeilingSeconds { get; init; }

    /// <example>silent</example>
    public string? OutputMode { get; init; }

    /// <example>false</example>
    public bool PoolCapped { get; init; }

    /// <remarks>
    /// null until a source language has been detected.
    /// </remarks>
    /// <example>null</example>
    public string? DetectedSourceLanguage { get; init; }

    /// <example>null</example>
    public LegError? LastError { get; init; }
}
