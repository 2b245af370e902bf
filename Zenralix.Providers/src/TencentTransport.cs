/*
 * Speaks one provider's WebSocket protocol for the middleware: uplink PCM goes out as binary
 * frames, a text end frame closes the uplink, and each received frame is decoded into audio, a
 * transcript, an error or the end of the stream. Audio in both directions is fixed at 16 kHz mono
 * 16-bit PCM, so the dial URL is the endpoint unchanged and no setup message is sent. Decoding
 * keeps no state between frames, and every empty, malformed or unrecognised frame becomes the
 * shared Unknown message instead of throwing.
 */
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Providers;

// https://cloud.tencent.com/document/product/1759/122803
public sealed class TencentTransport : IFinalisableTransport
{
    private const int Rate = 16000;

    /// <summary>
    /// At 16000 Hz, 3200 samples are 0.2 s of silence, sent as 6400 zero bytes because each sample
    /// takes two bytes.
    /// </summary>
    private const int SilenceSamples = 3200;
    /// <summary>
    /// Reused by every frame that carries nothing usable, and by every result with no text.
    /// </summary>
    private static readonly DecodedMessage UnknownMessage = new() { Kind = MessageKind.Unknown };
    private static readonly IReadOnlyList<TranscriptSegment> NoSegments = [];
    /// <summary>
    /// Sent as a text frame once the uplink is done; the service answers with a frame whose final
    /// is 2, which decodes as StreamEnd.
    /// </summary>
    private static readonly byte[] FinaliseFrame = "{\"type\":\"end\"}"u8.ToArray();
    private static readonly string OutputContentType = $"audio/pcm;rate={Rate}";

    public string Id => "tencent";

    public TransportKind Kind => TransportKind.WebSocket;

    public int UplinkChunkSamples => 1024;

    /// <summary>
    /// The sampleRate argument is not read, so the input is always described as 16 kHz mono.
    /// </summary>
    public AudioFormat InputFormat(int sampleRate) =>
        new()
        {
            Encoding = "pcm_s16le",
            SampleRate = Rate,
            Channels = 1,
            ContentType = $"audio/pcm;rate={Rate}",
        };

    public AudioFormat OutputFormat() =>
        new()
        {
            Encoding = "pcm_s16le",
            SampleRate = Rate,
            Channels = 1,
            ContentType = OutputContentType,
        };

    public Uri StreamUrl(Uri endpoint, string credential) => endpoint;

    public string? SetupMessage(SessionSetup setup) => null;

    /// <summary>
    /// Reinterprets the samples as bytes in the host's byte order and copies them into a new array,
    /// which is sent as one binary frame.
    /// </summary>
    public (ReadOnlyMemory<byte> Payload, bool IsText) EncodeAudio(ReadOnlySpan<short> pcm) =>
        (System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm).ToArray(), false);

    public (ReadOnlyMemory<byte> Payload, bool IsText)? SilenceFrame(int sampleRate) =>
        (new byte[SilenceSamples * 2], false);

    public bool SignalsStreamEnd => true;

    public (ReadOnlyMemory<byte> Payload, bool IsText)? Finalise() => (FinaliseFrame, true);

    public DecodedMessage Decode(ReadOnlyMemory<byte> frame, bool isText)
    {
        // A binary frame is raw PCM from the service. It is copied out so the decoded audio does
        // not share the caller's buffer, and an empty frame decodes as Unknown.
        if (!isText)
        {
            if (frame.Length == 0)
                return UnknownMessage;

            return new DecodedMessage
            {
                Kind = MessageKind.Audio,
                Audio = new DecodedAudio { Bytes = frame.ToArray(), ContentType = OutputContentType, SampleRate = Rate },
            };
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(frame);
        }
        catch (JsonException)
        {
            return UnknownMessage;
        }

        // All reads happen inside this block because the document is disposed at its end.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return UnknownMessage;

            // An error travels inline with a `code` key.
            if (root.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number
                && code.TryGetInt32(out var codeValue) && codeValue != 0)
                return DecodeError(root, codeValue);

            // Reached only when code is absent, not an integer or 0, so a frame with both a
            // non-zero code and a result decodes as an error.
            if (root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object)
                return DecodeResult(result);

            // A final of 2 is the service's answer to FinaliseFrame, and any other value decodes
            // as Unknown.
            if (root.TryGetProperty("final", out var final) && final.ValueKind == JsonValueKind.Number && final.TryGetInt32(out var value))
                return value == 2 ? new DecodedMessage { Kind = MessageKind.StreamEnd } : UnknownMessage;

            return UnknownMessage;
        }
    }

    private static DecodedMessage DecodeResult(JsonElement result)
    {
        // A missing target_text becomes empty, which still yields a Transcript message, but with
        // no segments.
        var target = FrameReader.ReadString(result, "target_text") ?? string.Empty;
        var ending = result.TryGetProperty("sentence_end", out var end) && end.ValueKind == JsonValueKind.True;
        var language = FrameReader.ReadString(result, "target");

        var segments = target.Length > 0
            ? [new TranscriptSegment { Text = target, Language = language }]
            : NoSegments;

        // When sentence_end is true the segment goes in Concluded and ends the turn; otherwise the
        // same segment goes in Tentative.
        return new DecodedMessage
        {
            Kind = MessageKind.Transcript,
            Transcript = new DecodedTranscript
            {
                Concluded = ending ? segments : NoSegments,
                Tentative = ending ? NoSegments : segments,
                Language = language,
                Leg = "target",
                EndsTurn = ending,
            },
        };
    }

    /// <summary>
    /// Every error is marked not terminal, and its code is prefixed, so 4001 becomes tencent_4001.
    /// </summary>
    private static DecodedMessage DecodeError(JsonElement root, int code) =>
        new()
        {
            Kind = MessageKind.Error,
            Error = new DecodedError
            {
                Message = FrameReader.ReadString(root, "message") ?? "Tencent reported an error with no message",
                Code = $"tencent_{code}",
                Terminal = false,
            },
        };

    /// <summary>
    /// Only code 1000 counts as a normal close. Any other code, such as 1006, is flagged unexpected
    /// with Reconnect set and Code ws_1006, and reason and lastErrorCode are not read.
    /// </summary>
    public CloseVerdict ClassifyClose(int code, string reason, string? lastErrorCode = null) =>
        new()
        {
            Unexpected = code != 1000,
            Reconnect = code != 1000,
            Code = $"ws_{code}",
        };

    public TransportCapabilities Capabilities { get; } = new()
    {
        Transcripts = true,
        SessionResumption = false,
        MidSessionTargetChange = false,
        MaxConnectionSeconds = null,
        SilenceTimeoutSeconds = 6,
        VoiceSelection = "unknown",
        EmitsAudio = true,
    };
}
