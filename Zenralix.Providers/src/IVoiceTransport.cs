using Zenralix.Core;

namespace Zenralix.Providers;

/// <summary>
/// An adapter for one concrete realtime voice API — the <b>provider
/// axis</b> of the adapter contract. Each transport exposes this member set
/// plus either <see cref="IWebRtcTransport"/> (OpenAI) or
/// <see cref="IWebSocketTransport"/> (Soniox, Speechmatics) for the carriage
/// axis.
/// </summary>
/// <remarks>
/// Members split by whether the caller still holds a live connection:
/// <b>connected</b> members belong on all three (<see cref="Id"/>,
/// <see cref="Kind"/>, <see cref="Capabilities"/>, <see cref="Decode"/>) and
/// the rest are <b>prepare-phase</b> — they only inform how the caller builds
/// the request, never leaving a dead transport connected.
/// <c>Decode</c> is the canonical name; it replaces the pre-rework
/// <c>ParseServerEvent</c>.
/// </remarks>
public interface IVoiceTransport
{
    /// <summary>The TransportId surfaced in machine events and the manager's inventory.</summary>
    string Id { get; }

    /// <summary>The transport carriage this adapter uses.</summary>
    TransportKind Kind { get; }

    /// <summary>What this provider can do, read by the state machines and the UI.</summary>
    TransportCapabilities Capabilities { get; }

    /// <summary>
    /// The wire format this provider expects on its uplink. The sample rate is
    /// a <i>preferred</i> rate that a transport must reconcile with the fixed
    /// rate its encoding requires.
    /// </summary>
    AudioFormat InputFormat(int sampleRate);

    /// <summary>Format of the provider's synthesized downlink, for players.</summary>
    AudioFormat OutputFormat();

    /// <summary>
    /// Parses one inbound frame into a structured result, doing the bounded
    /// work here so machines act only on structured events.
    /// <paramref name="isText"/> is whether the
    /// frame arrived as JSON text.
    /// </summary>
    DecodedMessage Decode(ReadOnlyMemory<byte> frame, bool isText);

    /// <summary>
    /// Classifies a peer close into caller-owned recovery policy,
    /// threading the most recent provider error
    /// code so terminal (do-not-retry) provider errors arriving via a code
    /// frame classify identically to the same code reported at close time.
    /// </summary>
    CloseVerdict ClassifyClose(int code, string reason, string? lastErrorCode = null);

    /// <summary>
    /// The samples-per-frame unit of this provider's uplink pump, in the
    /// 20 ms convention. Default 4096 (256 ms).
    /// </summary>
    int UplinkChunkSamples => 4096;
}
