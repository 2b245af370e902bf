using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenralix.Api;

/// <summary>
/// Wire shape of the mint request body: all session configuration rides with the single
/// mint. languages[0] is the source, the rest are targets;
/// sourceLanguage: "auto" opts into detection. The forward additions along for
/// the ride: clientProviders and probe on every mint (additive; omitted =
/// prior behavior), and sourceMediaContentType / targetMediaContentType on the
/// media-mode mints only (omitted = the declared defaults,
/// application/ogg; codec;rate;channels). SourceLanguageMode is the retired
/// one-release migration field, translated by the client before send (the
/// existing shape).
/// </summary>
internal sealed class MintRequestWire
{
    /// <summary>
    /// default! enforces nothing at runtime. The sender must set this before serializing, or the
    /// JSON carries a null source language.
    /// </summary>
    public string SourceLanguage { get; set; } = default!;

    /// <summary>Retired; sent only by an un-updated client. Translated away
    /// client-side before the mint leaves ("live-translation"→"auto",
    /// "normal"/"auto-detect"→BCP-47, "transcript-only"→"none"). The service
    /// still accepts it for one release.</summary>
    public string? SourceLanguageMode { get; set; }

    /// <summary>
    /// Null and empty lists are different on the wire when nulls are written: null omits or nulls
    /// the field, while empty sends [].
    /// </summary>
    public List<string>? TargetLanguages { get; set; }

    /// <summary>Per-target media: mints translate+speak
    /// per distinct entry. Required for every target when the session mode is
    /// media; omitted on non-media sessions.</summary>
    public List<string>? TargetMediaLanguages { get; set; }

    /// <summary>Named voice for the spoken target (a mid-session, same-provider change
    /// rides the Mid patch).
    /// One per media session; omitted keeps the provider default.</summary>
    public string? TargetMediaVoice { get; set; }

    /// <summary>
    /// Null leaves the service defaults in force for media mints.
    /// </summary>
    public string? TargetMediaContentType { get; set; }
    public string? SourceMediaContentType { get; set; }

    /// <summary>Client-generated call lineage:
    /// one value spans mint, a provider change's redeem, and reconnect redeems
    /// so audit.jsonl groups them. Omitted = the pre-lineage behavior.</summary>
    public string? CallId { get; set; }

    /// <summary>The client's authorized providers + transport hints, in the
    /// client's preference order. Omitted =
    /// the service's defaults. A mint where nothing the request names is
    /// operative is a distinct mint.</summary>
    public List<ClientProviderWire>? ClientProviders { get; set; }

    /// <summary>Renegotiation probe: the live
    /// pair and device set remain in place — not created, nothing transferred,
    /// the displaced session closed after bounded confirmed admission. The
    /// response is the same live-session mint body with probe set and
    /// desiredOperativePair and selection echoed; validation messages match a
    /// real request exactly. Omitted/false = normal provisional start.</summary>
    public bool? Probe { get; set; }
}

/// <summary>One authorized-provider entry: provider name
/// with the client's per-client transport hint ("websocket" | "webrtc"),
/// omitted where the client has no preference.</summary>
internal sealed class ClientProviderWire
{
    /// <summary>
    /// Provider is always expected. A null Transport means no preference and is left out of the
    /// JSON only if the serializer ignores nulls.
    /// </summary>
    public string Provider { get; set; } = default!;
    public string? Transport { get; set; }
}

/// <summary>Reconnect renewal carrier: the last accepted
/// resumption token (omitted when none has been accepted).</summary>
internal sealed class ReconnectWire
{
    /// <summary>
    /// Null when no token has been accepted yet.
    /// </summary>
    public string? LastToken { get; set; }
}

/// <summary>Heartbeat request body: the detected source
/// language, once known, and the client's session-quality report.</summary>
internal sealed class HeartbeatWire
{
    /// <summary>
    /// Null until a source language has been detected.
    /// </summary>
    public string? DetectedSourceLanguage { get; set; }
    public QualityWire? Quality { get; set; }
}

