using System.Runtime.InteropServices;

namespace Zenralix.Audio;

/// <summary>
/// The four legs a graph is built from, in order.
/// </summary>
public static class AudioLegs
{
    /// <summary>
    /// The order here is the order the graph's legs are built in, and code that walks it depends on
    /// that order.
    /// </summary>
    public static readonly IReadOnlyList<AudioLeg> Each =
    [
        AudioLeg.SpeakerReturn,
        AudioLeg.AgentMic,
        AudioLeg.HeadsetRender,
        AudioLeg.MicFeed,
    ];
}

/// <summary>Which of the four audio paths a failure belongs to.</summary>
public enum AudioLeg
{
    /// <summary>The meeting speaker, in on its return cable.</summary>
    SpeakerReturn,

    /// <summary>The agent's microphone, out on its cable.</summary>
    AgentMic,

    /// <summary>The headset, rendering the destination.</summary>
    HeadsetRender,

    /// <summary>The mic feed cable.</summary>
    MicFeed,
}

/// <summary>The device ids the four legs of one graph are bound to.</summary>
public sealed record GraphEndpoints
{
    public string SpeakerReturnId { get; init; } = null!;
    public string AgentMicId { get; init; } = null!;
    public string HeadsetId { get; init; } = null!;
    public string MicFeedId { get; init; } = null!;

    /// <summary>
    /// An AudioLeg value outside the four defined members returns null.
    /// </summary>
    public string? For(AudioLeg leg) => leg switch
    {
        AudioLeg.SpeakerReturn => SpeakerReturnId,
        AudioLeg.AgentMic => AgentMicId,
        AudioLeg.HeadsetRender => HeadsetId,
        AudioLeg.MicFeed => MicFeedId,
        _ => null,
    };
}

/// <summary>The outcome of binding a graph's legs, with the one that failed named.</summary>
public sealed record LegOpenResult
{
    public AudioLeg Failed { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Failed defaults to the first leg, so Error, not Failed, is what shows whether anything
    /// actually failed.
    /// </summary>
    public static readonly LegOpenResult Nothing = new();
}
