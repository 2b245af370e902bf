using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zenralix.Core;

namespace Zenralix.Api;

/// <summary>
/// IMiddlewareClient against the translation middleware, on the named desktop http client.
/// Every request goes out under the session's bearer; a 401 answer is answered exactly once
/// with a fresh token.
/// </summary>
public sealed partial class MiddlewareClient : IMiddlewareClient
{
    /// <summary>The HttpClient name the registry and the injected http-client factory agree on.</summary>
    public const string HttpClientName = "zenralix-middleware";
    /// <summary>The returned-audio format requested when the mint request names none.</summary>
    public const string DefaultTargetMediaContentType = "audio/pcm;encoding=s16le;rate=24000";

    /// <summary>The telemetry event name for entering a secure pause.</summary>
    public const string SecurePauseEntered = "secure_pause.entered";
    /// <summary>The telemetry event name for leaving a secure pause.</summary>
    public const string SecurePauseExited = "secure_pause.exited";

    /// <summary>The platform marker the middleware's desktop caller gate requires.</summary>
    private const string PlatformHeader = "x-zenralix-platform";
    /// <summary>The platform value the session and telemetry routes accept.</summary>
    private const string PlatformValue = "windows-desktop";
    /// <summary>The call trace id the desktop stamps on middleware requests that belong to a call.</summary>
    private const string TraceIdHeader = "x-zenralix-trace-id";
    /// <summary>The installed desktop version the desktop caller gate can compare floors against.</summary>
    private const string DesktopVersionHeader = "x-zenralix-desktop-version";
    /// <summary>The heartbeat and proof-of-life refusals that mean this device no longer holds the leg here.</summary>
    private static readonly HashSet<string> HoldsNoLegCodes = new(StringComparer.Ordinal)
    {
        "user_deprovisioned",
        "user_inactive",
        "tenant_suspended",
        "tenant_closed",
    };
    /// <summary>The biggest duration the contract allows on an end call (24 hours).</summary>
    private const int MaxEndDurationSeconds = 86400;
    /// <summary>The single channel count every mapped audio format carries.</summary>
    private const int AssumedChannels = 1;
    /// <summary>The capture format sent when the mint request names none.</summary>
    public static readonly string DefaultSourceMediaContentType =
        $"audio/pcm;encoding=s16le;rate={AssumedSampleRateHz}";
    /// <summary>The longest a best-effort leg call may take before it is abandoned.</summary>
    private static readonly TimeSpan BestEffortTimeout = TimeSpan.FromSeconds(8);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAccessTokenProvider _tokens;
    private readonly IMiddlewareOptions _options;
    private readonly ILogger<MiddlewareClient> _logger;

    /// <summary>
    /// Create a client over the desktop's named http client and the sign-in's token source.
    /// </summary>
    public MiddlewareClient(
        IHttpClientFactory httpClientFactory,
        IAccessTokenProvider tokens,
        IMiddlewareOptions options,
        ILogger<MiddlewareClient>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _tokens = tokens;
        _options = options;
        _logger = logger ?? NullLogger<MiddlewareClient>.Instance;
    }

