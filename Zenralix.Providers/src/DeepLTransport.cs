using System.Buffers;
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Providers;

/// <summary>DeepL Voice API — streaming speech-to-speech translation.</summary>
/// <remarks>
/// <para>One WebSocket carries everything: audio up, translated audio and transcripts down.
/// The credential travels as a <c>token</c> query parameter, and <c>SetupMessage</c> returns
/// null — there is nothing beyond auth for us to say.</para>
/// <para>The uplink accepts PCM at 8000/16000/24000/44100/48000 Hz. Silence does NOT end
/// anything on this socket — close with an explicit empty <c>end_of_source_media</c> frame.</para>
/// </remarks>
public sealed class DeepLTransport : IFinalisableTransport, IWebSocketTransport, IVoiceTransport
    {
        /// <summary>Server-side silence budget, in seconds.</summary>
        private const int SilenceTimeoutSeconds = 20;

        /// <summary>Longest connection the transport claims, in seconds.</summary>
        private const int MaxConnectionSeconds = 60 * 60;

        /// <summary>Sample rate of the translated audio coming back.</summary>
        private const int OutputRate = 24_000;

        public string Id => "deepl";
        public TransportKind Kind => TransportKind.WebSocket;
        public int UplinkChunkSamples => 1024;

        /// <summary>
        /// A zero or negative rate means 16 kHz. Any rate outside UplinkRates throws, so 22050 Hz
        /// audio must be resampled before this is asked.
        /// </summary>
        public AudioFormat InputFormat(int sampleRate)
        {
            var rate = sampleRate > 0 ? sampleRate : Endpoints.UplinkSampleRate;
            if (Array.IndexOf(UplinkRates, rate) < 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate), rate,
                    "DeepL accepts " + string.Join(", ", UplinkRates) + " on the uplink. Resample first.");
            return new AudioFormat { Encoding = "pcm_s16le", SampleRate = rate, Channels = 1, ContentType = $"audio/pcm;encoding=s16le;rate={rate}" };
        }

        public AudioFormat OutputFormat() => new() { Encoding = "pcm_s16le", SampleRate = OutputRate, Channels = 1, ContentType = $"audio/pcm;encoding=s16le;rate={OutputRate}" };

        // The credential is carried as a ?token= query parameter on the endpoint.
        public Uri StreamUrl(Uri endpoint, string credential)
            => FrameReader.WithQueryParameter(endpoint, "token", credential);

        public string? SetupMessage(SessionSetup setup)
            => null; // token-in-URL; nothing to send before the audio.

        /// <summary>One chunk of little-endian 16-bit PCM → <c>{"source_media_chunk":{"data":"&lt;b64&gt;"}}</c>.</summary>
        public (ReadOnlyMemory<byte> Payload, bool IsText) EncodeAudio(ReadOnlySpan<short> pcm)
        {
            // Reinterprets the samples in host byte order without copying. The bytes match the
            // s16le label on a little-endian host.
            var raw = System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm);

            // The initial size is the base64 length plus room for the JSON wrapper. A 1024-sample
            // chunk is 2048 bytes, and (2048 + 2) / 3 * 4 = 2732 characters, plus 64. The writer
            // grows if this is short.
            var writer = new ArrayBufferWriter<byte>((raw.Length + 2) / 3 * 4 + 64);
            using (var json = new Utf8JsonWriter(writer))
            {
                json.WriteStartObject();
                json.WriteStartObject("source_media_chunk");
                json.WriteBase64String("data", raw);
                json.WriteEndObject();
                json.WriteEndObject();
            }
            // The memory belongs to a writer made for this call only, so a later call never
            // overwrites an earlier result.
            return (writer.WrittenMemory, true);
        }

        /// <summary>
        /// Keep-alive frame: an audio chunk of zero samples, 10 ms long at the given rate but
        /// never shorter than 160 samples. An unset rate means 16 kHz.</summary>
        public (ReadOnlyMemory<byte> Payload, bool IsText)? SilenceFrame(int sampleRate)
        {
            int rate = sampleRate > 0 ? sampleRate : Endpoints.UplinkSampleRate;
            // 16 kHz gives 160 samples (10 ms) and 48 kHz gives 480. 8 kHz also gives 160, which
            // is 20 ms. The rate is not checked against UplinkRates here.
            int samples = Math.Max(160, rate / 100); // ≥10 ms
            return EncodeAudio(new short[samples]);
        }

        public bool SignalsStreamEnd => true;

        /// <summary>Empty <c>end_of_source_media</c> is DeepL's close-and-flush signal.</summary>
        public (ReadOnlyMemory<byte> Payload, bool IsText)? Finalise() => (FinaliseFrame, true);
        /// <summary>
        /// Every Finalise call hands out this same array.
        /// </summary>
        private static readonly byte[] FinaliseFrame = "{\"end_of_source_media\":{}}"u8.ToArray();

        /// <summary>
        /// Every unrecognised frame returns this one instance.
        /// </summary>
        private static readonly DecodedMessage UnknownMessage = new() { Kind = MessageKind.Unknown };
        /// <summary>
        /// This order is the order printed in the InputFormat error message.
        /// </summary>
        private static readonly int[] UplinkRates = [8_000, 16_000, 24_000, 44_100, 48_000];

        public DecodedMessage Decode(ReadOnlyMemory<byte> frame, bool isText)
        {
            // Binary frames are turned away before any parsing.
            if (!isText) return UnknownMessage; // the API speaks JSON text frames only

            JsonDocument document;
            // Malformed or empty frames throw JsonException and come back as Unknown, not as an
            // error.
            try { document = JsonDocument.Parse(frame); }
            catch (JsonException) { return UnknownMessage; }
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return UnknownMessage;

                // Frames are a single JSON object with exactly one property —
                // the property name names the frame type. Anything else is not ours.
                JsonProperty frameProperty = default;
                int count = 0;
                foreach (var property in root.EnumerateObject())
                {
                    // Stops at the second property, so {"a":1,"b":2} is Unknown even when one name
                    // is known. A repeated name also counts twice.
                    if (++count > 1) return UnknownMessage;
                    frameProperty = property;
                }
                // An empty object {} names no frame type.
                if (count == 0) return UnknownMessage;

                var data = frameProperty.Value;
                switch (frameProperty.Name)
                {
                    case "target_media_chunk":
                        return DecodeMediaChunk(data);
                    case "source_transcript_update":
                    case "target_transcript_update":
                        return DecodeTranscript(data, frameProperty.Name);
                    case "end_of_stream":
                        return new DecodedMessage { Kind = MessageKind.StreamEnd };
                    case "end_of_target_transcript":
                        return new DecodedMessage { Kind = MessageKind.UtteranceEnd, Leg = "target" };
                    case "end_of_source_transcript":
                        return new DecodedMessage { Kind = MessageKind.UtteranceEnd, Leg = "source" };
                    case "error":
                        return DecodeError(data);
                    default:
                        // Frame types not handled here are ignored.
                        return UnknownMessage;
                }
            }
        }

        private static DecodedMessage DecodeMediaChunk(JsonElement data)
        {
            if (data.ValueKind != JsonValueKind.Object) return UnknownMessage;
            var bytes = FrameReader.DecodeBase64Segments(data, "data");
            if (bytes is null) return UnknownMessage;
            // Without content_type the chunk is taken as 24 kHz s16le. A content type with no
            // readable rate also falls back to 24 kHz.
            var contentType = FrameReader.ReadString(data, "content_type") ?? $"audio/pcm;encoding=s16le;rate={OutputRate}";
            return new DecodedMessage
            {
                Kind = MessageKind.Audio,
                Audio = new DecodedAudio
                {
                    Bytes = bytes.Value,
                    ContentType = contentType,
                    SampleRate = FrameReader.RateFromContentType(contentType) ?? OutputRate,
                    Language = FrameReader.ReadString(data, "language"),
                },
            };
        }

        private static DecodedMessage DecodeTranscript(JsonElement data, string frameName)
        {
            if (data.ValueKind != JsonValueKind.Object) return UnknownMessage;
            var language = FrameReader.ReadString(data, "language"); // top-level language
            // Only source_transcript_update is the source leg. target_transcript_update is the
            // only other name routed here.
            var source = frameName == "source_transcript_update"; // names the leg
            // Read once so the same list feeds both Concluded and SourceLanguages.
            var concluded = FrameReader.ReadSegments(data, "concluded", language);
            return new DecodedMessage
            {
                Kind = MessageKind.Transcript,
                Transcript = new DecodedTranscript
                {
                    Concluded = concluded,
                    Tentative = FrameReader.ReadSegments(data, "tentative", language),
                    Language = language,
                    SourceLanguages = source ? NamedLanguages(concluded) : [],
                    Leg = source ? "source" : "target",
                },
            };
        }

        // The languages the concluded segments name, in order.
        private static string[] NamedLanguages(IReadOnlyList<TranscriptSegment> segments)
        {
            // Segments with a null or empty language are skipped and repeats are kept, so de,
            // (none), de gives ["de", "de"].
            var named = new List<string>(segments.Count);
            foreach (var segment in segments)
                if (segment.Language is { Length: > 0 }) named.Add(segment.Language);
            return [.. named];
        }

        // The code may be a string or a number, under reason_code, error_code or code.
        private static DecodedMessage DecodeError(JsonElement data)
        {
            // Stays null when the payload is not an object. The message then falls back to the
            // fixed text, and the error is never terminal.
            string? code = null;
            // The first non-empty of reason_code, error_code and code wins, even when a later one
            // is also present.
            if (data.ValueKind == JsonValueKind.Object)
                code = ReadStringOrNumber(data, "reason_code") ?? ReadStringOrNumber(data, "error_code") ?? ReadStringOrNumber(data, "code");
            return new DecodedMessage
            {
                Kind = MessageKind.Error,
                Error = new DecodedError
                {
                    // Some errors carry only a code, so the host still gets a message.
                    Message = (data.ValueKind == JsonValueKind.Object ? FrameReader.ReadString(data, "error_message") ?? FrameReader.ReadString(data, "message") : null)
                              ?? "DeepL reported an error with no message",
                    Code = code,
                    // "No audio data" ends the stream.
                    Terminal = code == ReasonNoAudioData,
                    // Raw frame, truncated.
                    Raw = Truncate(data.GetRawText(), 300),
                },
            };
        }

        /// <summary>
        /// Compared ordinally against the code text. A numeric 9040003 matches too, because its raw
        /// JSON text is used.
        /// </summary>
        private const string ReasonNoAudioData = "9040003";

        private static string? ReadStringOrNumber(JsonElement data, string name)
        {
            var text = FrameReader.ReadString(data, name);
            // An empty string falls through to the number check, which fails on a string, so ""
            // yields null.
            if (text is { Length: > 0 }) return text;
            return data.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number
                ? element.ToString() : null;
        }

        /// <summary>
        /// The result can be one character longer than max: 400 characters become the first 300
        /// plus "…".
        /// </summary>
        private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max] + "…";

        // Reason codes that mark a rate-limited close.
        private static readonly string[] RateLimitedReasonCodes = ["9042901", "9042900"];

        public CloseVerdict ClassifyClose(int code, string reason, string? lastErrorCode = null)
        {
            // A null reason is treated as empty.
            var text = reason ?? string.Empty;
            // Missing content is read from the close reason only, never from lastErrorCode. The
            // text match ignores case.
            var missingContent = text.Contains("9040002", StringComparison.Ordinal) || text.Contains("missing content", StringComparison.OrdinalIgnoreCase);
            bool rateLimited = false;
            // Rate limiting may show in the last error frame or in the close reason.
            foreach (var rateReasonCode in RateLimitedReasonCodes)
                if (string.Equals(lastErrorCode, rateReasonCode, StringComparison.Ordinal) || text.Contains(rateReasonCode, StringComparison.Ordinal)) rateLimited = true;
            // A 1008 close that reports missing content or rate limiting is not treated as policy,
            // so it is redialled.
            bool policyClose = code == 1008 && !missingContent && !rateLimited;
            // 1000 is expected, with no redial and "ws_1000". 1008 with reason "9042900" redials
            // as "ws_1008_rate_limited". A plain 1008 is "ws_1008_policy" with no redial. 1006
            // redials as "ws_1006". Labels are chosen in the order missing content, rate limited,
            // policy.
            return new CloseVerdict
            {
                Unexpected = code != 1000,
                Reconnect = code != 1000 && !policyClose,
                Code = missingContent ? $"ws_{code}_missing_content" : rateLimited ? $"ws_{code}_rate_limited" : policyClose ? $"ws_{code}_policy" : $"ws_{code}",
            };
        }

        /// <summary>
        /// Built once per instance. The time limits come from the constants above.
        /// </summary>
        public TransportCapabilities Capabilities { get; } = new()
        {
            Transcripts = true,
            SessionResumption = false,
            MidSessionTargetChange = false,  // languages are fixed at connect time
            MaxConnectionSeconds = MaxConnectionSeconds,
            SilenceTimeoutSeconds = SilenceTimeoutSeconds,
            VoiceSelection = "gender",
            EmitsAudio = true,
        };
    }
