// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>The media an m-line or an RTP packet carries.</summary>
public enum SDPMediaTypesEnum
{
    audio,
    application,
}

/// <summary>Which way a track's media flows; written into the offer as its direction attribute.</summary>
public enum MediaStreamStatusEnum
{
    SendRecv,
}

/// <summary>The peer connection's state: connected while the loopback connection stands.</summary>
public enum RTCPeerConnectionState
{
    @new,
    connecting,
    connected,
    disconnected,
    failed,
    closed,
}

/// <summary>Read only for diagnostics; it follows the connection state here.</summary>
public enum RTCIceConnectionState
{
    @new,
    checking,
    connected,
    failed,
    closed,
}

/// <summary>A data channel is open while its peer connection is connected.</summary>
public enum RTCDataChannelState
{
    connecting,
    open,
    closed,
}

public enum RTCSdpType
{
    offer,
    answer,
}

public enum SetDescriptionResultEnum
{
    OK,
    Error,
}

/// <summary>How a data-channel message was sent; every message on this wire is text.</summary>
public enum DataChannelPayloadProtocols
{
    WebRTC_String,
}
