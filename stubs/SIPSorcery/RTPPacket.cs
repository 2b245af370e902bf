// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>One received RTP packet; its payload is one Opus packet.</summary>
public sealed class RTPPacket
{
    public byte[] Payload { get; init; } = [];
}
