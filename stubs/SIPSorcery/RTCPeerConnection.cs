// Stand-in for the SIPSorcery WebRTC library (not served here): only the members WebRtcLink calls.
// No ICE, DTLS, SRTP or SCTP: RTP payloads and data-channel messages travel over one loopback TCP
// connection to the address the SDP answer names (its c= line and its first m=audio port). Each
// frame is 1 byte kind (1 = RTP, 2 = data-channel text), a 4-byte big-endian length, the payload.
// An RTP payload starts with the 2-byte sequence number and the 4-byte timestamp, big-endian.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.Net;

/// <summary>
/// A peer connection whose media path is the loopback wire above, so a WebRTC leg runs against a
/// local provider stand-in.
/// </summary>
public sealed class RTCPeerConnection : RTPSession, IDisposable
{
    internal const byte RtpFrame = 1;
    internal const byte MessageFrame = 2;
    private const int RtpHeaderBytes = 6;

    private readonly List<MediaStreamTrack> _tracks = [];
    private readonly List<RTCDataChannel> _channels = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _sendGate = new();
    private NetworkStream? _stream;
    private ushort _sequence;
    private uint _timestamp;
    private int _closed;

    public RTCPeerConnection(RTCConfiguration configuration) => ArgumentNullException.ThrowIfNull(configuration);

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public RTCIceConnectionState iceConnectionState { get; private set; } = RTCIceConnectionState.@new;

    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public void addTrack(MediaStreamTrack track) => _tracks.Add(track);

    /// <summary>A channel created before the offer is carried by the offer's application m-line.</summary>
    public Task<RTCDataChannel> createDataChannel(string label)
    {
        var channel = new RTCDataChannel(this);
        _channels.Add(channel);
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer()
    {
        var sdp = new StringBuilder("v=0\r\no=- 1 1 IN IP4 0.0.0.0\r\ns=-\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\n");
        var mid = 0;
        foreach (var track in _tracks)
        {
            var formats = track.Capabilities;
            sdp.Append($"m={track.Kind} 9 UDP/TLS/RTP/SAVPF {string.Join(' ', formats.Select(f => f.ID))}\r\na=mid:{mid++}\r\n");
            foreach (var format in formats)
            {
                sdp.Append($"a=rtpmap:{format.ID} {format.Name}/{format.ClockRate}{(format.Channels > 1 ? $"/{format.Channels}" : "")}\r\n");
                if (format.Fmtp is { Length: > 0 })
                    sdp.Append($"a=fmtp:{format.ID} {format.Fmtp}\r\n");
            }

            sdp.Append(track.StreamStatus == MediaStreamStatusEnum.SendRecv ? "a=sendrecv\r\n" : "");
        }

        if (_channels.Count > 0)
            sdp.Append($"m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:{mid}\r\na=sctp-port:5000\r\n");
        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit description) => Task.CompletedTask;

    /// <summary>Applies the answer and starts connecting to the endpoint it names.</summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (description.type != RTCSdpType.answer || ReadEndpoint(description.sdp) is not { } endpoint)
            return SetDescriptionResultEnum.Error;

        connectionState = RTCPeerConnectionState.connecting;
        iceConnectionState = RTCIceConnectionState.checking;
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connecting);
        _ = Task.Run(() => RunAsync(endpoint));
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Sends one Opus packet as one RTP payload, then moves the RTP clock on by its duration.</summary>
    public void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var payload = new byte[RtpHeaderBytes + sample.Length];
        lock (_sendGate)
        {
            BinaryPrimitives.WriteUInt16BigEndian(payload, _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(2), _timestamp);
            _timestamp += durationRtpUnits;
        }

        sample.CopyTo(payload, RtpHeaderBytes);
        SendFrame(RtpFrame, payload);
    }

    public void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        _stop.Cancel();
        SetState(RTCPeerConnectionState.closed);
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _closed, 1);
        _stop.Cancel();
        _stream?.Dispose();
    }

    /// <summary>
    /// Like media over UDP, a frame sent while the wire is down is lost rather than raised: the read
    /// side reports the drop through the connection state.
    /// </summary>
    internal void SendFrame(byte kind, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[5 + payload.Length];
        frame[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame.AsSpan(5));
        lock (_sendGate)
        {
            try { _stream?.Write(frame); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    // The c= line's address and the first audio m-line's port.
    private static IPEndPoint? ReadEndpoint(string sdp)
    {
        IPAddress? address = null;
        int? port = null;
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (address is null && line.StartsWith("c=IN IP4 ", StringComparison.Ordinal))
                address = IPAddress.TryParse(line.AsSpan(9).Trim(), out var parsed) ? parsed : null;
            else if (port is null && line.StartsWith("m=audio ", StringComparison.Ordinal))
                port = int.TryParse(line.Split(' ')[1], out var p) && p is > 0 and < 65536 ? p : null;
        }

        return address is not null && port is { } found ? new IPEndPoint(address, found) : null;
    }

    private async Task RunAsync(IPEndPoint endpoint)
    {
        var ct = _stop.Token;
        using var tcp = new TcpClient(endpoint.AddressFamily) { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(endpoint, ct).ConfigureAwait(false);
            _stream = tcp.GetStream();
            iceConnectionState = RTCIceConnectionState.connected;
            foreach (var channel in _channels)
                channel.readyState = RTCDataChannelState.open;
            SetState(RTCPeerConnectionState.connected);

            var header = new byte[5];
            while (true)
            {
                await _stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
                await _stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
                if (header[0] == RtpFrame && payload.Length > RtpHeaderBytes)
                    RaiseRtp(endpoint, SDPMediaTypesEnum.audio, new RTPPacket { Payload = payload[RtpHeaderBytes..] });
                else if (header[0] == MessageFrame)
                    foreach (var channel in _channels)
                        channel.Receive(payload);
            }
        }
        catch (Exception)
        {
            // However the wire ends (refused, reset, closed, a handler that threw), the state says so below.
        }
        finally
        {
            foreach (var channel in _channels)
                channel.readyState = RTCDataChannelState.closed;
            _stream?.Dispose();
        }

        // A wire that ends without a local close is a failed connection.
        if (Volatile.Read(ref _closed) == 0)
        {
            iceConnectionState = RTCIceConnectionState.failed;
            SetState(RTCPeerConnectionState.failed);
        }
    }

    private void SetState(RTCPeerConnectionState state)
    {
        connectionState = state;
        onconnectionstatechange?.Invoke(state);
    }
}
