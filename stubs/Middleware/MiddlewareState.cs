// Stand-in for the Zenralix backend API and its sign-in portal (stubs/, not the product).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using static Zenralix.Stubs.Middleware.MiddlewareSeed;

namespace Zenralix.Stubs.Middleware;

/// <summary>
/// Everything the stand-in knows, in memory: sign-in codes, rotating tokens grouped in sign-in
/// families, sessions with their provider and times, and the telemetry received. Accounts come
/// from the seed. Every answer is worked out from this state under one lock.
/// </summary>
public sealed class MiddlewareState(MiddlewareSeed seed, TimeSpan accessLifetime, string? providersBaseUrl, string? providersKey)
{
    /// <summary>What the stand-in tells the desktop about each provider the provider stand-in serves.</summary>
    private sealed record Spec(string Transport, string Parameter, string Encoding, int InRate, int OutRate, Dictionary<string, object?> Capabilities);

    private static readonly Dictionary<string, Spec> Specs = new()
    {
        ["deepl"] = new("websocket", "token", "pcm_s16le", 16000, 24000, Caps(false, 3600, 20, "gender", true)),
        ["gemini"] = new("websocket", "access_token", "pcm_s16le", 16000, 24000, Caps(true, 600, null, "none", true)),
        ["openai"] = new("webrtc", "", "opus", 48000, 48000, Caps(false, null, null, "none", true)),
        ["soniox"] = new("websocket", "api_key", "pcm_s16le", 16000, 0, Caps(false, 18000, 20, "unknown", false)),
        ["tencent"] = new("websocket", "key", "pcm_s16le", 16000, 16000, Caps(false, null, 6, "unknown", true)),
    };

    private sealed record CodeGrant(string UserId, string Challenge, Uri Redirect, DateTimeOffset Expires);
    private sealed record Access(string UserId, string Family, DateTimeOffset Expires);
    private sealed class RefreshGrant(string userId, string family)
    {
        public string UserId { get; } = userId;
        public string Family { get; } = family;
        public string? Attempt { get; set; }
        public object? Answer { get; set; }
    }
    private sealed class Session(string id, string userId, string? callId, string provider, List<string> targets, string source)
    {
        public string Id { get; } = id;
        public string UserId { get; } = userId;
        public string? CallId { get; } = callId;
        public string Provider { get; } = provider;
        public List<string> Targets { get; } = targets;
        public string Source { get; } = source;
        public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset LastBeat { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? Ended { get; set; }
    }

    private readonly Lock gate = new();
    private readonly Uri? providers = string.IsNullOrEmpty(providersBaseUrl) ? null : new Uri(providersBaseUrl);
    private readonly Dictionary<string, CodeGrant> codes = [];
    private readonly Dictionary<string, Access> access = [];
    private readonly Dictionary<string, RefreshGrant> refresh = [];
    private readonly HashSet<string> endedFamilies = [];
    private readonly Dictionary<string, Session> sessions = [];

    /// <summary>The telemetry and usage batches received, as sent.</summary>
    public ConcurrentQueue<JsonElement> Received { get; } = new();

    /// <summary>The error envelope the desktop reads on every non-2xx answer.</summary>
    public static IResult Error(int status, string code, string message, string? provider = null) =>
        Results.Json(new { Error = new { Code = code, Message = message, Details = provider is null ? null : new { Provider = provider } } }, statusCode: status);

    /// <summary>The 403 code for a user or tenant that may not work, or null in good standing.</summary>
    public string? Refusal(UserSeed user) => seed.Tenant.Status switch
    {
        "suspended" => "tenant_suspended",
        "closed" => "tenant_closed",
        _ => user.Status switch
        {
            "inactive" => "user_inactive",
            "deprovisioned" => "user_deprovisioned",
            _ => null,
        },
    };

    /// <summary>The portal: signs the seed's current user in and sends the browser back with a PKCE-bound code.</summary>
    public IResult Authorize(string? responseType, string? redirectUri, string? state, string? challenge, string? method)
    {
        if (responseType != "code" || method != "S256" || string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(state)
            || !Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
        {
            return Results.BadRequest("Not a desktop sign-in request.");
        }
        var user = seed.Users.Find(u => u.Id == seed.CurrentUser);
        if (user is null || Refusal(user) is not null)
        {
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri!, new Dictionary<string, string?>
            {
                ["error"] = "access_denied", ["error_description"] = "This account cannot sign in.", ["state"] = state,
            }));
        }
        var code = NewId();
        lock (gate)
        {
            codes[code] = new(user.Id, challenge, redirect, DateTimeOffset.UtcNow.AddMinutes(2));
        }
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri!, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
    }

