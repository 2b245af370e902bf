// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>One payload format of a track, written into the offer as rtpmap and fmtp lines.</summary>
public sealed record SDPAudioVideoMediaFormat(
    SDPMediaTypesEnum Kind, int ID, string Name, int ClockRate, int Channels, string Fmtp);
