namespace Zenralix.Audio;

using Zenralix.Core;

/// <summary>
/// What the routing check concluded about one cable's endpoint pair.
/// </summary>
public enum RoutingOutcome
{
    /// <summary>The endpoint pair was verified as routed.</summary>
    Verified,

    /// <summary>The routing could not be told apart from other endpoints.</summary>
    AmbiguousRouting,

    /// <summary>The pair was refused.</summary>
    Refused,

    /// <summary>One end of the cable is not present.</summary>
    Missing,

    /// <summary>The signal arrived at the other cable's capture end.</summary>
    CrossTalk,

    /// <summary>Nothing arrived, and Windows has muted an end or set it to zero.</summary>
    Muted,

    /// <summary>Nothing arrived at the paired end.</summary>
    NotHeard,

    /// <summary>The check could not run its streams.</summary>
    Error,
}

/// <summary>What one cable, <see cref="CableCheck.RenderEndpoint"/> out and
/// <see cref="CableCheck.CaptureEndpoint"/> back, showed the verifier.</summary>
public sealed record CableCheck
{
    public required string RenderEndpoint { get; init; }
    public required string CaptureEndpoint { get; init; }
    public required RoutingOutcome Outcome { get; init; }
    /// <summary>
    /// Relative levels for the routing decision, measured on the paired capture and on the loudest
    /// other endpoint.
    /// </summary>
    public double PairSignal { get; init; }
    public double StraySignal { get; init; }
    /// <summary>
    /// The endpoint that carried StraySignal, if one was seen.
    /// </summary>
    public string StrayEndpoint { get; init; }
    public EndpointLevel RenderLevel { get; init; }
    public EndpointLevel CaptureLevel { get; init; }
    public string Detail { get; init; }
}

/// <summary>The result of a routing check over all cables.</summary>
public sealed record RoutingReport
{
    public required DateTimeOffset At { get; init; }
    public IReadOnlyList<CableCheck> Cables { get; init; } = [];
    /// <summary>Why no pairing decision could be made at all.</summary>
    public string? Refusal { get; init; }
    public string? RefusalCode { get; init; }

    /// <summary>True IFF there is no refusal, at least one cable, and every
    /// cable came back <see cref="RoutingOutcome.Verified"/>. An empty report never passes.</summary>
    public bool AllVerified =>
        Refusal == null &&
        Cables.Count > 0 &&
        Cables.All(c => c.Outcome == RoutingOutcome.Verified);

    /// <summary>
    /// A refusal report has an empty cable list, so AllVerified on it is always false.
    /// </summary>
    public static RoutingReport Refused(string code, string reason) => new()
    {
        At = DateTimeOffset.UtcNow, Refusal = reason, RefusalCode = code,
    };
}