/// <summary>Session-quality report: the
/// client's view of the degraded-operation signals the characterization
/// pretrial adjudicates, carried on the heartbeat. All fields optional —
/// rows from older clients lack them.</summary>
internal sealed class QualityWire
{
    /// <summary>
    /// Every quality figure is nullable so an unreported figure stays absent rather than reading as
    /// a zero count or zero milliseconds.
    /// </summary>
    public int? ConnectionAttempts { get; set; }
    public int? UnexpectedDisconnects { get; set; }
    public int? PlannedRotations { get; set; }
    public int? FirstFrameMs { get; set; }
    public int? FirstAudioMs { get; set; }
}

/// <summary>The discrete API's one stateful call is the session's last act:
/// the client-measured duration of the session that
/// actually ran (through deviceLost and provider-switch legs) and the leg
/// plus reason that ended it. For called audio legs the provider's reported
/// duration supersedes and the client value is diagnostic. An unclean close
/// posts no end: the absence of the call is the signal, and a provider-spend
/// estimate supplies the duration when no real event arrives.</summary>
internal sealed class EndWire
{
    /// <summary>
    /// A plain int, so zero is always sent; it cannot mark an unknown duration the way a nullable
    /// field would.
    /// </summary>
    public int DurationSeconds { get; set; }

    /// <summary>Leg-qualified end reason; the bare last
    /// "end" is accepted on read for one release.</summary>
    public string? Reason { get; set; }
}

/// <summary>Mint response: the per-session body. The
/// descriptor's shape is unconditional across
/// transports — Url and Credential (or the negotiation URL + secret, plus
/// MediaContentType on realtime media sessions) are populated as the transport
/// needs.</summary>
internal sealed class MintResponseWire
{
    /// <summary>
    /// Required members of the response are marked default!, not validated; if the service omits
    /// one, the property is null after deserialization.
    /// </summary>
    public string SessionId { get; set; } = default!;
    public AppliedConfigWire AppliedConfig { get; set; } = default!;
    public ProviderDescriptorWire Provider { get; set; } = default!;
    public ConstraintsWire Constraints { get; set; } = default!;
    public UsageWire Usage { get; set; } = default!;
    public MinutesLeftWire MinutesLeft { get; set; } = default!;

    /// <summary>The caller's transcript contract: a
    /// media session is a named deal with the operator; the nothing-saved
    /// guarantee binds an audio call only.
    /// Absent for
    /// deployments that predate it.</summary>
    public TranscriptPolicyWire? TranscriptPolicy { get; set; }
}

/// <summary>Named transcript holds (honor-enforced): a media session is a named deal; the
/// no-recording guarantee binds an audio call.</summary>
internal sealed class TranscriptPolicyWire
{
    /// <summary>
    /// Both members are non-null by declaration only and are not checked on read.
    /// </summary>
    public string Saving { get; set; } = default!;
    public string Visibility { get; set; } = default!;
}

/// <summary>Probe response: the non-disturbing shape, with
/// no descriptor; probe: true, the present session's id, and the
/// named provider + per-provider transport directive.</summary>
internal sealed class ProbeResponseWire
{
    public string SessionId { get; set; } = default!;
    /// <summary>
    /// Nullable so a missing flag is distinguishable from an explicit false.
    /// </summary>
    public bool? Probe { get; set; }
    public ProbeProviderWire Provider { get; set; } = default!;
}

/// <summary>Probe's named provider directive.</summary>
internal sealed class ProbeProviderWire
{
    public string Provider { get; set; } = default!;
    public string? Transport { get; set; }
}

/// <summary>The applied configuration as the caller saw it.</summary>
internal sealed class AppliedConfigWire
{
    /// <summary>
    /// Non-null by declaration only; an echo without the list leaves it null.
    /// </summary>
    public List<string> TargetLanguages { get; set; } = default!;
    /// <summary>Whitelisted dictated media:
    /// require:live mints echo the negotiated --source rendering; omitted on
    /// plain audio sessions.</summary>
    public string? SourceMediaContentType { get; set; }
    public string OutputMode { get; set; } = default!;

