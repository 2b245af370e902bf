// Stand-in: OpenAI Realtime on loopback, answering the SDP negotiation OpenAiTransport/WebRtcLink
// make and carrying the media over the WebRTC stand-in's TCP framing (stubs/SIPSorcery).
// Not the provider: it echoes what it hears and describes it; it does not translate.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Concentus;
using Concentus.Enums;

namespace Zenralix.Stubs.Providers;

/// <summary>
/// <c>POST /openai</c> with <c>Authorization: Bearer KEY</c> and an <c>application/sdp</c> offer:
/// 201 with an SDP answer whose <c>c=</c> line and first <c>m=audio</c> port name a TCP listener
/// opened for this call (wrong key: 401 with an OpenAI error body; no SDP offer: 400). On that
/// stream each frame is 1 byte kind, 4-byte big-endian length, payload: kind 1 is RTP media
/// (2-byte sequence, 4-byte timestamp, one 20 ms Opus packet at 48 kHz), kind 2 one oai-events
/// data-channel message. Heard Opus is decoded; while speech is heard it is re-encoded and sent
/// back, with an input-transcription delta each second; silence ends the turn with
/// <c>conversation.item.input_audio_transcription.completed</c>,
/// <c>response.output_audio_transcript.done</c> and <c>response.done</c>. A packet that does not
/// decode gets an <c>error</c> event.
/// </summary>
internal static class OpenAiStandIn
{
    private const int Rate = 48_000;
    private const byte Media = 1, Event = 2;

    public static async Task NegotiateAsync(HttpContext ctx, string key, CancellationToken stopping)
    {
        if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + key)
        {
            await RefuseAsync(ctx, StatusCodes.Status401Unauthorized, "Incorrect API key provided.", "invalid_api_key");
            return;
        }

        var offer = await new StreamReader(ctx.Request.Body).ReadToEndAsync(ctx.RequestAborted);
        if (ctx.Request.ContentType?.StartsWith("application/sdp", StringComparison.OrdinalIgnoreCase) != true || !offer.Contains("m=audio", StringComparison.Ordinal))
        {
            await RefuseAsync(ctx, StatusCodes.Status400BadRequest, "The body must be an application/sdp offer with an audio section.", "invalid_offer");
            return;
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(() => ServeAsync(listener, stopping), CancellationToken.None);

        ctx.Response.StatusCode = StatusCodes.Status201Created;
        ctx.Response.ContentType = "application/sdp";
        await ctx.Response.WriteAsync(
            $"v=0\r\no=- {Environment.TickCount64} 2 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\na=group:BUNDLE 0 1\r\n" +
            $"m=audio {port} UDP/TLS/RTP/SAVPF 111\r\na=mid:0\r\na=rtpmap:111 opus/48000/2\r\na=fmtp:111 minptime=10;useinbandfec=1\r\na=sendrecv\r\n" +
            $"m=application {port} UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:1\r\na=sctp-port:5000\r\n");
    }

    private static Task RefuseAsync(HttpContext ctx, int status, string message, string code)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { error = new { message, type = "invalid_request_error", code } });
    }

    /// <summary>Takes the one connection the answer named, then hears and answers it until it ends.</summary>
    private static async Task ServeAsync(TcpListener listener, CancellationToken stopping)
    {
        TcpClient client;
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            wait.CancelAfter(TimeSpan.FromSeconds(30));
            client = await listener.AcceptTcpClientAsync(wait.Token);
        }
        catch (OperationCanceledException) { return; }
        finally { listener.Stop(); }

        using var _ = client;
        using var decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
        using var encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        var stream = client.GetStream();
        var ear = new Ear(Rate);
        var pcm = new short[5760];
        var packet = new byte[4000];
        ushort sequence = 0;
        uint timestamp = 0;
        try
        {
            await SendEventAsync(stream, new { type = "session.created", session = new { } }, stopping);
            while (await ReadFrameAsync(stream, stopping) is ({ } payload, Media))
            {
                if (payload.Length <= 6) continue;
                int samples;
                try { samples = decoder.Decode(payload.AsSpan(6), pcm, pcm.Length, false); }
                catch (OpusException e)
                {
                    await SendEventAsync(stream, new { type = "error", error = new { type = "invalid_request_error", message = "Undecodable Opus packet: " + e.Message } }, stopping);
                    continue;
                }

                var (speaking, tick, ended) = ear.Hear(pcm.AsSpan(0, samples));
                if (ended is not null)
                {
                    await SendEventAsync(stream, new { type = "conversation.item.input_audio_transcription.completed", transcript = ended.Source }, stopping);
                    await SendEventAsync(stream, new { type = "response.output_audio_transcript.done", transcript = ended.Target(null) }, stopping);
                    await SendEventAsync(stream, new { type = "response.done", response = new { status = "completed" } }, stopping);
                }
                if (!speaking) continue;
                if (tick) await SendEventAsync(stream, new { type = "conversation.item.input_audio_transcription.delta", delta = ear.Current!.Source + "…" }, stopping);

                var length = encoder.Encode(pcm.AsSpan(0, samples), samples, packet, packet.Length);
                var media = new byte[6 + length];
                BinaryPrimitives.WriteUInt16BigEndian(media, sequence++);
                BinaryPrimitives.WriteUInt32BigEndian(media.AsSpan(2), timestamp);
                timestamp += (uint)samples;
                packet.AsSpan(0, length).CopyTo(media.AsSpan(6));
                await WriteFrameAsync(stream, Media, media, stopping);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or OpusException) { }
    }

    /// <summary>One frame, or null payload at the end of the stream. Kind 2 from the client is read and passed over.</summary>
    private static async Task<(byte[]? Payload, byte Kind)> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[5];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header, ct); }
            catch (EndOfStreamException) { return (null, 0); }
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
            await stream.ReadExactlyAsync(payload, ct);
            if (header[0] == Media) return (payload, Media);
        }
    }

    private static Task SendEventAsync(Stream stream, object value, CancellationToken ct)
        => WriteFrameAsync(stream, Event, JsonSerializer.SerializeToUtf8Bytes(value), ct);

    private static async Task WriteFrameAsync(Stream stream, byte kind, byte[] payload, CancellationToken ct)
    {
        var header = new byte[5];
        header[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(payload, ct);
    }
}
