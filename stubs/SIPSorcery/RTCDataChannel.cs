// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
namespace SIPSorcery.Net;

/// <summary>A data channel: its messages travel as text frames on the peer connection's wire.</summary>
public sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _owner;

    internal RTCDataChannel(RTCPeerConnection owner) => _owner = owner;

    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;

    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    /// <summary>Sends the message from <paramref name="offset"/> on; dropped unless the channel is open.</summary>
    public void send(byte[] data, int offset)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (readyState == RTCDataChannelState.open)
            _owner.SendFrame(RTCPeerConnection.MessageFrame, data.AsSpan(offset));
    }

    internal void Receive(byte[] message) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_String, message);
}