    /// <summary>Redeems a code once, for the redirect it was issued to and the verifier of its challenge.</summary>
    public IResult Exchange(string? code, string? verifier, string? redirectUri)
    {
        lock (gate)
        {
            if (code is null || !codes.Remove(code, out var grant) || grant.Expires < DateTimeOffset.UtcNow
                || verifier is null || !Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect != grant.Redirect
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
            {
                return Error(400, "invalid_grant", "The sign-in code is unknown, used, expired or not for this verifier");
            }
            return Results.Json(Issue(UserById(grant.UserId)!, NewId()));
        }
    }

    /// <summary>
    /// Rotates a refresh token: the first use issues the next pair, a retry of the same attempt gets
    /// the same pair again, and any other reuse ends the whole sign-in family.
    /// </summary>
    public IResult Refresh(string? token, string? attempt)
    {
        lock (gate)
        {
            if (token is null || !refresh.TryGetValue(token, out var grant) || endedFamilies.Contains(grant.Family)
                || UserById(grant.UserId) is not { } user)
            {
                return Error(401, "invalid_grant", "The refresh token is unknown or revoked");
            }
            if (Refusal(user) is { } refused)
            {
                return Error(403, refused, "The account is not in good standing");
            }
            if (grant.Answer is not null && grant.Attempt != attempt)
            {
                endedFamilies.Add(grant.Family);
                return Error(401, "refresh_token_reused", "The refresh token was already used; the sign-in is ended");
            }
            grant.Attempt = attempt;
            return Results.Json(grant.Answer ??= Issue(user, grant.Family));
        }
    }

    /// <summary>Logout and revoke: the refresh token's whole sign-in family stops working.</summary>
    public IResult EndFamily(string? token)
    {
        lock (gate)
        {
            if (token is not null && refresh.TryGetValue(token, out var grant))
            {
                endedFamilies.Add(grant.Family);
            }
        }
        return Results.NoContent();
    }

    /// <summary>The user a live, unexpired access token belongs to.</summary>
    public UserSeed? UserOf(string token)
    {
        lock (gate)
        {
            return access.TryGetValue(token, out var a) && a.Expires > DateTimeOffset.UtcNow && !endedFamilies.Contains(a.Family)
                ? UserById(a.UserId)
                : null;
        }
    }

    /// <summary>
    /// A mint (or a probe, which opens nothing): a provider from the desktop's list that the tenant
    /// allows, minutes left when the tenant stops at zero, and no live session of another call.
    /// </summary>
    public IResult Mint(UserSeed user, MiddlewareStandIn.MintBody body)
    {
        lock (gate)
        {
            Sweep();
            var pinned = seed.Tenant.Provider;
            var provider = body.ClientProviders is null
                ? pinned ?? Specs.Keys.First()
                : body.ClientProviders.FirstOrDefault(p => p.Provider is not null && Specs.TryGetValue(p.Provider, out var spec)
                    && (p.Transport is null || p.Transport == spec.Transport) && (pinned is null || pinned == p.Provider))?.Provider;
            if (provider is null)
            {
                return Error(422, "service_disabled", "No provider this desktop carries is enabled for the workspace", pinned);
            }
            if (Refused(provider) is { } refused)
            {
                return refused;
            }
            if (body.Probe == true)
            {
                return Results.Json(new { SessionId = NewId(), Probe = true, Provider = new { Provider = provider, Specs[provider].Transport } });
            }
            if (sessions.Values.Any(s => s.UserId == user.Id && s.Ended is null && (s.CallId is null || s.CallId != body.CallId)))
            {
                return Error(409, "concurrency_limit", "Another call is already being translated for this user");
            }
            var session = new Session("ses_" + NewId(), user.Id, body.CallId, provider, body.TargetLanguages ?? [],
                body.SourceMediaContentType ?? "audio/pcm;encoding=s16le;rate=16000");
            sessions[session.Id] = session;
            return Results.Json(MintAnswer(session));
        }
    }

    /// <summary>Rotate and reconnect: the same session, described afresh, while it is open.</summary>
    public IResult Renew(UserSeed user, string id)
    {
        lock (gate)
        {
            Sweep();
            if (!sessions.TryGetValue(id, out var session) || session.UserId != user.Id || session.Ended is not null)
            {
                return Error(409, "session_ended", "The session has ended; mint a new one");
            }
            if (Refused(session.Provider) is { } refused)
            {
                return refused;
            }
            session.LastBeat = DateTimeOffset.UtcNow;
            return Results.Json(MintAnswer(session));
        }
    }

    /// <summary>Heartbeat and proof of life: whether the session is open; a tenant at zero ends it.</summary>
    public IResult Beat(UserSeed user, string id)
    {
        lock (gate)
        {
            Sweep();
            if (!sessions.TryGetValue(id, out var session) || session.UserId != user.Id)
            {
                return Error(404, "session_not_found", "No such session");
            }
            if (session.Ended is null)
            {
                session.LastBeat = DateTimeOffset.UtcNow;
                session.Ended = Exhausted() ? session.LastBeat : null;
            }
            return Results.Json(new { Live = session.Ended is null });
        }
    }

    /// <summary>Ends a session; ending it again changes nothing.</summary>
    public IResult End(UserSeed user, string id)
    {
        lock (gate)
        {
            if (!sessions.TryGetValue(id, out var session) || session.UserId != user.Id)
            {
                return Error(404, "session_not_found", "No such session");
            }
            session.Ended ??= DateTimeOffset.UtcNow;
            return Results.NoContent();
        }
    }

    /// <summary>The account: user, tenant, minutes, transcript policy and an explicit usage-sharing end.</summary>
    public IResult Me(UserSeed user)
    {
        lock (gate)
        {
            Sweep();
            var (usage, left) = Minutes();
            return Results.Json(new
            {
                User = new { user.Id, user.Email, user.Role },
                Tenant = new { seed.Tenant.Name },
                Usage = usage,
                MinutesLeft = left,
                TranscriptPolicy = Policy(),
                UsageSharing = new { Until = SharingUntil(user).ToString("O") },
            });
        }
    }

    public IResult Voices() => Results.Json(new { seed.Tenant.Voices });

    public IResult Workspace() => Results.Json(new { seed.Tenant.Terminology });

    /// <summary>Secure-pause records from the desktop platform.</summary>
    public IResult Telemetry(UserSeed user, JsonElement batch)
    {
        if (!batch.TryGetProperty("platform", out var platform) || platform.GetString() != "windows-desktop")
        {
            return Error(400, "invalid_request", "The batch names no desktop platform");
        }
        Received.Enqueue(batch);
        return Results.Accepted();
    }

    /// <summary>Shared usage: only the signed-in user's own, while that user shares, at most 50 events.</summary>
    public IResult Usage(UserSeed user, JsonElement batch)
    {
        if (!batch.TryGetProperty("user_id", out var id) || id.GetString() != user.Id)
        {
            return Error(403, "user_mismatch", "The batch is not the signed-in user's");
        }
        if (SharingUntil(user) <= DateTimeOffset.UtcNow)
        {
            return Error(403, "usage_sharing_off", "This user does not share usage");
        }
        if (!batch.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array || events.GetArrayLength() is 0 or > 50)
        {
            return Error(400, "invalid_request", "A batch carries 1 to 50 events");
        }
        Received.Enqueue(batch);
        return Results.Accepted();
    }

    private static Dictionary<string, object?> Caps(bool resumption, int? max, int? silence, string voices, bool audio) => new()
    {
        ["transcripts"] = true,
        ["sessionResumption"] = resumption,
        ["midSessionTargetChange"] = false,
        ["maxConnectionSeconds"] = max,
        ["silenceTimeoutSeconds"] = silence,
        ["voiceSelection"] = voices,
        ["emitsAudio"] = audio,
    };

    private static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private UserSeed? UserById(string id) => seed.Users.Find(u => u.Id == id);

    private DateTimeOffset SharingUntil(UserSeed user) => DateTimeOffset.UtcNow.AddDays(user.UsageSharingDays);

    private object Policy() => new { Saving = seed.Tenant.TranscriptSaving, Visibility = seed.Tenant.TranscriptVisibility };

    /// <summary>The refusal a mint or renewal gets before any provider is described, or null.</summary>
    private IResult? Refused(string provider) =>
        Exhausted() ? Error(402, "trial_exhausted", "No minutes are left on the plan")
        : string.IsNullOrEmpty(providersKey) ? Error(503, "provider_key_missing", "No provider key is configured", provider)
        : null;

    /// <summary>A new token pair for a user within a sign-in family, as the refresh answer carries it.</summary>
    private object Issue(UserSeed user, string family)
    {
        var accessToken = NewId();
        var refreshToken = NewId();
        access[accessToken] = new(user.Id, family, DateTimeOffset.UtcNow + accessLifetime);
        refresh[refreshToken] = new(user.Id, family);
        return new
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresIn = (int)accessLifetime.TotalSeconds,
            User = new { user.Id, user.Email, user.Role },
            Tenant = new { seed.Tenant.Name },
        };
    }

