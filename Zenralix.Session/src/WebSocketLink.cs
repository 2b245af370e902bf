/*
 * Adapts a ClientWebSocket to the provider-link interface. Each receive reads one WebSocket frame
 * into the caller's buffer and reports its kind, byte count and end-of-message flag. Outbound
 * audio is encoded by the transport and goes out through the same send path as events, one whole
 * message per send.
 */
using System.Net.WebSockets;
using Zenralix.Core;
using Zenralix.Providers;

namespace Zenralix.Session;

internal sealed class WebSocketLink(ClientWebSocket socket, IWebSocketTransport transport) : IProviderLink
{
    private readonly ClientWebSocket _socket = socket;
    private readonly IWebSocketTransport _transport = transport;

    public Action<DecodedAudio>? OnAudio { get; set; }
    public bool IsOpen => _socket.State is WebSocketState.Open;

    public async ValueTask<LinkReceive> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
    {
        var result = await _socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
        // A close frame becomes a Close record with no payload; when the socket has no close
        // status, Empty is reported instead of null.
        if (result.MessageType == WebSocketMessageType.Close)
            return new LinkReceive
            {
                Kind = LinkFrameKind.Close,
                CloseCode = (int?)_socket.CloseStatus ?? (int)WebSocketCloseStatus.Empty,
                CloseReason = _socket.CloseStatusDescription,
            };

        return new LinkReceive
        {
            Kind = LinkFrameKind.Message,
            Count = result.Count,
            EndOfMessage = result.EndOfMessage,
            IsText = result.MessageType == WebSocketMessageType.Text,
        };
    }

    public ValueTask SendAudioAsync(ReadOnlyMemory<short> pcm, CancellationToken ct)
    {
        // The transport picks the wire shape, so audio may go out as text or binary.
        var (payload, isText) = _transport.EncodeAudio(pcm.Span);
        return SendEventAsync(payload, isText, ct);
    }

    public async ValueTask SendEventAsync(ReadOnlyMemory<byte> payload, bool isText, CancellationToken ct)
    {
        var type = isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
        await _socket.SendAsync(payload, type, endOfMessage: true, ct).ConfigureAwait(false);
    }

    public async Task CloseAsync(string reason)
    {
        // The close handshake is capped at five seconds; any failure, including that timeout, is
        // swallowed, so closing never throws.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, cts.Token).ConfigureAwait(false); }
        catch { /* the peer may already be gone */ }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
