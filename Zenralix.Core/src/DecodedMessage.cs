/*
 * Defines immutable records for one decoded message: a required kind, optional audio, transcript
 * or error payloads, and an optional leg. Transcript segments are split into concluded and
 * tentative lists, which default to empty arrays rather than null.
 */
using System;
using System.Collections.Generic;

namespace Zenralix.Core;

public sealed record DecodedTranscript
{
    public IReadOnlyList<TranscriptSegment> Concluded { get; init; } = Array.Empty<TranscriptSegment>();
    public IReadOnlyList<TranscriptSegment> Tentative { get; init; } = Array.Empty<TranscriptSegment>();
    public string? Language { get; init; }
    public IReadOnlyList<string> SourceLanguages { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Takes the first entry of SourceLanguages, or null when the list is empty, as it is by
    /// default.
    /// </summary>
    public string? SourceLanguage => SourceLanguages.Count > 0 ? SourceLanguages[0] : null;
    public required string Leg { get; init; }
    public bool EndsTurn { get; init; }
}

public sealed record DecodedError
{
    public required string Message { get; init; }
    public string? Code { get; init; }
    public bool Terminal { get; init; }
    public string? Raw { get; init; }
}

public sealed record DecodedMessage
{
    /// <summary>
    /// Nothing here ties Kind to which payload is set, so readers check the payload they need for
    /// null.
    /// </summary>
    public required MessageKind Kind { get; init; }
    public DecodedAudio? Audio { get; init; }
    public DecodedTranscript? Transcript { get; init; }
    public DecodedError? Error { get; init; }
    public string? Leg { get; init; }
}