    /// <summary>The server's sweeper: a session silent for three heartbeats ended at its last beat.</summary>
    private void Sweep()
    {
        var silent = DateTimeOffset.UtcNow.AddSeconds(-3 * seed.Tenant.HeartbeatSeconds);
        foreach (var session in sessions.Values.Where(s => s.Ended is null && s.LastBeat < silent))
        {
            session.Ended = session.LastBeat;
        }
    }

    /// <summary>Minutes used: per call (its legs overlap), from start to end or to now while running.</summary>
    private double Used() => sessions.Values
        .GroupBy(s => s.CallId ?? s.Id)
        .Sum(call => call.Max(s => ((s.Ended ?? DateTimeOffset.UtcNow) - s.Started).TotalMinutes));

    private bool Exhausted() => seed.Tenant is { StopsAtZero: true, MinutesIncluded: { } included } && included - Used() <= 0;

    private (object Usage, object Left) Minutes()
    {
        var tenant = seed.Tenant;
        var used = Math.Round(Used(), 2);
        return (
            new { MinutesUsed = used, SoftLimitMinutes = tenant.StopsAtZero ? null : tenant.MinutesIncluded },
            new { Minutes = tenant.MinutesIncluded is { } included ? Math.Max(0, included - used) : (double?)null, tenant.StopsAtZero, Basis = tenant.MinutesBasis });
    }

