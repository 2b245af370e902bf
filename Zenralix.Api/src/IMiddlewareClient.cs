using System.Net.Http.Json;
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Api;

/// <summary>
/// Session limits: heartbeat interval, idle stop, the longest leg and
/// whether a caller notice is given.
/// </summary>
public sealed record Constraints
{
    /// <summary>
    /// Required, so a response without it fails to deserialize rather than defaulting to zero.
    /// </summary>
    public required int HeartbeatSeconds { get; init; }
    /// <summary>
    /// Null means the service set no idle stop; it is not the same as zero minutes.
    /// </summary>
    public int? IdleStopMinutes { get; init; }
    public int? MaxLegSeconds { get; init; }
    public bool? CallerNotice { get; init; }
}

/// <summary>Connection quality counters sent with a heartbeat.</summary>
public sealed record SessionQuality
{
    /// <summary>
    /// Each counter is nullable so a heartbeat can send only the ones it measured.
    /// </summary>
    public int? ConnectionAttempts { get; init; }
    public int? UnexpectedDisconnects { get; init; }
    public int? PlannedRotations { get; init; }
    public int? FirstFrameMs { get; init; }
    public int? FirstAudioMs { get; init; }
}

/// <summary>
/// The app’s boundary with the service. Mint returns a one-shot voice
/// token; heartbeat proves liveness; reconnect replays a token without
/// a new caller detection. No audio and no transcript text cross here
/// by design.
/// </summary>
public interface IMiddlewareClient
{
    Task<MintResult> MintAsync(MintRequest request, CancellationToken ct);

    Task<SessionProbeResult> ProbeSessionAsync(MintRequest request, CancellationToken ct);

    /// <summary>
    /// Rotation takes only the session id; the service finds the request it was minted with.
    /// </summary>
    Task<MintResult> RotateAsync(string sessionId, CancellationToken ct);

    /// <summary>
    /// The last token may be null, for example when the first mint never completed.
    /// </summary>
    Task<MintResult> ReconnectAsync(string sessionId, string? lastToken, CancellationToken ct);

    /// <summary>
    /// No cancellation token: a heartbeat is never cancelled by the caller.
    /// </summary>
    Task<HeartbeatAnswer> HeartbeatAsync(
        string sessionId,
        string? detectedLanguage,
        SessionQuality? quality);

    /// <summary>Lets the service observe that a silent verbal path is alive.</summary>
    Task<HeartbeatAnswer> ProveAliveAsync(string sessionId);

    /// <summary>
    /// Also takes no token, so ending a session is never cancelled by the caller.
    /// </summary>
    Task EndAsync(string sessionId, double durationSeconds, string reason);

    /// <summary>
    /// The call id may be null for a pause outside a call; entered tells entering from leaving.
    /// </summary>
    Task ReportSecurePauseAsync(
        string? callId,
        bool entered,
        string? reason,
        DateTimeOffset at);

    /// <summary>
    /// Who the device's token belongs to — role (owner sees caller
    /// history; employee does not), usage and the tenant's policies.
    /// </summary>
    Task<AccountView> MeAsync(CancellationToken ct);

    /// <summary>
    /// Which voices this tenant may use. It doubles as the
    /// speaker-verification capability — see
    /// <see cref="VoiceCapabilitiesView.AcceptsSpeakerMatch"/>.
    /// </summary>
    Task<VoiceCapabilitiesView> VoiceCapabilitiesAsync(CancellationToken ct);

    /// <summary>Exact corrections and pronunciation aliases.</summary>
    Task<TerminologyState?> WorkspaceTerminologyAsync(CancellationToken ct);

    /// <summary>
    /// Uploads usage WITHOUT text — counts, controls, pauses, outcomes
    /// and terminology names only. Transcripts are never part of this
    /// request shape. By default nothing is sent.
    /// </summary>
    Task ShareUsageAsync(UsageShareBatch batch, string driverVersion,
        CancellationToken ct) => Task.CompletedTask;
}

/// <summary>
/// The voices the capabilities endpoint returns for this tenant. The
/// list also carries the speaker-verification group.
/// </summary>
public sealed record VoiceCapabilitiesView
{
    /// <summary>
    /// Defaults to empty, so a missing list yields no voices and no speaker match.
    /// </summary>
    public IReadOnlyList<string> Voices { get; init; } = [];

    /// <summary>
    /// Whether this tenant may verify a speaker by voice profile: true
    /// when the voice list holds the <c>match</c> group.
    /// </summary>
    public bool AcceptsSpeakerMatch => Voices.Contains("match");
}
