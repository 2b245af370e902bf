namespace Zenralix.Core;

/// <summary>
/// What a translation provider can do.
/// </summary>
public sealed record ProviderCapabilities
{
    /// <summary>
    /// Whether the provider emits input and output transcript events.
    /// </summary>
    public bool Transcripts { get; init; }

    /// <summary>
    /// Whether the provider session can be resumed after a connection drops.
    /// </summary>
    public bool SessionResumption { get; init; }

    /// <summary>
    /// Whether a leg's target language can be changed during a session.
    /// </summary>
    public bool MidSessionTargetChange { get; init; }

    /// <summary>
    /// The provider's connection ceiling, in seconds.
    /// </summary>
    public int? MaxConnectionSeconds { get; init; }

    /// <summary>The provider's input-silence timeout, in seconds.</summary>
    public int? SilenceTimeoutSeconds { get; init; }

    /// <summary>
    /// The provider's voice selection; "unknown" when not reported.
    /// </summary>
    public string VoiceSelection { get; init; } = "unknown";

    /// <summary>
    /// Whether the provider produces translated audio.
    /// </summary>
    public bool EmitsAudio { get; init; }
}