    /// <summary>
    /// The provider's stream address. DeepL and Tencent take no setup message, so the mint names the
    /// target language in the address; Tencent uses the address unchanged, so it also carries the key.
    /// </summary>
    private string StreamUrl(string host, Session session)
    {
        var query = new List<string>();
        if (session.Provider == "tencent") query.Add("key=" + Uri.EscapeDataString(providersKey!));
        if (session.Provider is "deepl" or "tencent" && session.Targets.Count > 0)
            query.Add("target=" + Uri.EscapeDataString(session.Targets[0]));
        return $"ws://{host}/{session.Provider}" + (query.Count > 0 ? "?" + string.Join('&', query) : "");
    }

    /// <summary>The mint body: the session, its provider descriptor on the provider stand-in, limits, minutes and policy.</summary>
    private object MintAnswer(Session session)
    {
        var spec = Specs[session.Provider];
        var host = providers?.Authority;
        var webSocket = spec.Transport == "websocket";
        var (usage, left) = Minutes();
        return new
        {
            SessionId = session.Id,
            AppliedConfig = new
            {
                TargetLanguages = session.Targets,
                SourceMediaContentType = session.Source,
                OutputMode = spec.OutRate > 0 ? "speech" : "captions_only",
                PoolCapped = false,
            },
            Provider = new
            {
                Provider = session.Provider,
                spec.Transport,
                spec.Capabilities,
                InputFormat = new { spec.Encoding, SampleRate = spec.InRate },
                OutputFormat = new { Encoding = spec.OutRate > 0 ? spec.Encoding : "none", SampleRate = spec.OutRate },
                Url = webSocket && host is not null ? StreamUrl(host, session) : null,
                Credential = webSocket ? new { Placement = "query", spec.Parameter, Value = providersKey } : null,
                NegotiationUrl = !webSocket && host is not null ? $"http://{host}/openai" : null,
                ClientSecret = webSocket ? null : providersKey,
            },
            Constraints = new { seed.Tenant.HeartbeatSeconds, seed.Tenant.IdleStopMinutes, seed.Tenant.MaxLegSeconds, seed.Tenant.CallerNotice },
            Usage = usage,
            MinutesLeft = left,
            TranscriptPolicy = Policy(),
        };
    }
}
