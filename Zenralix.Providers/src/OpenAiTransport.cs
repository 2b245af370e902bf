using System.Buffers.Text;
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Providers;

/// <summary>WebRTC transport for OpenAI Realtime translation.</summary>
public sealed class OpenAiTransport : IWebRtcTransport
{
    /// <summary>Prepare-phase bound for session creation and SDP exchange.</summary>
    public const int NegotiationTimeoutMs = 10_000;

    /// <summary>The fixed Opus/WebRTC rate both legs require.</summary>
    private const int OpusRate = 48000;

    /// <inheritdoc />
    public string Id => "openai";

    /// <inheritdoc />
    public TransportKind Kind => TransportKind.WebRtc;

    /// <summary>Opus-backed connections use 320-sample (20 ms) uplink frames.</summary>
    public int UplinkChunkSamples => 320;

    /// <inheritdoc />
    public AudioFormat InputFormat(int sampleRate)
        => new() { Encoding = "opus", SampleRate = OpusRate, Channels = 1, ContentType = "audio/opus" };

    /// <inheritdoc />
    public AudioFormat OutputFormat()
        => new() { Encoding = "opus", SampleRate = OpusRate, Channels = 1, ContentType = "audio/opus" };

    /// <summary>
    /// Session-creation inputs and the SDP negotiation: the client
    /// secret fetched from the relay and the realtime-calls endpoint the SDP
    /// offer is posted to together with the answer. Both are bounded by
    /// <see cref="NegotiationTimeoutMs"/>; closing the peer connection from the
    /// attempt's cancellation token aborts a stuck exchange.
    /// </summary>
    public (Uri Endpoint, string Credential) Negotiation(Uri endpoint, string credential)
    {
        // Rejects a missing endpoint or an empty credential up front, so the prepare phase fails
        // before any connection is attempted; valid inputs come back unchanged.
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrEmpty(credential);
        return (endpoint, credential);
    }

    /// <summary>Translates one frame per the OpenAI state machine.</summary>
    /// <remarks>
    /// Transcript and turn events are attributed to the target leg.
    /// <see cref="MessageKind.Unknown"/> returns with no other member populated,
    /// also for frames that did not arrive as text.
    /// </remarks>
    public DecodedMessage Decode(ReadOnlyMemory<byte> frame, bool isText)
    {
        // Binary frames carry nothing this decoder reads, so they map to Unknown without parsing.
        if (!isText)
        {
            return new DecodedMessage { Kind = MessageKind.Unknown };
        }

        JsonDocument document;
        try
        {
            // Malformed JSON is not an error event. It degrades to Unknown so one bad frame cannot
            // end the session.
            document = JsonDocument.Parse(frame);
        }
        catch (JsonException)
        {
            return new DecodedMessage { Kind = MessageKind.Unknown };
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            // Every later branch keys on a string "type"; any other root shape is ignored.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out JsonElement typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
            {
                return new DecodedMessage { Kind = MessageKind.Unknown };
            }

            string eventType = typeElement.GetString() ?? string.Empty;

            // Error events are checked before transcript events. That way a type such as
            // "x.transcription.failed" becomes an Error rather than a transcript. The
            // error.message text is used when present, otherwise the event type itself.
            if (eventType == "error" || eventType.EndsWith(".failed", StringComparison.Ordinal))
            {
                string? message = null;
                if (root.TryGetProperty("error", out JsonElement err)
                    && err.ValueKind == JsonValueKind.Object
                    && err.TryGetProperty("message", out JsonElement messageElement)
                    && messageElement.ValueKind == JsonValueKind.String)
                {
                    message = messageElement.GetString();
                }

                return new DecodedMessage
                {
                    Kind = MessageKind.Error,
                    Error = new DecodedError { Message = message ?? eventType },
                };
            }

            // The match is a substring match, so any event type naming a transcript or a text
            // delta takes this branch, whatever its prefix.
            if (eventType.Contains("transcript", StringComparison.Ordinal)
                || eventType.Contains("text.delta", StringComparison.Ordinal))
            {
                string? text = FindText(root);
                // A matching event with no usable text yields Unknown, never an empty transcript
                // segment.
                if (string.IsNullOrEmpty(text))
                {
                    return new DecodedMessage { Kind = MessageKind.Unknown };
                }

                // Only ".done" and ".completed" suffixes conclude a segment. Deltas stay
                // tentative, so a leg gets either one concluded segment or one tentative segment,
                // never both.
                bool isFinal = eventType.EndsWith(".done", StringComparison.Ordinal)
                               || eventType.EndsWith(".completed", StringComparison.Ordinal);
                var segment = new TranscriptSegment { Text = text };
                return new DecodedMessage
                {
                    Kind = MessageKind.Transcript,
                    Transcript = new DecodedTranscript
                    {
                        Concluded = isFinal ? new[] { segment } : Array.Empty<TranscriptSegment>(),
                        Tentative = isFinal ? Array.Empty<TranscriptSegment>() : new[] { segment },
                        Leg = "target",
                    },
                };
            }

            // A turn end is reported only for the exact names "response.done" and
            // "response.completed". Other ".done" events fall through to Unknown.
            if (eventType == "response.done" || eventType == "response.completed")
            {
                return new DecodedMessage { Kind = MessageKind.UtteranceEnd, Leg = "target" };
            }

            return new DecodedMessage { Kind = MessageKind.Unknown };
        }
    }

    /// <summary>
    /// Finds a transcript string by probing, first match hit. Declaring a new,
    /// easier-to-find field name is additive to probing the fuller set of known
    /// field names — never a removal — so the class of API revision that comes
    /// to mind first ("next time it just nests it slightly differently") can
    /// only be tolerated, never silently dropped.
    /// </summary>
    private static string? FindText(JsonElement root)
    {
        // Probe order decides which field wins when several are present. An empty string is
        // skipped, so the next field is tried.
        ReadOnlySpan<string> probes = ["transcript", "delta", "text"];
        foreach (string probe in probes)
        {
            if (root.TryGetProperty(probe, out JsonElement value)
                && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// OpenAI close-policy table. 401/403 are deliberately classified *as
    /// credential/authorization failures* rather than as clean shutdowns, so a
    /// persistent state machine can surface the consent prompt that an old
    /// bridge swallowed.
    /// </summary>
    public CloseVerdict ClassifyClose(int code, string reason, string? lastErrorCode = null)
        => new()
        {
            Unexpected = code != 1000,
            Reconnect = code is not 1000 and not 401 and not 403,
            Code = code is 401 or 403 ? $"credential_{code}" : $"rtc_{code}",
            Reason = reason,
        };

    /// <inheritdoc />
    public TransportCapabilities Capabilities { get; } = new()
    {
        Transcripts = true,
        VoiceSelection = "none",
        SessionResumption = false,
        MidSessionTargetChange = false,
        MaxConnectionSeconds = null, // none known
        SilenceTimeoutSeconds = null,
        EmitsAudio = true,
    };
}
