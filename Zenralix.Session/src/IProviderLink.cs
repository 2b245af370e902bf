using Zenralix.Core;

namespace Zenralix.Session;

/// <summary>
/// Close ends the link; no more frames follow it.
/// </summary>
internal enum LinkFrameKind { Message, Close }

/// <summary>
/// A connected, bidirectional connection to a provider: the one seam a leg talks through.
///
/// <para>Construction and teardown are the link's business; everything after is
/// provider-blind. WebSocket and WebRTC links are peers behind this.</para>
/// </summary>
internal interface IProviderLink : IAsyncDisposable
{
    /// <summary>
    /// A false value means sends may be dropped or fail, depending on the link.
    /// </summary>
    bool IsOpen { get; }
    Action<DecodedAudio>? OnAudio { get; set; }

    /// <summary>Read exactly one frame; several reads may be one message.</summary>
    ValueTask<LinkReceive> ReceiveAsync(Memory<byte> buffer, CancellationToken ct);

    /// <summary>Send mono 16-bit PCM at the leg's declared wire rate.</summary>
    ValueTask SendAudioAsync(ReadOnlyMemory<short> pcm, CancellationToken ct);

    /// <summary>Send one provider-vocabulary event, in the transport's own shape.</summary>
    ValueTask SendEventAsync(ReadOnlyMemory<byte> payload, bool isText, CancellationToken ct);

    /// <summary>
    /// Close must be safe to call more than once and must not throw if the peer is already gone.
    /// </summary>
    Task CloseAsync(string reason);
}
