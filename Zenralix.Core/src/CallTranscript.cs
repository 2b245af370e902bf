namespace Zenralix.Core;

/// <summary>
/// The whole transcript of one call: who hosted it, when it ran, the lines
/// <see cref="TranscriptStore"/> had, and the provider errors noted along the way.
/// </summary>
public sealed record CallTranscript
{
    /// <summary>
    /// Per-call details are copied in when the record is built; the record does not read the store.
    /// </summary>
    public required string CallId { get; init; }
    public string? AgentUserId { get; init; }
    public string? AgentEmail { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset EndedAt { get; init; }
    /// <summary>
    /// Holds only lines still in the store at the end of the call; TrimmedLines counts the ones
    /// that were cut.
    /// </summary>
    public required IReadOnlyList<TranscriptItem> Items { get; init; }

    /// <summary>Lines that fell off the store's cap during the call.</summary>
    public long TrimmedLines { get; init; }

    /// <summary>Provider-reported errors noted during the call.</summary>
    public IReadOnlyList<ProviderErrorNote> ProviderErrors { get; init; } = [];

    /// <summary>Provider errors left out of <see cref="ProviderErrors"/>.</summary>
    public long DroppedProviderErrors { get; init; }

    /// <summary>
    /// A whole number of days, with the same value for every line in the record.
    /// </summary>
    public required int RetentionDays { get; init; }
}
