// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>An offer or answer and its SDP text.</summary>
public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }

    public string sdp { get; set; } = string.Empty;
}
