// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
using System.Net;

namespace SIPSorcery.Net;

/// <summary>The media half of a peer connection: where received RTP is raised.</summary>
public abstract class RTPSession
{
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    private protected void RaiseRtp(IPEndPoint from, SDPMediaTypesEnum media, RTPPacket packet) =>
        OnRtpPacketReceived?.Invoke(from, media, packet);
}
