using System.Buffers;
using System.Buffers.Text;
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Providers;

/// <summary>
/// WebSocket transport for Soniox real-time speech translation.
/// Sufficient only for translation *output*, not for conversation-presence
/// output.
/// </summary>
public sealed class SonioxTransport : IFinalisableTransport
{
    /// <inheritdoc />
    public string Id => "soniox";

    /// <inheritdoc />
    public TransportKind Kind => TransportKind.WebSocket;

    /// <summary>Soniox uplink uses 1024-sample (64 ms) pumping frames.</summary>
    public int UplinkChunkSamples => 1024;

    private const string Model = "stt-rt-v5";

    /// <summary>The translation model's 5-hour maximum stream duration.</summary>
    private const int MaxConnectionSeconds = 5 * 60 * 60;

    /// <summary>Server error codes that must not be reconnected.</summary>
    private static readonly FrozenSet<string> TerminalErrors = FrozenSet.ToFrozenSet(
        ["unauthenticated", "organization_balance_exhausted", "organization_monthly_budget_exhausted", "project_monthly_budget_exhausted", "invalid_request", "model_not_available"],
        StringComparer.Ordinal);

    /// <inheritdoc />
    public AudioFormat InputFormat(int sampleRate)
    {
        // A non-positive preferred rate falls back to 16000. For example, 0 gives
        // "audio/pcm;rate=16000", and 44100 is passed through unchanged.
        int rate = sampleRate > 0 ? sampleRate : Endpoints.UplinkSampleRate;
        return new AudioFormat { Encoding = "pcm_s16le", SampleRate = rate, Channels = 1, ContentType = $"audio/pcm;rate={rate}" };
    }

    /// <inheritdoc />
    public AudioFormat OutputFormat()
        => new() { Encoding = "none", SampleRate = 0, Channels = 0, ContentType = string.Empty };

    /// <summary>There is exactly one streaming endpoint; no negotiation exchange exists.</summary>
    public Uri StreamUrl(Uri endpoint, string? credential) => endpoint;