    /// <inheritdoc />
    public async Task<MintResult> MintAsync(MintRequest request, CancellationToken ct)
    {
        var origin = AssertBase();
        var body = Serialize(ToWire(request), MiddlewareJson.Default.MintRequestWire);
        using var response = await SendAsync(origin, HttpMethod.Post, "v1/sessions", body, request.CallId, ct)
            .ConfigureAwait(false);
        return await ReadMintAsync(response, isRotate: false, replacing: null, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SessionProbeResult> ProbeSessionAsync(MintRequest request, CancellationToken ct)
    {
        var origin = AssertBase();
        var wire = ToWire(request);
        wire.Probe = true;
        var body = Serialize(wire, MiddlewareJson.Default.MintRequestWire);
        using var response = await SendAsync(origin, HttpMethod.Post, "v1/sessions", body, request.CallId, ct)
            .ConfigureAwait(false);
        await ThrowIfNotSuccessAsync(response, ct).ConfigureAwait(false);
        var answer = await ReadJsonAsync(response, MiddlewareJson.Default.ProbeResponseWire, ct)
            .ConfigureAwait(false)
            ?? throw Incomplete(isRotate: false, "answered the probe with no body");
        // Probe is checked with != true, so both false and an absent flag count as a service that
        // opened a real session.
        if (answer.Probe != true)
        {
            // A service without probe support opens the session itself; the probe must close it
            // before moving on, leaving no live leg behind.
            if (string.IsNullOrEmpty(answer.SessionId))
            {
                throw Incomplete(isRotate: false, "carried no session id");
            }
            // The session was opened only to answer the probe, so it is ended at once with zero
            // duration. EndAsync never throws, so a failed end does not fail the probe.
            await EndAsync(answer.SessionId, 0, "client_end").ConfigureAwait(false);
        }
        return new SessionProbeResult
        {
            Provider = answer.Provider?.Provider,
            Transport = answer.Provider?.Transport,
        };
    }

    /// <inheritdoc />
    public async Task<MintResult> RotateAsync(string sessionId, CancellationToken ct)
    {
        var origin = AssertBase();
        using var response = await SendAsync(origin, HttpMethod.Post, SessionPath(sessionId, "rotate"), null, null, ct)
            .ConfigureAwait(false);
        return await ReadMintAsync(response, isRotate: true, replacing: sessionId, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<MintResult> ReconnectAsync(string sessionId, string? lastToken, CancellationToken ct)
    {
        var origin = AssertBase();
        var body = Serialize(new ReconnectWire { LastToken = lastToken }, MiddlewareJson.Default.ReconnectWire);
        using var response = await SendAsync(origin, HttpMethod.Post, SessionPath(sessionId, "reconnect"), body, null, ct)
            .ConfigureAwait(false);
        return await ReadMintAsync(response, isRotate: false, replacing: sessionId, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<HeartbeatAnswer> HeartbeatAsync(
        string sessionId,
        string? detectedLanguage,
        SessionQuality? quality)
    {
        try
        {
            // An empty session id returns Unknown without a request, because SessionPath would
            // otherwise build "v1/sessions//heartbeat".
            if (string.IsNullOrEmpty(sessionId))
            {
                return HeartbeatAnswer.Unknown;
            }
            var origin = AssertBase();
            var body = Serialize(
                new HeartbeatWire
                {
                    DetectedSourceLanguage = string.IsNullOrWhiteSpace(detectedLanguage) ? null : detectedLanguage,
                    Quality = ToWire(quality),
                },
                MiddlewareJson.Default.HeartbeatWire);
            // The 8-second timeout is the only cancellation here. Heartbeats take no caller token,
            // so a heartbeat cannot outlive its tick by more than this.
            using var cts = new CancellationTokenSource(BestEffortTimeout);
            using var response = await SendAsync(
                    origin, HttpMethod.Post, SessionPath(sessionId, "heartbeat"), body, null, cts.Token)
                .ConfigureAwait(false);
            return await ReadLivenessAsync(response, sessionId, "heartbeat", cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Unverified for this tick — the next tick reads its own answer — but recorded at debug.
            _logger.LogDebug(
                ex, "heartbeat failed for {SessionId}; the next tick is the retry", sessionId);
            return HeartbeatAnswer.Unknown;
        }
    }

    /// <inheritdoc />
    public async Task<HeartbeatAnswer> ProveAliveAsync(string sessionId)
    {
        try
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return HeartbeatAnswer.Unknown;
            }
            var origin = AssertBase();
            using var cts = new CancellationTokenSource(BestEffortTimeout);
            // No JSON body at all.
            using var response = await SendAsync(
                    origin, HttpMethod.Post, SessionPath(sessionId, "alive"), null, null, cts.Token)
                .ConfigureAwait(false);
            return await ReadLivenessAsync(response, sessionId, "proof of life", cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "proof of life failed for {SessionId}", sessionId);
            return HeartbeatAnswer.Unknown;
        }
    }

    /// <summary>
    /// The shared answer-reader for the heartbeat and proof-of-life legs: a body carrying live
    /// reads as that value; a 403 carrying one of the holds-no-leg codes is the leg revoked — Ended;
    /// every other answer (including 404 and 5xx) is Unknown.
    /// </summary>
    private async Task<HeartbeatAnswer> ReadLivenessAsync(
        HttpResponseMessage response, string sessionId, string what, CancellationToken ct)
    {
        // Only a 403 carrying a recognised code ends the leg. Any other failure, including a 404,
        // must not end a live call on a transient or ambiguous answer.
        if (!response.IsSuccessStatusCode)
        {
            // A 403 with a holds-no-leg code is the middleware's notice that this device's leg ended.
            // Everything else is ambiguous and stays Unknown.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // A 403 body that cannot be parsed throws here. The heartbeat and proof-of-life
                // callers catch that and report Unknown.
                var refusal = await response.Content
                    .ReadFromJsonAsync(MiddlewareJson.Default.ErrorEnvelopeWire, ct)
                    .ConfigureAwait(false);
                if (refusal?.Error?.Code is { } code && HoldsNoLegCodes.Contains(code))
                {
                    _logger.LogInformation(
                        "{What} for {SessionId} refused with {Code}; the leg ends", what, sessionId, code);
                    return HeartbeatAnswer.Ended;
                }
            }
            _logger.LogDebug("{What} for {SessionId} answered {Status}", what, sessionId, (int)response.StatusCode);
            return HeartbeatAnswer.Unknown;
        }
        var wire = await response.Content
            .ReadFromJsonAsync(MiddlewareJson.Default.HeartbeatResponseWire, ct)
            .ConfigureAwait(false);
        // A success body without live, or with no body at all, reads as Unknown rather than Live.
        // Silence is not taken as proof the leg holds.
        return wire?.Live switch
        {
            true => HeartbeatAnswer.Live,
            false => HeartbeatAnswer.Ended,
            null => HeartbeatAnswer.Unknown,
        };
    }

    /// <inheritdoc />
    public async Task EndAsync(string sessionId, double durationSeconds, string reason)
    {
        try
        {
            // An empty id is a no-op, so callers can end unconditionally without checking whether
            // a session was ever opened.
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }
            var origin = AssertBase();
            var body = Serialize(
                new EndWire { DurationSeconds = ClampDuration(durationSeconds), Reason = NormalizeEndReason(reason) },
                MiddlewareJson.Default.EndWire);
            // End is best-effort with its own 8-second bound, and it swallows every failure. That
            // makes it safe to call from failure paths such as EndRefusedAsync.
            using var cts = new CancellationTokenSource(BestEffortTimeout);
            using var response = await SendAsync(
                    origin, HttpMethod.Post, SessionPath(sessionId, "end"), body, null, cts.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("end for {SessionId} answered {Status}", sessionId, (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // The middleware's sweeper reclaims any leg left exactly this way.
            _logger.LogDebug(ex, "end failed for {SessionId}; the sweeper will reclaim it", sessionId);
        }
    }

    /// <inheritdoc />
    public async Task ReportSecurePauseAsync(string? callId, bool entered, string? reason, DateTimeOffset at)
    {
        try
        {
            var origin = AssertBase();
            // A call id that fails TraceIdPattern is dropped from both the event and the header,
            // so the telemetry record still goes out without it.
            var trace = callId is not null && TraceIdPattern().IsMatch(callId) ? callId : null;
            var body = Serialize(
                new TelemetryBatchWire
                {
                    Platform = PlatformValue,
                    Events =
                    [
                        new TelemetryEventWire
                        {
                            Name = entered
                                ? SecurePauseEntered
                                : SecurePauseExited,
                            Ts = at.ToUnixTimeMilliseconds(),
                            CallTraceId = trace,
                            Code = reason,
                        },
                    ],
                },
                MiddlewareJson.Default.TelemetryBatchWire);
            using var cts = new CancellationTokenSource(BestEffortTimeout);
            using var response = await SendAsync(
                    origin, HttpMethod.Post, "v1/telemetry", body, trace, cts.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug(
                    "secure pause record for {CallId} answered {Status}", callId, (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "secure pause record failed for {CallId}", callId);
        }
    }

    /// <summary>The outbound usage telemetry route.</summary>
    private const string TelemetryRouteDesktop = "v1/telemetry/desktop";

    /// <inheritdoc />
    public async Task ShareUsageAsync(UsageShareBatch batch, string? driverVersion, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // An empty batch sends nothing and succeeds.
        if (batch.Events.Count == 0)
        {
            return;
        }
        var origin = AssertBase();
        var body = Serialize(
            new UsageBatchWire
            {
                UserId = batch.UserId,
                DriverVersion = UsageToken(driverVersion),
                Events = batch.Events.Select(ToUsageEventWire).ToList(),
            },
            MiddlewareJson.Default.UsageBatchWire);
        // The linked source honours both the caller's cancellation and the 8-second ceiling,
        // whichever fires first. Unlike the other best-effort legs, a failure here is thrown to
        // the caller.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(BestEffortTimeout);
        using var response = await SendAsync(origin, HttpMethod.Post, TelemetryRouteDesktop, body, null, cts.Token)
            .ConfigureAwait(false);
        await ThrowIfNotSuccessAsync(response, cts.Token).ConfigureAwait(false);
    }

    /// <summary>One shared usage event to its wire shape: the closed vocabulary names, epoch
    /// milliseconds, and every composition count held inside the contract's closed range.</summary>
    private static UsageEventWire ToUsageEventWire(SharedUsageEvent shared)
    {
        var value = shared.Event;
        return new UsageEventWire
        {
            Kind = ZenralixEventNames.Wire(value.Kind),
            At = value.At.ToUnixTimeMilliseconds(),
            CallTraceId = shared.CallId is { } trace && TraceIdPattern().IsMatch(trace) ? trace : null,
            Code = value.Code,
            Provider = value.Provider,
            // The closed vocabulary's own two words, never the C# member names.
            Leg = value.Leg switch
            {
                Direction.Incoming => "incoming",
                Direction.Outgoing => "outgoing",
                _ => null,
            },
            Terminal = value.Terminal,
            DurationMs = value.DurationMs,
            Attempt = value.Attempt,
            WindowsError = value.WindowsError,
            Underruns = UsageCount(value.Underruns),
            Overruns = UsageCount(value.Overruns),
            DroppedFrames = UsageCount(value.DroppedFrames),
            Samples = value.Samples,
            P50Ms = value.P50Ms,
            P95Ms = value.P95Ms,
            P99Ms = value.P99Ms,
            Passed = value.Passed,
            Warned = value.Warned,
            Failed = value.Failed,
        };
    }

    /// <summary>
    /// A composition count held inside the contract's closed range, so the outbound body never
    /// carries a number the middleware rejects as out of range.
    /// </summary>
    private static long? UsageCount(long? value) => value is { } count
        ? Math.Clamp(count, 0, MaxUsageCount)
        : null;

    /// <summary>The contract's largest safe whole number — the ceiling on every usage count.</summary>
    private const long MaxUsageCount = 9_007_199_254_740_991;

    /// <summary>
    /// The driver version the header accepts — a short lower-case token; a value outside it is
    /// simply not sent.
    /// </summary>
    private static string? UsageToken(string? value) =>
        value is { Length: > 0 and <= 40 }
        && value.ToLowerInvariant() is var text
        && text.All(ch => ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '-' or '_')
            ? text
            : null;

    /// <inheritdoc />
    public async Task<VoiceCapabilitiesView> VoiceCapabilitiesAsync(CancellationToken ct)
    {
        var origin = AssertBase();
        using var response = await SendAsync(
                origin, HttpMethod.Get, "v1/me/voice-capabilities", null, null, ct)
            .ConfigureAwait(false);
        // A 404 is checked before ThrowIfNotSuccessAsync, since that method would otherwise turn
        // it into a not_found failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A middleware predating the route gets the default voice ids.
            return new VoiceCapabilitiesView { Voices = ["female", "male"] };
        }
        await ThrowIfNotSuccessAsync(response, ct).ConfigureAwait(false);
        var wire = await ReadJsonAsync(response, MiddlewareJson.Default.VoiceCapabilitiesWire, ct)
            .ConfigureAwait(false);
        return new VoiceCapabilitiesView
        {
            Voices = wire?.Voices ?? ["female", "male"],
        };
    }

    /// <inheritdoc />
    public async Task<TerminologyState?> WorkspaceTerminologyAsync(CancellationToken ct)
    {
        var origin = AssertBase();
        using var response = await SendAsync(origin, HttpMethod.Get, "v1/me/workspace", null, null, ct)
            .ConfigureAwait(false);
        // A 404 here returns null, meaning there is no terminology object, which is distinct from
        // an empty one.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A middleware predating the route serves no terminology object at all.
            return null;
        }
        await ThrowIfNotSuccessAsync(response, ct).ConfigureAwait(false);
        var wire = await ReadJsonAsync(response, MiddlewareJson.Default.WorkspaceWire, ct).ConfigureAwait(false);
        return MapTerminology(wire);
    }

    /// <summary>The wire terminology object onto the desk's state; absent counts read as zero and absent flags as true.</summary>
    internal static TerminologyState? MapTerminology(WorkspaceWire? wire) => wire?.Terminology is not { } terminology
        ? null
        : new TerminologyState
        {
            Name = terminology.Name ?? string.Empty,
            GlossaryTerms = Math.Max(0, terminology.GlossaryTerms ?? 0),
            SpokenTerms = Math.Max(0, terminology.SpokenTerms ?? 0),
            Pairs = terminology.Pairs?.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray() ?? [],
            Applied = terminology.Applied ?? true,
            Synced = terminology.Synced ?? true,
            Linked = terminology.LinkedGlossaries?
                .Where(l => !string.IsNullOrWhiteSpace(l.Name))
                .Select(l => new LinkedGlossaryState(l.Name!, l.Pairs?.ToArray() ?? []))
                .ToArray() ?? [],
        };

    /// <inheritdoc />
    public async Task<AccountView> MeAsync(CancellationToken ct)
    {
        var origin = AssertBase();
        using var response = await SendAsync(origin, HttpMethod.Get, "v1/me", null, null, ct).ConfigureAwait(false);
        await ThrowIfNotSuccessAsync(response, ct).ConfigureAwait(false);
        var wire = await ReadJsonAsync(response, MiddlewareJson.Default.MeResponseWire, ct).ConfigureAwait(false);
        var user = wire?.User;
        // An account answer without a user is refused as bad_response. Missing id, email or role
        // on a present user read as empty strings instead.
        if (user is null)
        {
            throw new MiddlewareException("bad_response", "The account response carried no user", null, false);
        }
        return new AccountView
        {
            UserId = user.Id ?? string.Empty,
            Email = user.Email ?? string.Empty,
            Role = user.Role ?? string.Empty,
            TenantName = wire?.Tenant?.Name,
            Usage = ToUsage(wire?.Usage, wire?.MinutesLeft),
            TranscriptPolicy = ToTranscriptPolicy(wire?.TranscriptPolicy),
            UsageSharing = UsageSharing.FromWire(wire?.UsageSharing?.Until),
        };
    }

    // --- HTTP plumbing ----------------------------------------------------------

    /// <summary>
    /// The middleware base URL, checked against the allowed hosts.
    /// </summary>
    private Uri AssertBase() => AllowedHost.AssertAllowedBase(_options.BaseUrl, "Translation service");

    /// <summary>
    /// Send one request under a valid access token; the FIRST 401 answer buys exactly one retry
    /// under a freshly refreshed one, and that answer is returned whatever it is. The caller owns
    /// (and disposes) the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Uri origin,
        HttpMethod method,
        string relativePath,
        byte[]? body,
        string? traceId,
        CancellationToken ct)
    {
        var token = await _tokens.GetAccessTokenAsync(ct).ConfigureAwait(false);
        // With no cached token, a refresh happens before the first send. That avoids spending the
        // single retry on a 401 that was certain to come.
        if (string.IsNullOrEmpty(token))
        {
            token = await _tokens.RefreshAccessTokenAsync(origin, ct).ConfigureAwait(false);
        }
        // The first attempt may go out under a token that looks valid but is stale. A 401 on it is
        // the signal to refresh.
        var first = await SendOnceAsync(origin, method, relativePath, body, traceId, token, ct).ConfigureAwait(false);
        if (first.StatusCode != HttpStatusCode.Unauthorized)
        {
            return first;
        }
        // The 401 response is disposed before the retry, because the caller only ever receives and
        // disposes the response that gets returned.
        first.Dispose();
        var refreshed = await _tokens.RefreshAccessTokenAsync(origin, ct).ConfigureAwait(false);
        // There is exactly one retry. A second 401 goes back to the caller unchanged and is never
        // refreshed again, so a refused token cannot start a loop.
        return await SendOnceAsync(origin, method, relativePath, body, traceId, refreshed, ct).ConfigureAwait(false);
    }

    /// <summary>One send under one fixed token on the desktop's named HttpClient, through the shared middleware-send wrapper.</summary>
    private async Task<HttpResponseMessage> SendOnceAsync(
        Uri origin,
        HttpMethod method,
        string relativePath,
        byte[]? body,
        string? traceId,
        string? token,
        CancellationToken ct)
    {
        // A relativePath with no leading slash resolves under the origin's path only when the base
        // URL ends in "/". Without it, the last path segment of the base is replaced.
        using var request = new HttpRequestMessage(method, new Uri(origin, relativePath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The desktop marker the middleware's caller gate admits.
        request.Headers.TryAddWithoutValidation(PlatformHeader, PlatformValue);
        // A version outside VersionPattern is left off the request rather than sent malformed. An
        // example of a value that passes is "1.4.2-beta+7".
        if (_options.DesktopVersion is { } version && VersionPattern().IsMatch(version))
        {
            request.Headers.TryAddWithoutValidation(DesktopVersionHeader, version);
        }
        // The call's own trace on every request that belongs to it.
        if (traceId is not null && TraceIdPattern().IsMatch(traceId))
        {
            request.Headers.TryAddWithoutValidation(TraceIdHeader, traceId);
        }
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        // A client is taken from the factory on every send. The factory owns the handler lifetime,
        // so this client never caches or disposes an HttpClient.
        var client = _httpClientFactory.CreateClient(HttpClientName);
        return await DesktopHttp.SendToServiceAsync(client, request, ct).ConfigureAwait(false);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Za-z0-9_-]{1,64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TraceIdPattern();

    /// <summary>The desktop version shape the middleware's desktop caller gate accepts.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[0-9A-Za-z.+-]{1,32}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex VersionPattern();

    /// <summary>The relative route of one session action, with the session id escaped.</summary>
    private static string SessionPath(string sessionId, string suffix) =>
        "v1/sessions/" + Uri.EscapeDataString(sessionId) + "/" + suffix;

    /// <summary>
    /// One successful mint or rotate answer mapped to the session port's result: the provider
    /// descriptor, the capture format and heartbeat interval, the billing usage and the
    /// saved-transcript policy; anything the contract requires but the body lacks fails closed.
    /// </summary>
    private async Task<MintResult> ReadMintAsync(
        HttpResponseMessage response, bool isRotate, string? replacing, CancellationToken ct)
    {
        await ThrowIfNotSuccessAsync(response, ct).ConfigureAwait(false);
        MintResponseWire? wire;
        try
        {
            wire = await ReadJsonAsync(response, MiddlewareJson.Default.MintResponseWire, ct).ConfigureAwait(false);
        }
        catch (MiddlewareException ex)
        {
            // Only a body the parser could not read is worth salvaging a session id from. A
            // transport or IO failure while reading leaves nothing to parse, so it skips straight
            // to the rethrow.
            if (ex.InnerException is JsonException or NotSupportedException)
            {
                // A body this parser cannot read may still name a session the middleware opened;
                // that session is reclaimed like any other this client cannot use.
                var salvaged = await SessionIdOfAsync(response).ConfigureAwait(false);
                await EndRefusedAsync(salvaged, replacing).ConfigureAwait(false);
            }
            // A rotate failure is always reported as rotate_incomplete, marked terminal. Callers
            // can then tell a failed rotation apart from a failed first mint.
            if (isRotate)
            {
                throw new MiddlewareException("rotate_incomplete", ex.Message, ex.InnerException, true);
            }
            throw;
        }
        try
        {
            return MapMint(wire, isRotate);
        }
        catch (Exception ex)
        {
            // Mapping failed after a good parse, so the body's session id is known and that
            // session is ended rather than left open on the service.
            var salvaged = wire?.SessionId;
            await EndRefusedAsync(salvaged, replacing).ConfigureAwait(false);
            // Incomplete has already produced rotate_incomplete for a rotate. Wrapping it again
            // would bury the specific message under the generic one.
            if (isRotate && ex is not MiddlewareException { Code: "rotate_incomplete" })
            {
                throw new MiddlewareException(
                    "rotate_incomplete",
                    "The translation service returned a rotation this build cannot use",
                    ex,
                    true);
            }
            throw;
        }
    }

    /// <summary>
    /// A session whose answer this client refuses is never adopted, so it is ended on the way out.
    /// The caller's own session is never ended this way: its leg is theirs to keep.
    /// </summary>
    private async Task EndRefusedAsync(string? sessionId, string? replacing)
    {
        if (string.IsNullOrEmpty(sessionId) || string.Equals(sessionId, replacing, StringComparison.Ordinal))
        {
            return;
        }
        _logger.LogWarning(
            "the translation service answered session {SessionId} in a form this build cannot use; it is ended",
            sessionId);
        await EndAsync(sessionId, 0, "error").ConfigureAwait(false);
    }

    /// <summary>The body's session_id of a JSON object carrying it, or null from anything else.</summary>
    private static async Task<string?> SessionIdOfAsync(HttpResponseMessage response)
    {
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("session_id", out var id)
                && id.ValueKind == JsonValueKind.String
                    ? id.GetString()
                    : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException
            or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The mint/rotate wire body onto the port's result; every missing required field fails
    /// closed as an incomplete session.
    /// </summary>
    private static MintResult MapMint(MintResponseWire? wire, bool isRotate)
    {
        // Any missing required field throws Incomplete. ReadMintAsync then ends the session if the
        // body named one, so a half-described session is never kept.
        if (wire is null || string.IsNullOrEmpty(wire.SessionId))
        {
            throw Incomplete(isRotate, "carried no session id");
        }
        if (wire.Provider is null)
        {
            throw Incomplete(isRotate, "carried no provider descriptor");
        }
        var provider = MapDescriptor(wire.Provider, isRotate);
        var applied = wire.AppliedConfig;
        if (applied is null
            || string.IsNullOrEmpty(applied.SourceMediaContentType)
            || string.IsNullOrEmpty(applied.OutputMode))
        {
            throw Incomplete(isRotate, "carried no applied configuration");
        }
        var constraints = wire.Constraints;
        // A heartbeat interval of zero or less is treated as missing, since the caller's heartbeat
        // loop needs a positive period.
        if (constraints is null || constraints.HeartbeatSeconds <= 0)
        {
            throw Incomplete(isRotate, "carried no heartbeat interval");
        }
        return new MintResult
        {
            SessionId = wire.SessionId,
            Provider = provider,
            AppliedConfig = new AppliedConfig
            {
                TargetLanguages = applied.TargetLanguages ?? [],
                SourceMediaContentType = applied.SourceMediaContentType,
                OutputMode = applied.OutputMode,
                PoolCapped = applied.PoolCapped,
            },
            Constraints = new Constraints
            {
                HeartbeatSeconds = constraints.HeartbeatSeconds,
                IdleStopMinutes = constraints.IdleStopMinutes is > 0 ? constraints.IdleStopMinutes : null,
                MaxLegSeconds = constraints.MaxLegSeconds is > 0 ? constraints.MaxLegSeconds : null,
                CallerNotice = constraints.CallerNotice,
            },
            Usage = ToUsage(wire.Usage, wire.MinutesLeft),
            TranscriptPolicy = ToTranscriptPolicy(wire.TranscriptPolicy),
        };
    }

    /// <summary>
    /// The wire descriptor onto the session port's flat model. It fails closed on any required
    /// part the transport would otherwise trip on later: a websocket leg without a URL and a usable
    /// credential, or a webrtc leg without its negotiation endpoint.
    /// </summary>
    private static ProviderDescriptor MapDescriptor(ProviderDescriptorWire wire, bool isRotate)
    {
        var provider = wire.Provider;
        var transport = wire.Transport;
        var capabilities = wire.Capabilities;
        var input = wire.InputFormat;
        var output = wire.OutputFormat;
        if (string.IsNullOrEmpty(provider)
            || string.IsNullOrEmpty(transport)
            || capabilities is null
            || input is null
            || output is null)
        {
            throw Incomplete(isRotate, "carried an incomplete provider descriptor");
        }
        var credential = wire.Credential;
        if (transport == "websocket")
        {
            // An omitted credential, or an empty one the URL does not carry either, fails closed.
            if (string.IsNullOrEmpty(wire.Url) || credential is null)
            {
                throw Incomplete(isRotate, "described a WebSocket session with no URL or credential");
            }
            // An empty credential value is accepted only when it is query-placed and the URL
            // already names that parameter with a non-empty value.
            if (string.IsNullOrEmpty(credential.Value) && !UrlCarries(wire.Url, credential))
            {
                throw Incomplete(
                    isRotate, "described a WebSocket session with an empty credential its URL does not carry");
            }
        }
        // A webrtc leg needs both a negotiation URL and a client secret. Any other transport value
        // passes without transport-specific checks.
        if (transport == "webrtc"
            && (string.IsNullOrEmpty(wire.NegotiationUrl) || string.IsNullOrEmpty(wire.ClientSecret)))
        {
            throw Incomplete(isRotate, "described a WebRTC session with no negotiation endpoint");
        }
        return new ProviderDescriptor
        {
            Provider = provider,
            Transport = transport,
            Capabilities = new Core.ProviderCapabilities
            {
                Transcripts = capabilities.Transcripts,
                SessionResumption = capabilities.SessionResumption,
                MidSessionTargetChange = capabilities.MidSessionTargetChange,
                MaxConnectionSeconds = capabilities.MaxConnectionSeconds,
                SilenceTimeoutSeconds = capabilities.SilenceTimeoutSeconds,
                VoiceSelection = capabilities.VoiceSelection ?? "unknown",
                EmitsAudio = capabilities.EmitsAudio,
            },
            InputFormat = ToAudioFormat(input),
            OutputFormat = ToAudioFormat(output),
            SessionId = wire.SessionId,
            Url = wire.Url,
            Credential = credential is null
                ? null
                : new CredentialDto
                {
                    Placement = credential.Placement ?? string.Empty,
                    Parameter = credential.Parameter ?? string.Empty,
                    Value = credential.Value ?? string.Empty,
                },
            NegotiationUrl = wire.NegotiationUrl,
            ClientSecret = wire.ClientSecret,
        };
    }

    /// <summary>
    /// Whether an absolute URL carries the credential as the named query parameter — the
    /// query-placement form of a websocket session.
    /// </summary>
    private static bool UrlCarries(string url, CredentialWire credential)
    {
        if (!string.Equals(credential.Placement, "query", StringComparison.Ordinal)
            || string.IsNullOrEmpty(credential.Parameter)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        // Only the parameter name is unescaped and compared. A pair like "key=" or "=x" does not
        // count, because the value or the name is empty.
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var equals = pair.IndexOf('=', StringComparison.Ordinal);
            if (equals > 0 && equals < pair.Length - 1
                && string.Equals(
                    Uri.UnescapeDataString(pair[..equals]), credential.Parameter, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>One wire audio format onto the dto; the contract's single channel is the fixed value 1.</summary>
    private static AudioFormatDto ToAudioFormat(AudioFormatWire wire) => new()
    {
        Encoding = wire.Encoding ?? string.Empty,
        SampleRate = wire.SampleRate,
        Channels = AssumedChannels,
    };

    /// <summary>
    /// The wire transcript policy rounded into the domain decision — and an ABSENT value into
    /// Unread (fail closed: absence is not permission).
    /// </summary>
    private static Zenralix.Core.TranscriptPolicy ToTranscriptPolicy(TranscriptPolicyWire? wire)
        => wire is null
            ? Zenralix.Core.TranscriptPolicy.Unread
            : Zenralix.Core.TranscriptPolicy.FromWire(wire.Saving, wire.Visibility);

    /// <summary>The wire usage summary onto the domain model, or null when the body carries none.</summary>
    private static UsageSummary? ToUsage(UsageWire? wire, MinutesLeftWire? left) =>
        wire is null
            ? null
            : new UsageSummary
            {
                MinutesUsed = wire.MinutesUsed,
                SoftLimitMinutes = wire.SoftLimitMinutes,
                MinutesLeft = left?.Minutes,
                StopsAtZero = left?.StopsAtZero ?? false,
                MinutesBasis = left?.Basis,
            };

    /// <summary>The single "body missing a required part" failure of the mint/rotate answers.</summary>
    private static MiddlewareException Incomplete(bool isRotate, string what) => new(
        isRotate ? "rotate_incomplete" : "bad_response",
        $"The translation service {what}",
        null,
        true);

    /// <summary>The session port's mint request onto the contract's body shape.</summary>
    private static MintRequestWire ToWire(MintRequest request) => new()
    {
        SourceLanguage = request.SourceLanguage,
        SourceLanguageMode = request.SourceLanguageMode,
        TargetLanguages = [.. request.TargetLanguages],
        TargetMediaLanguages = request.TargetMediaLanguages is null ? null : [.. request.TargetMediaLanguages],
        TargetMediaVoice = request.TargetMediaVoice,
        TargetMediaContentType = request.TargetMediaContentType ?? DefaultTargetMediaContentType,
        SourceMediaContentType = request.SourceMediaContentType ?? DefaultSourceMediaContentType,
        CallId = request.CallId,
        ClientProviders = request.ClientProviders is { Count: > 0 } providers
            ? providers
                .Select(p => new ClientProviderWire { Provider = p.Provider, Transport = p.Transport })
                .ToList()
            : null,
    };

    /// <summary>The middleware's quality block for a heartbeat, or null when the report has no field set (nothing worth sending).</summary>
    private static QualityWire? ToWire(SessionQuality? quality) =>
        quality is not null
            && (quality.ConnectionAttempts is not null
                || quality.UnexpectedDisconnects is not null
                || quality.PlannedRotations is not null
                || quality.FirstFrameMs is not null
                || quality.FirstAudioMs is not null)
            ? new QualityWire
            {
                ConnectionAttempts = quality.ConnectionAttempts,
                UnexpectedDisconnects = quality.UnexpectedDisconnects,
                PlannedRotations = quality.PlannedRotations,
                FirstFrameMs = quality.FirstFrameMs,
                FirstAudioMs = quality.FirstAudioMs,
            }
            : null;

    /// <summary>The call's duration in whole seconds, clamped into the contract's 0..86400 range (non-finite or negative input reads as 0).</summary>
    private static int ClampDuration(double durationSeconds)
    {
        // NaN, infinity, zero and negative durations all send 0.
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0)
        {
            return 0;
        }
        // Rounding is away from zero, so 12.5 seconds becomes 13 and 86400.4 becomes the ceiling
        // of 86400. The cap is checked before the int cast, so a huge double can never overflow
        // it.
        var rounded = Math.Round(durationSeconds, MidpointRounding.AwayFromZero);
        return rounded >= MaxEndDurationSeconds ? MaxEndDurationSeconds : (int)rounded;
    }

    /// <summary>Any other reason reads as "unknown" — end is best-effort and never rejects on the reason alone.</summary>
    private static string NormalizeEndReason(string reason) => reason switch
    {
        "client_end" => "client_end",
        "reconnect" => "reconnect",
        "timeout" => "timeout",
        "error" => "error",
        _ => "unknown",
    };

    /// <summary>A value's UTF-8 JSON bytes under a closed type's serializer table.</summary>
    private static byte[] Serialize<T>(T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);

    /// <summary>Sample rate of the default capture format.</summary>
    private const int AssumedSampleRateHz = 16000;

    /// <summary>
    /// Bounded JSON read: a body the serializer cannot read or handle is the "body I cannot use"
    /// case, so it reads as <c>bad_response</c> instead of reaching the port as a raw serializer
    /// error.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(
        HttpResponseMessage response,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo,
        CancellationToken ct)
    {
        try
        {
            // A JSON null body returns null despite the non-nullable T, which is why callers
            // null-check the result.
            return await response.Content.ReadFromJsonAsync(typeInfo, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or IOException or HttpRequestException)
        {
            throw new MiddlewareException(
                "bad_response", "The translation service returned a response this build cannot read", ex, true);
        }
    }

    /// <summary>
    /// Throw the honest failure for any non-2xx answer: the body's own code/message when it carries
    /// them, the status' stable code otherwise.
    /// </summary>
    private static async Task ThrowIfNotSuccessAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode)
        {
            return;
        }
        var status = (int)res.StatusCode;
        var message = $"Translation service error {status}";
        var code = DefaultCodeFor(status);
        string? provider = null;
        try
        {
            // The error body is read on a best-effort basis. When the body is absent or
            // unreadable, the status-derived code and message stand.
            var error = (await res.Content.ReadFromJsonAsync(MiddlewareJson.Default.ErrorEnvelopeWire, ct)
                .ConfigureAwait(false))?.Error;
            if (error is not null)
            {
                if (!string.IsNullOrWhiteSpace(error.Message))
                {
                    message = error.Message;
                }
                if (!string.IsNullOrWhiteSpace(error.Code))
                {
                    code = error.Code;
                }
                provider = ProviderIn(error.Details);
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or IOException or HttpRequestException)
        {
            // Keep the status-derived message; a body we cannot read must never propagate as a
            // serializer error.
        }
        throw new MiddlewareException(
            code,
            message,
            status,
            MiddlewareException.IsTerminalStatus(status, code))
        {
            Provider = provider,
        };
    }

    /// <summary>
    /// A body's details.provider string, or null when the details carry none.
    /// </summary>
    private static string? ProviderIn(System.Text.Json.JsonElement? details) =>
        details is { ValueKind: System.Text.Json.JsonValueKind.Object } detailsObject
            && detailsObject.TryGetProperty("provider", out var provider)
            && provider.ValueKind == System.Text.Json.JsonValueKind.String
                ? provider.GetString()
                : null;

    /// <summary>The stable machine code for an answer status whose body carries none.</summary>
    private static string DefaultCodeFor(int status) => status switch
    {
        401 => "unauthorized",
        403 => "forbidden",
        404 => "not_found",
        408 => "timeout",
        429 => "rate_limited",
        >= 500 => "service_unavailable",
        _ => "http_error",
    };
}
