using System.Buffers;
using System.Collections.Frozen;
using System.Text;
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Providers;

/// <summary>Gemini Live Translate — streaming speech-to-speech preview.</summary>
/// <remarks>
/// <para>One WebSocket, everything JSON: the first frame is always <c>setup</c> (model,
/// modalities, target language, both transcription toggles); audio goes up as
/// <c>realtimeInput.audio</c> and comes back as base64 inline chunks inside
/// <c>serverContent.modelTurn.parts[]</c>; transcripts are plain strings under
/// <c>inputTranscription</c> / <c>outputTranscription</c>. The target language is fixed by the
/// setup (no mid-session switch).</para>
/// <para>Audio plan: 16 kHz uplink, 24 kHz downlink.</para>
/// </remarks>
public sealed class GeminiTransport : IFinalisableTransport, IWebSocketTransport, IVoiceTransport
{
    // The model is what this transport IS — no route picks it per session.
    private const string Model = "models/gemini-3.5-live-translate-preview";
    /// <summary>
    /// Ten minutes, reported through Capabilities.MaxConnectionSeconds.
    /// </summary>
    private const int MaxConnectionSeconds = 10 * 60;

    // The transport pins its wire formats in constants — 16 kHz uplink, 24 kHz downlink.
    private const int InputRate = 16_000;
    private const int OutputRate = 24_000;

    public string Id => "gemini";
    public TransportKind Kind => TransportKind.WebSocket;
    public int UplinkChunkSamples => 1024;

    /// <summary>
    /// The requested rate is ignored. The uplink is always 16 kHz, matching the mimeType that
    /// EncodeAudio stamps on every chunk.
    /// </summary>
    public AudioFormat InputFormat(int sampleRate)
        => new() { Encoding = "pcm_s16le", SampleRate = InputRate, Channels = 1, ContentType = $"audio/pcm;rate={InputRate}" };

    public AudioFormat OutputFormat() => new() { Encoding = "pcm_s16le", SampleRate = OutputRate, Channels = 1, ContentType = $"audio/pcm;rate={OutputRate}" };

    // The credential travels as an ?access_token= query parameter on the endpoint.
    public Uri StreamUrl(Uri endpoint, string credential)
        => FrameReader.WithQueryParameter(endpoint, "access_token", credential);

    public string? SetupMessage(SessionSetup setup)
    {
        // A null setup throws before anything is written.
        ArgumentNullException.ThrowIfNull(setup);
        // 512 bytes is only a starting size. The writer grows for a long model name or language
        // code.
        var writer = new ArrayBufferWriter<byte>(512);
        using (var json = new Utf8JsonWriter(writer))
        {
            json.WriteStartObject();
            json.WriteStartObject("setup");
            json.WriteString("model", Model);
            json.WriteStartObject("generationConfig");
            json.WriteStartArray("responseModalities");
            json.WriteStringValue("AUDIO");
            json.WriteEndArray();
            json.WriteStartObject("translationConfig");
            json.WriteString("targetLanguageCode", setup.TargetLanguage);
            json.WriteEndObject(); // translationConfig
            json.WriteEndObject(); // generationConfig
            // Both on: transcripts of the source and of the translation.
            json.WriteStartObject("inputAudioTranscription");
            json.WriteEndObject();
            json.WriteStartObject("outputAudioTranscription");
            json.WriteEndObject();
            json.WriteEndObject(); // setup
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(writer.WrittenSpan); // first frame
    }

    public (ReadOnlyMemory<byte> Payload, bool IsText) EncodeAudio(ReadOnlySpan<short> pcm)
    {
        var raw = System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm);

        // Sized like the DeepL uplink with 96 bytes of slack for the longer wrapper: 1024 samples
        // give 2732 base64 characters plus 96.
        var writer = new ArrayBufferWriter<byte>((raw.Length + 2) / 3 * 4 + 96);
        using (var json = new Utf8JsonWriter(writer))
        {
            json.WriteStartObject();
            json.WriteStartObject("realtimeInput");
            json.WriteStartObject("audio");
            // Every chunk is labelled 16 kHz, whatever rate the samples were captured at.
            json.WriteString("mimeType", $"audio/pcm;rate={InputRate}");
            json.WriteBase64String("data", raw); // WriteBase64String emits a JSON STRING
            json.WriteEndObject();
            json.WriteEndObject();
            json.WriteEndObject();
        }
        return (writer.WrittenMemory, true);
    }

