using System.Net;
using System.Text;
using System.Threading.Channels;
using Concentus;
using Concentus.Enums;
using SIPSorcery.Net;
using Zenralix.Api;
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Providers;

namespace Zenralix.Session;

/// <summary>
/// A WebRTC leg. Audio travels as 48 kHz mono Opus over RTP, and provider events travel
/// over the data channel. Inbound audio is decoded and handed to <see cref="OnAudio"/> as
/// PCM, exactly as on the WebSocket path, so everything downstream is unchanged.
///
/// <para>Outbound audio is framed into 20 ms Opus packets through <see cref="OpusFramer"/>;
/// one Opus packet is one RTP packet.</para>
/// </summary>
internal sealed class WebRtcLink : IProviderLink
{
    private const int OpusRate = 48000;
    /// <summary>
    /// 960 samples is 48,000 per second times 0.020 s; the encoder and SendAudio both take this
    /// per-frame count.
    /// </summary>
    private const int FrameSamples = 960;   // per-channel samples per 20 ms frame at 48 kHz

    private readonly RTCPeerConnection _pc;
    private readonly RTCDataChannel _events;

    private readonly IOpusEncoder _encoder;
    /// <summary>
    /// Legs send 16 kHz PCM, so the framer upsamples to 48 kHz; one 20 ms frame is 320 input
    /// samples out and 960 samples in.
    /// </summary>
    private readonly OpusFramer _framer = new OpusFramer(Endpoints.UplinkSampleRate, OpusRate);
    private readonly IOpusDecoder _decoder;

    /// <summary>
    /// Scratch space for one encoded Opus packet, reused on every frame, so sends must not overlap.
    /// </summary>
    private readonly byte[] _encoded = new byte[4000];
    private readonly short[] _decodeScratch = new short[5760];   // 120 ms at 48 kHz, Opus's longest packet

    /// <summary>
    /// Frame records and their payloads go through two channels written in step, so the nth Message
    /// record always pairs with the nth payload.
    /// </summary>
    private readonly Channel<LinkReceive> _inbound =
        Channel.CreateUnbounded<LinkReceive>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Channel<byte[]> _payloads =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    private WebRtcLink(RTCPeerConnection pc, RTCDataChannel events)
    {
        _pc = pc;
        _events = events;
        _encoder = OpusCodecFactory.CreateEncoder(OpusRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _decoder = OpusCodecFactory.CreateDecoder(OpusRate, 1);

        _events.onmessage += (_, _, data) =>
        {
            // SIPSorcery reuses the buffer; copy before it leaves this thread.
            var copy = data.ToArray();
            // The record is queued only when the payload was accepted, so after completion neither
            // side gains an unpaired entry.
            if (_payloads.Writer.TryWrite(copy))
                _inbound.Writer.TryWrite(new LinkReceive
                {
                    Kind = LinkFrameKind.Message,
                    Count = copy.Length, EndOfMessage = true, IsText = true
                });
        };

        _pc.OnRtpPacketReceived += (_, media, packet) =>
        {
            // Only audio RTP is decoded; any other media type is dropped.
            if (media != SDPMediaTypesEnum.audio) return;
            DeliverAudio(packet.Payload);
        };

        _pc.onconnectionstatechange += state =>
        {
            // Disconnected is transient, as in the connect wait: ICE may recover, and failed follows if not.
            if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
            {
                // A close started by CloseAsync reports 1000; a drop the peer or network causes
                // reports 1006.
                var closedLocally = Volatile.Read(ref _closed) == 1;
                Complete(closedLocally ? 1000 : 1006, state.ToString());
            }
        };
    }

    /// <summary>Decoded model audio: mono PCM s16le.</summary>
    public Action<DecodedAudio>? OnAudio { get; set; }

    /// <summary>
    /// Open needs both no local close and a connected peer; sends while not open are dropped
    /// silently.
    /// </summary>
    public bool IsOpen => Volatile.Read(ref _closed) == 0 &&
                          _pc.connectionState == RTCPeerConnectionState.connected;

    // The negotiation request and the wait for a connected peer each get 10 s.
    internal const string NegotiationTimeoutCode = "negotiation_timeout";
    /// <summary>
    /// The handler is shared and outlives any one client, so the HttpClient must not dispose it.
    /// </summary>
    internal static readonly SocketsHttpHandler NegotiationHandler = DesktopHttp.NewHandler(true);
    private static readonly HttpClient SharedHttp = new(NegotiationHandler, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(10_000) };
    private static readonly TimeSpan ConnectDeadline = TimeSpan.FromSeconds(10);

    private int _closed;

    /// <summary>The record of the message being handed over, and its bytes not yet handed over.</summary>
    private LinkReceive _message;
    private ReadOnlyMemory<byte> _rest;

    public static async Task<IProviderLink> ConnectAsync(
        IWebRtcTransport transport, Uri endpoint, string credential, CancellationToken ct, HttpClient? http = null, TimeSpan? connectDeadline = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        http ??= SharedHttp;
        // The transport maps the endpoint and credential to the SDP exchange URL and the bearer
        // secret.
        var (url, secret) = transport.Negotiation(endpoint, credential);

        var pc = new RTCPeerConnection(new RTCConfiguration());

        // On any failure the peer connection is closed; once the link exists, the link
        // disposes it, otherwise it is disposed here.
        WebRtcLink? link = null;
        try
        {
            var format = new SDPAudioVideoMediaFormat(
                SDPMediaTypesEnum.audio, 111, "opus", OpusRate, 2, "minptime=10;useinbandfec=1");
            pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false, [format], MediaStreamStatusEnum.SendRecv));

            // Created before the offer, so the data channel is part of the offer the provider answers.
            var events = await pc.createDataChannel("oai-events").ConfigureAwait(false);

            var offer = pc.createOffer();
            await pc.setLocalDescription(offer).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(offer.sdp, Encoding.UTF8, "application/sdp"),
            };
            // TryAddWithoutValidation leaves the bearer value unparsed, so an unusual secret
            // cannot throw here.
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {secret}");

