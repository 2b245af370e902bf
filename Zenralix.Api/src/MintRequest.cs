using System.Collections.Generic;

namespace Zenralix.Api;

/// <summary>
/// The minting, transcription and realtime-session inputs the core service client
/// sends to the translator service.
/// </summary>
public sealed record MintRequest
{
    /// <summary>
    /// Optional explicit source language. Callers without one leave it null so
    /// the service's own detection runs.
    /// </summary>
    public string? SourceLanguage { get; init; }

    /// <summary>
    /// Source language mode, "fixed" when a source language is pinned and null
    /// otherwise.
    /// </summary>
    public string? SourceLanguageMode { get; init; }

    /// <summary>The (possibly empty) target language set; never null.</summary>
    public required IReadOnlyList<string> TargetLanguages { get; init; }

    /// <summary>
    /// Optional languages for the target-media stream. Null or empty omits them.
    /// </summary>
    public IReadOnlyList<string>? TargetMediaLanguages { get; init; }

    /// <summary>
    /// Per-request synthesized-voice override for the target-media stream, or
    /// null/empty for no override.
    /// </summary>
    public string? TargetMediaVoice { get; init; }

    /// <summary>
    /// The output audio format for the target-media stream, or null/empty for the
    /// service's default.
    /// </summary>
    public string? TargetMediaContentType { get; init; }

    /// <summary>
    /// The caller-tagged source audio format, or null/empty for the service's
    /// default.
    /// </summary>
    public string? SourceMediaContentType { get; init; }

    /// <summary>
    /// A caller-chosen external session identifier; null lets the service mint one.
    /// </summary>
    public string? CallId { get; init; }

    /// <summary>
    /// An optional per-session list of client-side providers and the transport
    /// each runs on. Null omits it.
    /// </summary>
    public IReadOnlyList<ClientProvider>? ClientProviders { get; init; }

    /// <summary>
    /// The source language mode for a request: "fixed" when a source language is
    /// given, null when it is null or empty.
    /// </summary>
    public static string? SourceModeFor(string? sourceLanguage) =>
        string.IsNullOrEmpty(sourceLanguage) ? null : "fixed";
}

/// <summary>
/// One entry of the realtime session's client provider list: a provider name and
/// the wire transport it runs on.
/// </summary>
public sealed record ClientProvider
{
    /// <summary>The provider name.</summary>
    public required string Provider { get; init; }

    /// <summary>The wire transport.</summary>
    public required string Transport { get; init; }
}