    /// <summary>A runtime modality came back with an accounting model
    /// the client cannot meter from the event stream (bare model names have
    /// no token-cost entry); the modality resolved to its own named model
    /// while the other kept its configured one.</summary>
    public bool PoolCapped { get; set; }
}

/// <summary>The applied workspace: its terminology half.</summary>
internal sealed class WorkspaceWire
{
    public WorkspaceTerminologyWire? Terminology { get; set; }
}

/// <summary>The terminology half: the applied echo carries
/// no per-term list, only the resource name, the term counts and the
/// translation-skipped pair directions.</summary>
internal sealed class WorkspaceTerminologyWire
{
    /// <summary>
    /// Every echo field is nullable because the echo may omit any of them.
    /// </summary>
    public string? Name { get; set; }
    public int? GlossaryTerms { get; set; }
    public int? SpokenTerms { get; set; }

    /// <summary>Translation-skipped pair directions (pairing-ordered
    /// source-lang"→"target-lang) the tenant's linked glossary resources
    /// exalt beyond the named resource's pair set — "name:Nterms" with N the
    /// pair's translation-skipped count. The inline applied echo carries the same shape.</summary>
    public List<string>? Pairs { get; set; }

    /// <summary>True iff a workspace id was accepted and echoed providers
    /// were honored — the contract-echo assertion.</summary>
    public bool? Applied { get; set; }

    /// <summary>True iff a dashboard change published to this replica after
    /// this process last read the terminology tables —
    /// the durable read had not run and ran during this call. Absent when
    /// the terminology was not durably resolved (no workspace, error).</summary>
    public bool? Synced { get; set; }

    /// <summary>The corpora the tenant's linked glossary resources supply
    /// that contributed translation-skipped terms
    /// (the exalted fallback) — a translation-skipped bundle echoes
    /// both resources here so the posited ensure-exists invariant is visible
    /// from the client (the telemetry rail names
    /// the workspace's whole effective set; the
    /// exalted fallback resolves BEYOND it). Absent when no
    /// translation-skipped term came from a linked resource.</summary>
    public List<LinkedGlossaryWire>? LinkedGlossaries { get; set; }
}

/// <summary>A linked corpus the workspace's pairing-time consultation
/// resolved against (the fallback — the posited ensure-exists
/// invariant's witness).</summary>
internal sealed class LinkedGlossaryWire
{
    public string Name { get; set; } = default!;

    /// <summary>The pair directions this corpus contributed
    /// translation-skipped terms for.</summary>
    public List<string>? Pairs { get; set; }
}

/// <summary>Applied limits.</summary>
internal sealed class ConstraintsWire
{
    /// <summary>
    /// Non-nullable, so a response missing this field yields 0. The other limits are nullable, and
    /// null there means no limit was stated.
    /// </summary>
    public int HeartbeatSeconds { get; set; }
    public int? IdleStopMinutes { get; set; }

    public int? MaxLegSeconds { get; set; }

    /// <summary>False only for a tenant that turned the notice off: no
    /// notice at call start, regardless of locale. Absent for
    /// pre-change services; the client defaults it to true.</summary>
    public bool? CallerNotice { get; set; }
}

/// <summary>Heartbeat response.</summary>
internal sealed class HeartbeatResponseWire
{
    /// <summary>True when the session is still open (the
    /// patch publishes a KeepAlive). Absent on responses from a service
    /// that predates the wire extension; treated as true.</summary>
    public bool? Live { get; set; }
}

/// <summary>The provider session descriptor:
/// transport is the discriminator, capabilities divide per transport; exactly
/// one credential family rides a descriptor.</summary>
internal sealed class ProviderDescriptorWire
{
    public string Provider { get; set; } = default!;
    public string Transport { get; set; } = default!;
    public CapabilitiesWire Capabilities { get; set; } = default!;
    public AudioFormatWire InputFormat { get; set; } = default!;
    public AudioFormatWire? OutputFormat { get; set; }

