using Zenralix.Core;

namespace Zenralix.Api;

/// <summary>
/// What the consuming service reads after minting a session. The live-leg
/// ceiling is exposed as <see cref="LegCeilingSeconds"/>.
/// </summary>
public sealed record MintResult
{
    /// <summary>The server-minted session handle.</summary>
    public required string SessionId { get; init; }

    /// <summary>The dial surface — transport and wire formats.</summary>
    public required ProviderDescriptor Provider { get; init; }

    /// <summary>The effective values actually handed down for the session.</summary>
    public required AppliedConfig AppliedConfig { get; init; }

    /// <summary>The protocol constraints stamped on the session.</summary>
    public required Constraints Constraints { get; init; }

    /// <summary>Usage totals; may be null.</summary>
    public UsageSummary? Usage { get; init; }

    /// <summary>
    /// Resolved leg ceiling:
    /// <c>min(Provider.Capabilities.MaxConnectionSeconds,
    /// Constraints.MaxLegSeconds)</c> when both sources are positive; the lone
    /// positive source when only one is; null when neither is.
    /// </summary>
    public int? LegCeilingSeconds
    {
        // Non-positive values (zero or negative) from either source count as "no limit" and are
        // dropped before combining, so a zero never wins the min. Example: 600 and 0 give 600; 600
        // and 300 give 300; 0 and null give null.
        get
        {
            var providerCandidate = Provider.Capabilities.MaxConnectionSeconds is > 0
                ? Provider.Capabilities.MaxConnectionSeconds
                : null;
            var constraintsCandidate = Constraints.MaxLegSeconds is > 0 ? Constraints.MaxLegSeconds : null;
            // When both sides survive the tighter ceiling applies; otherwise whichever one
            // remains, or null if neither does.
            return providerCandidate is { } p && constraintsCandidate is { } c
                ? Math.Min(p, c)
                : (providerCandidate ?? constraintsCandidate);
        }
    }

    /// <summary>Where the transcript lives for this session.</summary>
    public TranscriptPolicy TranscriptPolicy { get; init; } = TranscriptPolicy.Unread;
}
