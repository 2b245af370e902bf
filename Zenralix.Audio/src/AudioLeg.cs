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
/// <remarks>Flags, so one value can name a set of legs to open, close or report as failed.</remarks>
[Flags]
public enum AudioLeg
{
    /// <summary>No leg.</summary>
    None = 0,

    /// <summary>The meeting speaker, in on its return cable.</summary>
    SpeakerReturn = 1,

    /// <summary>The agent's microphone, out on its cable.</summary>
    AgentMic = 2,

    /// <summary>The headset, rendering the destination.</summary>
    HeadsetRender = 4,

    /// <summary>The mic feed cable.</summary>
    MicFeed = 8,

    /// <summary>All four legs.</summary>
    All = SpeakerReturn | AgentMic | HeadsetRender | MicFeed,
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
/// <remarks>
/// Failed is None when every leg asked for opened; Wedged names the legs still held by an engine
/// that has not exited, and Error says why the first failed leg failed.
/// </remarks>
public sealed record LegOpenResult(AudioLeg Failed, AudioLeg Wedged, string? Error)
{
    public static readonly LegOpenResult NoFailure = new(AudioLeg.None, AudioLeg.None, null);
}