    /// <summary>Carrier-internal session identity: the
    /// negotiation path segment for control-plane issuance; the audio
    /// call id for called legs.</summary>
    public string? SessionId { get; set; }
    /// <summary>
    /// Url with Credential and NegotiationUrl with ClientSecret are alternative families, so
    /// readers must not assume either pair is populated.
    /// </summary>
    public string? Url { get; set; }
    public CredentialWire? Credential { get; set; }
    public string? NegotiationUrl { get; set; }
    public string? ClientSecret { get; set; }
}

internal sealed class CredentialWire
{
    /// <summary>
    /// Placement is declared non-null; Parameter and Value are optional and may both be absent.
    /// </summary>
    public string Placement { get; set; } = default!;
    public string? Parameter { get; set; }
    public string? Value { get; set; }
}

/// <summary>Transport-divided capabilities: every
/// execution dimension lives here inside the descriptor.</summary>
internal sealed class CapabilitiesWire
{
    /// <summary>
    /// These attributes pin the JSON names to camelCase whatever naming policy the serializer
    /// options set, so renaming a property here leaves the wire shape unchanged.
    /// </summary>
    [JsonPropertyName("transcripts")] public bool Transcripts { get; set; }
    [JsonPropertyName("sessionResumption")] public bool SessionResumption { get; set; }
    [JsonPropertyName("midSessionTargetChange")] public bool MidSessionTargetChange { get; set; }
    [JsonPropertyName("maxConnectionSeconds")] public int? MaxConnectionSeconds { get; set; }
    [JsonPropertyName("silenceTimeoutSeconds")] public int? SilenceTimeoutSeconds { get; set; }
    [JsonPropertyName("voiceSelection")] public string VoiceSelection { get; set; } = default!;
    [JsonPropertyName("emitsAudio")] public bool EmitsAudio { get; set; }
}

/// <summary>The usage block.</summary>
internal sealed class UsageWire
{
    /// <summary>
    /// MinutesUsed defaults to 0 when absent; the limit and state are nullable, so absence is
    /// distinguishable from zero there.
    /// </summary>
    public double MinutesUsed { get; set; }
    public double? SoftLimitMinutes { get; set; }
    public string? State { get; set; }
}

/// <summary>The advisory budget summary: Minutes maps the
/// remaining credit-dollar balance through the configured cost-per-minute,
/// null when the state enforces nothing or the rate is unconfigured;
/// StopsAtZero is true only under hard_cap.</summary>
internal sealed class MinutesLeftWire
{
    /// <summary>
    /// Null is distinct from 0: null means no figure, while 0 with StopsAtZero true means the
    /// budget is spent.
    /// </summary>
    public double? Minutes { get; set; }
    public bool StopsAtZero { get; set; }
    public string Basis { get; set; } = default!;
}


internal sealed class VoiceCapabilitiesWire
{
    /// <summary>
    /// Null when the response omits the list, which is distinct from an empty list.
    /// </summary>
    public List<string>? Voices { get; set; }
}

/// <summary>A client session's own metering: the caller's identity,
/// tenant, usage counters and minutes left —
/// mint-class gate, counters only (never call/chat bodies).</summary>
internal sealed class MeResponseWire
{
    public MeUserWire User { get; set; } = default!;
    public MeTenantWire Tenant { get; set; } = default!;
    public UsageWire Usage { get; set; } = default!;
    public MinutesLeftWire MinutesLeft { get; set; } = default!;
    public TranscriptPolicyWire? TranscriptPolicy { get; set; }
    public UsageSharingWire? UsageSharing { get; set; }
}

/// <summary>The member's sharing posture restated: until is the ISO UTC
/// instant sharing ends (null ⇒ indefinite) —
/// the client renders its floating banner from mint and /me responses in
/// either modality.</summary>
internal sealed class UsageSharingWire
{
    /// <summary>
    /// A string, not a DateTimeOffset, so the caller parses the instant; null means sharing has no
    /// end.
    /// </summary>
    public string? Until { get; set; }
}

