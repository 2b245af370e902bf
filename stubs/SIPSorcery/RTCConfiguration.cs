// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>No ICE servers or certificates: the loopback wire needs none.</summary>
public sealed class RTCConfiguration
{
}