    /// <summary>
    /// There is no keep-alive frame here, and Capabilities reports no silence timeout.
    /// </summary>
    public (ReadOnlyMemory<byte> Payload, bool IsText)? SilenceFrame(int sampleRate) => null;

    /// <summary>
    /// Kept false to match Finalise returning null: there is no end-of-stream frame to send.
    /// </summary>
    public bool SignalsStreamEnd => false;

    public (ReadOnlyMemory<byte> Payload, bool IsText)? Finalise() => null;

    private static readonly DecodedMessage UnknownMessage = new() { Kind = MessageKind.Unknown };
    /// <summary>
    /// A shared empty list, used for whichever of Concluded or Tentative is not filled.
    /// </summary>
    private static readonly IReadOnlyList<TranscriptSegment> NoSegments = [];
    // Statuses reported as terminal — bad key / bad request. UNAVAILABLE and DEADLINE_EXCEEDED stay retryable.
    private static readonly FrozenSet<string> TerminalStatuses
        = new[] { "UNAUTHENTICATED", "PERMISSION_DENIED", "INVALID_ARGUMENT", "FAILED_PRECONDITION", "NOT_FOUND" }
            .ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// isText is not consulted, so binary frames are parsed as JSON the same as text.
    /// </summary>
    public DecodedMessage Decode(ReadOnlyMemory<byte> frame, bool isText)
    {
        // Root object: an error, serverContent, or other frames that are ignored.
        JsonDocument document;
        try { document = JsonDocument.Parse(frame); }
        catch (JsonException) { return UnknownMessage; }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return UnknownMessage;

            // The error is checked before serverContent, so a frame carrying both decodes as the
            // error. An explicit null error is passed over.
            if (root.TryGetProperty("error", out var error) && error.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                return DecodeError(error);

            if (root.TryGetProperty("serverContent", out var content) && content.ValueKind == JsonValueKind.Object)
                return DecodeServerContent(content);

            // setupComplete, toolCall, goAway, sessionResumptionUpdate, usageMetadata are ignored.
            return UnknownMessage;
        }
    }