            string answer; int statusCode; bool ok;
            try
            {
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                answer = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                statusCode = (int)response.StatusCode; ok = response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // The HTTP client's own timeout fired; the caller's token is still honored.
                throw new WebRtcNegotiationException(0, "the negotiation endpoint did not answer in time", NegotiationTimeoutCode, ex);
            }
            // On a non-success status the response body becomes the exception message, or "HTTP n"
            // when it is blank.
            if (!ok) throw new WebRtcNegotiationException(statusCode, answer);

            var result = pc.setRemoteDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.answer,
                sdp = answer,
            });
            if (result != SetDescriptionResultEnum.OK)
                throw new WebRtcNegotiationException(0, $"the answer did not apply: {result}");

            // The link subscribes to state changes before the wait, so a drop during the wait is
            // reported through its own close path too.
            link = new WebRtcLink(pc, events);
            await link.WaitUntilConnectedAsync(connectDeadline ?? ConnectDeadline, ct).ConfigureAwait(false);
            return link;
        }
        catch
        {
            // Close runs before dispose so the peer gets a close rather than a silent drop.
            pc.Close("failed to connect");
            if (link is not null) await link.DisposeAsync().ConfigureAwait(false);
            else pc.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Waits until the peer connection is connected, or fails with a named code.
    /// </summary>
    private async Task WaitUntilConnectedAsync(TimeSpan deadline, CancellationToken ct)
    {
        var connected = new TaskCompletionSource<RTCPeerConnectionState>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void Track(RTCPeerConnectionState state)
        {
            // Disconnected is not a final state here; ICE may recover before the deadline.
            if (state is RTCPeerConnectionState.connected or RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
                connected.TrySetResult(state);
        }

        // Subscribing before reading the current state means a change between the two is still
        // caught.
        _pc.onconnectionstatechange += Track;
        try
        {
            if (_pc.connectionState == RTCPeerConnectionState.connected) return;

            RTCPeerConnectionState state;
            try { state = await connected.Task.WaitAsync(deadline, ct).ConfigureAwait(false); }
            catch (TimeoutException ex)
            {
                // Both states are reported: `ice` tells a network fault apart from a stalled handshake.
                throw new WebRtcNegotiationException(
                    0,
                    $"no media path within {(long)deadline.TotalMilliseconds} ms " +
                    $"(ice {_pc.iceConnectionState}, connection {_pc.connectionState})",
                    code: "ice_timeout",
                    ex);
            }

            if (state is not RTCPeerConnectionState.connected)
                throw new WebRtcNegotiationException(0, $"the connection went {state}");
        }
        finally
        {
            // The handler is always removed so a later state change cannot touch a finished wait.
            _pc.onconnectionstatechange -= Track;
        }
    }

    public async ValueTask<LinkReceive> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
    {
        // The rest of a message longer than the last buffer is handed over before the next record.
        if (_rest.IsEmpty)
        {
            var got = await _inbound.Reader.ReadAsync(ct).ConfigureAwait(false);
            // A Close record has no payload queued, so reading one here would wait forever.
            if (got.Kind == LinkFrameKind.Close)
                return got;   // the adapter reads CloseCode/CloseReason from the record; no payload

            _message = got;
            _rest = await _payloads.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        // Messages longer than the buffer are handed over in parts; only the last part carries
        // EndOfMessage.
        var count = Math.Min(_rest.Length, buffer.Length);
        _rest.Span[..count].CopyTo(buffer.Span);
        _rest = _rest[count..];
        return _message with { Count = count, EndOfMessage = _rest.IsEmpty };
    }

    public ValueTask SendAudioAsync(ReadOnlyMemory<short> pcm, CancellationToken ct)
    {
        // Empty input returns early and leaves no partial frame in the framer.
        if (!IsOpen || pcm.IsEmpty) return ValueTask.CompletedTask;

        _framer.Write(pcm.Span, frame =>
        {
            // A 20 ms frame fits well within the 4000-byte packet buffer, so n is never over its
            // length.
            var n = _encoder.Encode(frame.Span, FrameSamples, _encoded.AsSpan(), _encoded.Length);
            _pc.SendAudio(FrameSamples, _encoded[..n]);
        });
        return ValueTask.CompletedTask;
    }

    public ValueTask SendEventAsync(ReadOnlyMemory<byte> payload, bool isText, CancellationToken ct)
    {
        if (IsOpen && _events.readyState == RTCDataChannelState.open)
            _events.send(payload.ToArray(), 0);
        return ValueTask.CompletedTask;
    }

    private void DeliverAudio(ReadOnlyMemory<byte> opus)
    {
        var handler = OnAudio;
        if (handler is null || opus.IsEmpty) return;

        // A corrupt packet must not tear the channel down.
        int samples;
        try { samples = _decoder.Decode(opus.Span, _decodeScratch.AsSpan(), _decodeScratch.Length, false); }
        catch (OpusException) { return; }
        // Samples are per channel; mono at 48 kHz gives 960 for a 20 ms packet, or 1920 bytes of
        // PCM.
        if (samples <= 0) return;

        // Each delivery gets a new array because the decode scratch is reused for the next packet.
        var pcm = new byte[samples * 2];
        Buffer.BlockCopy(_decodeScratch, 0, pcm, 0, pcm.Length);
        handler(new DecodedAudio
        {
            Bytes = pcm,
            ContentType = $"audio/pcm;encoding=s16le;rate={OpusRate}",
            SampleRate = OpusRate,
        });
    }

    private void Complete(int code, string reason)
    {
        // The Close record goes in before the writers complete, so the reader sees it before the
        // channel ends.
        _inbound.Writer.TryWrite(new LinkReceive { Kind = LinkFrameKind.Close, CloseCode = code, CloseReason = reason });
        _inbound.Writer.TryComplete();
        _payloads.Writer.TryComplete();
    }

    public Task CloseAsync(string reason)
    {
        // Only the first call closes; later calls and the state-change handler that follows add no
        // second Close record.
        if (Interlocked.Exchange(ref _closed, 1) == 0)
        {
            _pc.Close(reason);
            Complete(1000, reason);
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Dispose does not close or complete the channels; CloseAsync does that.
        _pc.Dispose();
        _encoder.Dispose();
        _decoder.Dispose();
        return ValueTask.CompletedTask;
    }
}

// A failed WebRTC handshake. Status is the HTTP status when the endpoint answered, otherwise 0;
// Code names the failure where one applies (a negotiation or ICE timeout).
internal sealed class WebRtcNegotiationException(
    int status,
    string body,
    string? code = null,
    Exception? inner = null) : InvalidOperationException($"WebRTC negotiation failed: {(string.IsNullOrWhiteSpace(body) ? $"HTTP {status}" : body.Trim())}", inner)
{
    /// <summary>
    /// Status is 0 whenever no HTTP status applies, including timeouts and a rejected answer.
    /// </summary>
    public int Status { get; } = status;
    public string? Code { get; } = code;
}
