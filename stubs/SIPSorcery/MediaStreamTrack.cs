// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>A local track: the m-line the offer carries for it.</summary>
public sealed class MediaStreamTrack(
    SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities, MediaStreamStatusEnum streamStatus)
{
    internal SDPMediaTypesEnum Kind { get; } = kind;

    internal bool IsRemote { get; } = isRemote;

    internal List<SDPAudioVideoMediaFormat> Capabilities { get; } = capabilities;

    internal MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
}