    // Transcripts are plain strings beside audio, with no per-segment language.
    private static DecodedMessage DecodeServerContent(JsonElement content)
    {
        // Only a literal true counts. A string "true" or a missing field means the turn is still
        // open.
        bool turnComplete = content.TryGetProperty("turnComplete", out var complete) && complete.ValueKind == JsonValueKind.True;
        bool inputTranscription = content.TryGetProperty("inputTranscription", out var inputElement) && inputElement.ValueKind == JsonValueKind.Object;
        bool outputTranscription = content.TryGetProperty("outputTranscription", out var outputElement) && outputElement.ValueKind == JsonValueKind.Object;

        // Transcription is checked before modelTurn, so audio in the same serverContent is not
        // returned from this frame. When both transcriptions are present, only the output text is
        // reported, as the target leg.
        if (inputTranscription || outputTranscription)
        {
            // inputTranscription is the SOURCE leg, outputTranscription the TARGET leg.
            // At the turn end the text is one CONCLUDED segment; within a turn it rides the
            // tentative slot. Missing text yields no segments.
            var text = FrameReader.ReadString(outputTranscription ? outputElement : inputElement, "text") ?? string.Empty;
            // Empty or missing text still yields a Transcript message with both lists empty, and
            // it still ends the turn when turnComplete is set.
            IReadOnlyList<TranscriptSegment> segments = text.Length == 0
                ? NoSegments
                : [new TranscriptSegment { Text = text, Language = null }];
            return new DecodedMessage
            {
                Kind = MessageKind.Transcript,
                Transcript = new DecodedTranscript
                {
                    Concluded = turnComplete ? segments : NoSegments,
                    Tentative = turnComplete ? NoSegments : segments,
                    Language = null,
                    Leg = outputTranscription ? "target" : "source",
                    EndsTurn = turnComplete,
                },
            };
        }

        // A bare turnComplete closes the turn. Leg is null because the frame names neither
        // transcription.
        if (turnComplete)
            return new DecodedMessage { Kind = MessageKind.UtteranceEnd, Leg = null };

        if (content.TryGetProperty("modelTurn", out var turn) && turn.ValueKind == JsonValueKind.Object
            && turn.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
            return DecodeInlineParts(parts);

        return UnknownMessage; // generationComplete, interruption and other metadata are ignored.
    }

    // Concatenates the inlineData parts of a turn, in order, into one audio event.
    private static DecodedMessage DecodeInlineParts(JsonElement parts)
    {
        // Decoded parts are kept whole and copied once at the end, with total sizing the result.
        var segments = new List<byte[]>();
        int total = 0;
        string? contentType = null;
        foreach (var part in parts.EnumerateArray())
        {
            // Parts that are not objects or carry no inlineData object, such as text parts, are
            // skipped.
            if (part.ValueKind != JsonValueKind.Object
                || !part.TryGetProperty("inlineData", out var inline)
                || inline.ValueKind != JsonValueKind.Object) continue;
            var bytes = FrameReader.DecodeBase64(inline, "data");
            // Empty data is skipped before its mimeType is read, so it cannot set the turn's
            // content type.
            if (bytes is null || bytes.Length == 0) continue;
            contentType ??= FrameReader.ReadString(inline, "mimeType"); // first nonempty part's mimeType sets the turn's content type
            segments.Add(bytes);
            total += bytes.Length;
        }
        // A turn with no usable audio yields Unknown rather than an empty Audio message.
        if (total == 0) return UnknownMessage;
        // With no mimeType on any part, the audio is taken as 24 kHz. A mimeType without a
        // readable rate also falls back to 24 kHz.
        contentType ??= $"audio/pcm;rate={OutputRate}";
        return new DecodedMessage
        {
            Kind = MessageKind.Audio,
            Audio = new DecodedAudio
            {
                Bytes = FrameReader.Concatenate(segments, total),
                ContentType = contentType,
                SampleRate = FrameReader.RateFromContentType(contentType) ?? OutputRate,
                Language = null, // no per-chunk language exists
            },
        };
    }

    private static DecodedMessage DecodeError(JsonElement error)
    {
        // status is a string, code a number; either or neither may be on the frame.
        string? code = error.ValueKind == JsonValueKind.Object ? FrameReader.ReadString(error, "status") : null;
        // status wins over the numeric code. A numeric code alone, say 429, becomes "429" and is
        // never terminal, since TerminalStatuses holds only status names compared ordinally.
        if (code is null && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out var numeric) && numeric.ValueKind == JsonValueKind.Number)
            code = numeric.ToString();
        return new DecodedMessage
        {
            Kind = MessageKind.Error,
            Error = new DecodedError
            {
                Message = (error.ValueKind == JsonValueKind.Object ? FrameReader.ReadString(error, "message") : null)
                          ?? "Gemini reported an error with no message",
                Code = code,
                Terminal = code is not null && TerminalStatuses.Contains(code),
            },
        };
    }

    /// <summary>
    /// Neither reason nor lastErrorCode affects the verdict here.
    /// </summary>
    public CloseVerdict ClassifyClose(int code, string reason, string? lastErrorCode = null)
    {
        // PolicyViolation is deliberate; any other abnormal close means reconnect.
        bool policyClose = code == 1008;
        // 1000 is expected, with no redial. 1008 is "ws_1008_policy" with no redial. Any other
        // code redials; for example, 1011 becomes "ws_1011".
        return new CloseVerdict
        {
            Unexpected = code != 1000,
            Reconnect = code != 1000 && !policyClose,
            Code = policyClose ? $"ws_{code}_policy" : $"ws_{code}",
        };
    }

    public TransportCapabilities Capabilities { get; } = new()
    {
        Transcripts = true,
        // The setup asks for no resumption handle and none is kept, so a session cannot resume.
        SessionResumption = false,
        MidSessionTargetChange = false, // target language is fixed by the setup frame
        MaxConnectionSeconds = MaxConnectionSeconds,
        SilenceTimeoutSeconds = null,
        VoiceSelection = "none",
        EmitsAudio = true,
    };
}