    /// <summary>The stream-configuration message sent as the first frame.</summary>
    public string SetupMessage(SessionSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // 384 is only the starting capacity; the buffer grows if the key or language strings are
        // longer.
        var buffer = new ArrayBufferWriter<byte>(384);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // A null credential is written as an empty api_key rather than omitting the field, so
            // the message shape is the same either way.
            writer.WriteString("api_key", setup.Credential ?? string.Empty);
            writer.WriteString("model", Model);
            writer.WriteString("audio_format", "pcm_s16le");
            // The configured sample_rate comes from the setup's InputFormat. It must match the
            // rate the caller actually pumps, or the service misreads the PCM.
            writer.WriteNumber("sample_rate", setup.InputFormat.SampleRate);
            writer.WriteNumber("num_channels", 1);
            // Fixed false produced the right language unnamed and its own
            // translation labelled with that room language; identify
            // the input rather than repeating the translation output's answer.
            writer.WriteBoolean("enable_language_identification", true);
            writer.WriteStartObject("translation");
            writer.WriteString("type", "one_way");
            // Unqualified for the same reason as voice: propagation of one
            // listener's qualifier across the cohort is provider behaviour.
            writer.WriteString("target_language", setup.TargetLanguage);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // The writer is disposed before this line, which flushes it; reading WrittenSpan earlier
        // could return a truncated message.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>Encodes a PCM casing for the wire; never keepalive.</summary>
    public (ReadOnlyMemory<byte> Payload, bool IsText) EncodeAudio(ReadOnlySpan<short> pcm)
        => (MemoryMarshal.AsBytes(pcm).ToArray(), false);

    /// <summary>Silence must be <i>sent</i> at rtSourceStreamIdleS <b>20</b>, verified via its own idle control.</summary>
    public (ReadOnlyMemory<byte> Payload, bool IsText)? SilenceFrame(int sampleRate)
        => (KeepaliveFrame, true);

    /// <inheritdoc />
    public bool SignalsStreamEnd => true;
    // Finalise stays an empty frame: the live service rejects Finalize as an
    // unrecognized control message.

    /// <inheritdoc />
    public (ReadOnlyMemory<byte> Payload, bool IsText)? Finalise()
        => (ReadOnlyMemory<byte>.Empty, true);

    /// <summary>
    /// Decodes one inbound frame, or <see cref="UnknownMessage"/> for keepalives
    /// and anything this protocol does not recognise.
    /// </summary>
    public DecodedMessage Decode(ReadOnlyMemory<byte> frame, bool isText)
    {
        // Unlike the OpenAI decoder, frames are parsed whether or not they arrived as text. A
        // frame that is not valid JSON becomes UnknownMessage.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(frame);
        }
        catch (JsonException)
        {
            return UnknownMessage;
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return UnknownMessage;
            }

            // Either a string error_type or a numeric error_code marks an error frame. Only a
            // string type can be terminal, so numeric-only errors stay retryable. The code reads,
            // for example, "soniox_unauthenticated" or "soniox_400".
            string? errorType = FrameReader.ReadString(root, "error_type");
            bool hasNumericCode = root.TryGetProperty("error_code", out JsonElement numeric)
                && numeric.ValueKind == JsonValueKind.Number;
            if (errorType is not null || hasNumericCode)
            {
                return new DecodedMessage
                {
                    Kind = MessageKind.Error,
                    Error = new DecodedError
                    {
                        Message = FrameReader.ReadString(root, "error_message") ?? "Soniox reported an error with no message",
                        Code = $"soniox_{errorType ?? numeric.ToString()}",
                        Terminal = errorType is not null && TerminalErrors.Contains(errorType),
                    },
                };
            }

            // Frames without a tokens array, including keepalive echoes, carry nothing to act on.
            if (!root.TryGetProperty("tokens", out JsonElement tokens) || tokens.ValueKind != JsonValueKind.Array)
            {
                return UnknownMessage;
            }

            // An empty token list is either the end-of-stream marker, when finished is true, or
            // nothing at all. It never becomes an empty transcript.
            if (tokens.GetArrayLength() == 0)
            {
                return root.TryGetProperty("finished", out JsonElement finished)
                       && finished.ValueKind == JsonValueKind.True
                    ? new DecodedMessage { Kind = MessageKind.StreamEnd }
                    : UnknownMessage;
            }

            return DecodeTokens(tokens);
        }
    }

    /// <summary>
    /// Splits tokens by <c>translation_status</c>, so tokens arriving without
    /// the field (text, source and target are optional) count as
    /// source and translated ones preempt them. A &lt;end&gt; marker stays in
    /// the segment text and is removed at display.
    /// </summary>
    private static DecodedMessage DecodeTokens(JsonElement tokens)
    {
        // Non-object tokens are skipped. Every other token lands in exactly one list, and a
        // missing translation_status counts as spoken.
        var translated = new List<JsonElement>();
        var spoken = new List<JsonElement>();
        foreach (JsonElement token in tokens.EnumerateArray())
        {
            if (token.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (FrameReader.ReadString(token, "translation_status") == "translation")
            {
                translated.Add(token);
            }
            else
            {
                spoken.Add(token);
            }
        }

        // When a frame mixes both kinds, only the translated tokens are emitted. The spoken ones
        // are kept only to derive source languages.
        List<JsonElement> output = translated.Count > 0 ? translated : spoken;
        string leg = translated.Count > 0 ? "target" : "source";

        var concluded = new List<TranscriptSegment>();
        var tentative = new List<TranscriptSegment>();
        foreach (JsonElement token in output)
        {
            var segment = new TranscriptSegment
            {
                Text = FrameReader.ReadString(token, "text") ?? string.Empty,
                Language = FrameReader.ReadString(token, "language"),
            };
            if (IsFinal(token))
            {
                concluded.Add(segment);
            }
            else
            {
                tentative.Add(segment);
            }
        }

        // The frame language is that of the first concluded segment, else the first tentative one,
        // else null.
        return new DecodedMessage
        {
            Kind = MessageKind.Transcript,
            Transcript = new DecodedTranscript
            {
                Concluded = concluded,
                Tentative = tentative,
                Language = concluded.Count > 0 ? concluded[0].Language
                    : tentative.Count > 0 ? tentative[0].Language : null,
                SourceLanguages = SourceLanguages(translated, spoken),
                Leg = leg,
            },
        };
    }

    /// <summary>
    /// Declared origins of the frame's translated tokens:
    /// final tokens carry
    /// <c>source_language</c>; under auto-detect non-final translated tokens
    /// do not, so absence keeps whatever the call already declared.
    /// </summary>
    private static string?[] SourceLanguages(List<JsonElement> translated, List<JsonElement> spoken)
    {
        if (translated.Count > 0)
        {
            string? sourceLanguage = FirstSourceLanguage(translated, spoken);
            // An empty or missing origin yields an empty array, so the caller keeps the source it
            // already declared.
            return sourceLanguage is { Length: > 0 } ? [sourceLanguage] : [];
        }

        // No translation in the frame: what was spoken in the envelope's
        // origin is the only thing it amounts to.
        var spokenLanguages = new List<string?>(spoken.Count);
        // Only final spoken tokens contribute. Duplicates are kept in order, one per token, so
        // three final "en" tokens give three entries.
        foreach (JsonElement token in spoken)
        {
            if (IsFinal(token))
            {
                var spokenLanguage = FrameReader.ReadString(token, "language");
                if (spokenLanguage is { Length: > 0 })
                {
                    spokenLanguages.Add(spokenLanguage);
                }
            }
        }

        return [.. spokenLanguages];
    }

    /// <summary>
    /// First declared origin in the frame — envelopes have one primary origin.
    /// </summary>
    private static string? FirstSourceLanguage(List<JsonElement> translated, List<JsonElement> spoken)
    {
        foreach (JsonElement token in translated)
        {
            // Translated tokens are searched first. Only when none of them declares a final origin
            // does the language of a final spoken token stand in.
            if (IsFinal(token) && FrameReader.ReadString(token, "source_language") is { } origin)
            {
                return origin;
            }
        }

        foreach (JsonElement token in spoken)
        {
            if (IsFinal(token) && FrameReader.ReadString(token, "language") is { } spokenIn)
            {
                return spokenIn;
            }
        }

        return null;
    }

    /// <summary>
    /// Only a JSON true counts as final; a missing field, false, or "true" as a string all count as
    /// non-final.
    /// </summary>
    private static bool IsFinal(JsonElement token)
        => token.TryGetProperty("is_final", out JsonElement value) && value.ValueKind == JsonValueKind.True;

    /// <inheritdoc />
    public CloseVerdict ClassifyClose(int code, string reason, string? lastErrorCode = null)
        => new() { Unexpected = code != 1000, Reconnect = true, Code = $"ws_{code}" };

    /// <inheritdoc />
    public TransportCapabilities Capabilities { get; } = new()
    {
        Transcripts = true,
        SessionResumption = false,
        MidSessionTargetChange = false,
        MaxConnectionSeconds = MaxConnectionSeconds,
        SilenceTimeoutSeconds = 20,
        VoiceSelection = "unknown",
        EmitsAudio = false,
    };

    /// <summary>The frame <see cref="Decode"/> returns for frames that mean nothing.</summary>
    private static readonly DecodedMessage UnknownMessage = new() { Kind = MessageKind.Unknown };

    /// <summary>Tiny token frame that produces no transcript and does not reset the stream timer.</summary>
    private static readonly byte[] KeepaliveFrame = "{\"type\":\"keepalive\"}"u8.ToArray();
}
