namespace Zenralix.Providers;

/// <summary>
/// What a transport can do, read by the session state machines and the UI for
/// gating individual controls rather than hard-coding provider names.
/// </summary>
public sealed record TransportCapabilities
{
    /// <summary>Request transcripts during the connection attempt.</summary>
    public bool Transcripts { get; init; }

    /// <summary>The integration can resume after an involuntary disconnect.</summary>
    public bool SessionResumption { get; init; }

    /// <summary>The target language can be changed without a reconnect.</summary>
    public bool MidSessionTargetChange { get; init; }

    /// <summary>Hard connection limit in seconds; <c>null</c> when none known.</summary>
    public int? MaxConnectionSeconds { get; init; }

    /// <summary>Silence-timeout window in seconds; <c>null</c> when none known.</summary>
    public int? SilenceTimeoutSeconds { get; init; }

    /// <summary>Voice-selection level: none/from-set/per-language/preset/custom/unknown.</summary>
    public string VoiceSelection { get; init; } = "unknown";

    /// <summary>Whether the downlink carries synthesized target audio.</summary>
    public bool EmitsAudio { get; init; }
}

/// <summary>
/// The connection setup parameters consumed by negotiation and message
/// encoding.
/// </summary>
public sealed record SessionSetup
{
    /// <summary>Configured source language, or <c>null</c> when detected.</summary>
    public string? SourceLanguage { get; init; }

    /// <summary>Configured target language code.</summary>
    public required string TargetLanguage { get; init; }

    /// <summary>Configured target voice gender selector.</summary>
    public string? VoiceGender { get; init; }

    /// <summary>Wire format of the uplink the caller will send.</summary>
    public required Zenralix.Core.AudioFormat InputFormat { get; init; }

    /// <summary>Per-profile credential, threaded from the caller's secret store.</summary>
    public string? Credential { get; init; }
}