/// <summary>One usage-event notice: carrier of
/// all six kinds; unknown kind forward-compatibly ignored client-side. The two
/// *Throttled kinds are provider-sourced per-leg verdicts with their own
/// Code.</summary>
internal sealed class UsageEventWire
{
    /// <summary>
    /// Names are pinned by attribute for the same reason as CapabilitiesWire; a new field added
    /// without the attribute follows the serializer's naming policy instead.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = default!;
    /// <summary>
    /// A long rather than an int, so the sender's full count fits. The unit is not stated in this
    /// type.
    /// </summary>
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("callTraceId")] public string? CallTraceId { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("provider")] public string? Provider { get; set; }
    [JsonPropertyName("leg")] public string? Leg { get; set; }
    [JsonPropertyName("terminal")] public bool? Terminal { get; set; }
    [JsonPropertyName("durationMs")] public int? DurationMs { get; set; }
    [JsonPropertyName("attempt")] public int? Attempt { get; set; }
    [JsonPropertyName("windowsError")] public int? WindowsError { get; set; }
    /// <summary>
    /// The long counters allow totals past int range; the nullable types let an omitted counter
    /// read as null rather than zero.
    /// </summary>
    [JsonPropertyName("underruns")] public long? Underruns { get; set; }
    [JsonPropertyName("overruns")] public long? Overruns { get; set; }
    [JsonPropertyName("droppedFrames")] public long? DroppedFrames { get; set; }
    [JsonPropertyName("samples")] public int? Samples { get; set; }
    [JsonPropertyName("p50Ms")] public int? P50Ms { get; set; }
    [JsonPropertyName("p95Ms")] public int? P95Ms { get; set; }
    [JsonPropertyName("p99Ms")] public int? P99Ms { get; set; }
    [JsonPropertyName("passed")] public int? Passed { get; set; }
    [JsonPropertyName("warned")] public int? Warned { get; set; }
    [JsonPropertyName("failed")] public int? Failed { get; set; }
}

/// <summary>The service's structured error body: the common
/// failure envelope, also the discrete API's carrier for the errors a
/// degradation attaches details to (device_absent, budget_exhausted).</summary>
internal sealed class ErrorEnvelopeWire
{
    /// <summary>
    /// The default! initializer only silences nullable warnings. A body with no "error" member
    /// still deserializes, leaving this null.
    /// </summary>
    public ErrorBodyWire Error { get; set; } = default!;
}

internal sealed class ErrorBodyWire
{
    /// <summary>
    /// Also non-null only by declaration; a malformed error body can leave Code null.
    /// </summary>
    public string Code { get; set; } = default!;
    public string? Message { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so each error code can carry its own details shape; readers must
    /// check ValueKind before reading members, and null means the field was absent.
    /// </summary>
    public System.Text.Json.JsonElement? Details { get; set; }
}

/// <summary>One leg's audio format as the descriptor names it; the client reads the encoding and
/// the rate and fixes the channel count itself.</summary>
internal sealed class AudioFormatWire
{
    public string? Encoding { get; set; }
    public int SampleRate { get; set; }
}

/// <summary>The signed-in user of a /me answer.</summary>
internal sealed class MeUserWire
{
    public string? Id { get; set; }
    public string? Email { get; set; }
    public string? Role { get; set; }
}

/// <summary>The tenant of a /me answer.</summary>
internal sealed class MeTenantWire
{
    public string? Name { get; set; }
}

/// <summary>A batch of telemetry records for v1/telemetry.</summary>
internal sealed class TelemetryBatchWire
{
    public string Platform { get; set; } = default!;
    public List<TelemetryEventWire> Events { get; set; } = [];
}

/// <summary>One telemetry record: its name, its instant in epoch milliseconds, the call it
/// belongs to and its code.</summary>
internal sealed class TelemetryEventWire
{
    public string Name { get; set; } = default!;
    public long Ts { get; set; }
    public string? CallTraceId { get; set; }
    public string? Code { get; set; }
}

/// <summary>A batch of shared usage events for v1/telemetry/desktop.</summary>
internal sealed class UsageBatchWire
{
    public string UserId { get; set; } = default!;
    public string? DriverVersion { get; set; }
    public List<UsageEventWire> Events { get; set; } = [];
}
