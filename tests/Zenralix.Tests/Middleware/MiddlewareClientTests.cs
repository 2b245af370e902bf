/*
 * Runs MiddlewareClient against a StandIn started for each test on a loopback port and already
 * signed in. The tests cover mint and probe, the session calls that follow a mint, account reads,
 * pause and usage reporting, token refresh, and the failures the client raises. Call builds the
 * mint request each leg sends: German text and speech targets, and every provider in Carried
 * unless others are passed. AssertFailure compares code, HTTP status and terminal flag as one
 * tuple, so a mismatch shows all three.
 */
using Zenralix.Api;
using Zenralix.Core;

namespace Zenralix.Tests.Middleware;

/// <summary>The middleware client's calls and rules, against the stand-in middleware.</summary>
public sealed class MiddlewareClientTests
{
    /// <summary>
    /// Providers a request offers when Call is given none. Call declares openai with the webrtc
    /// transport and every other name with websocket.
    /// </summary>
    private static readonly string[] Carried = ["deepl", "gemini", "openai", "soniox", "tencent"];

    /// <summary>A leg's mint request as the session leg builds it.</summary>
    private static MintRequest Call(string? callId = null, params string[] providers) => new()
    {
        TargetLanguages = ["de"],
        TargetMediaLanguages = ["de"],
        TargetMediaVoice = "female",
        TargetMediaContentType = "audio/pcm;encoding=s16le",
        CallId = callId ?? Guid.NewGuid().ToString("N"),
        ClientProviders = (providers.Length > 0 ? providers : Carried)
            .Select(p => new ClientProvider { Provider = p, Transport = p == "openai" ? "webrtc" : "websocket" })
            .ToList(),
    };

    /// <summary>
    /// A null status means the failure came with no HTTP status. Terminal false marks a refusal the
    /// caller may retry.
    /// </summary>
    private static void AssertFailure(MiddlewareException failure, string code, int? status, bool terminal) =>
        Assert.Equal((code, status, terminal), (failure.Code, failure.StatusCode, failure.Terminal));

    [Fact]
    public async Task Mint_describes_a_websocket_leg_on_the_provider_stand_in()
    {
        await using var standIn = await StandIn.StartAsync();

        // The request offers all five carried providers. With the shipped seed, the mint picks
        // deepl over websocket.
        var mint = await standIn.Client.MintAsync(Call(), default);

        Assert.Equal(("deepl", "websocket"), (mint.Provider.Provider, mint.Provider.Transport));
        // The provider URL carries the request's single target language as its query.
        Assert.Equal("ws://127.0.0.1:5081/deepl?target=de", mint.Provider.Url);
        Assert.Equal("test-key", mint.Provider.Credential!.Value);
        Assert.Equal((16000, 24000), (mint.Provider.InputFormat.SampleRate, mint.Provider.OutputFormat.SampleRate));
        // The middleware asks for a heartbeat every 15 seconds and caps the leg at 3600 seconds.
        Assert.Equal((15, 3600), (mint.Constraints.HeartbeatSeconds, mint.LegCeilingSeconds));
        Assert.True(mint.TranscriptPolicy.SavingAllowed);
        Assert.Equal(MinutesStanding.Left, UsageSummary.StandingOf(mint.Usage));
    }

    [Fact]
    public async Task Probe_opens_no_session_and_a_pinned_webrtc_provider_gets_its_negotiation_url()
    {
        // Pins the seed's tenant to openai, so the probe and the mint both land on the webrtc
        // provider.
        await using var standIn = await StandIn.StartAsync(seed => seed.Tenant.Provider = "openai");

        var probe = await standIn.Client.ProbeSessionAsync(Call(), default);
        // The probe's call holds no live session, so another call's mint is not a second one.
        var mint = await standIn.Client.MintAsync(Call(), default);

        Assert.Equal(("openai", "webrtc"), (probe.Provider, probe.Transport));
        // A webrtc leg gets an HTTP negotiation URL rather than a websocket URL. Its provider key
        // comes back as ClientSecret, and output audio is 48 kHz instead of the websocket leg's 24
        // kHz.
        Assert.Equal("http://127.0.0.1:5081/openai", mint.Provider.NegotiationUrl);
        Assert.Equal("test-key", mint.Provider.ClientSecret);
        Assert.Equal(48000, mint.Provider.OutputFormat.SampleRate);
    }

    [Fact]
    public async Task Rotate_reconnect_alive_and_heartbeat_keep_the_session_until_it_ends()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.Client;
        var mint = await client.MintAsync(Call(), default);

        // Rotate and reconnect both hand back the same session id, so the session outlives them.
        Assert.Equal(mint.SessionId, (await client.RotateAsync(mint.SessionId, default)).SessionId);
        Assert.Equal(mint.SessionId, (await client.ReconnectAsync(mint.SessionId, "resume-1", default)).SessionId);
        Assert.Equal(HeartbeatAnswer.Live, await client.ProveAliveAsync(mint.SessionId));
        Assert.Equal(HeartbeatAnswer.Live, await client.HeartbeatAsync(mint.SessionId, "en", new SessionQuality { ConnectionAttempts = 1 }));
        // After EndAsync, a heartbeat answers Ended and rotate is refused with session_ended, 409,
        // terminal.
        await client.EndAsync(mint.SessionId, 12.5, "client_end");

        Assert.Equal(HeartbeatAnswer.Ended, await client.HeartbeatAsync(mint.SessionId, null, null));
        AssertFailure(await Assert.ThrowsAsync<MiddlewareException>(() => client.RotateAsync(mint.SessionId, default)),
            "session_ended", 409, true);
    }

    [Fact]
    public async Task Me_voices_and_workspace_read_the_account()
    {
        await using var standIn = await StandIn.StartAsync();
        // Captured before the account read, so the usage-sharing window can be checked to run past
        // 29 days from now.
        var now = DateTimeOffset.UtcNow;

        var me = await standIn.Client.MeAsync(default);
        var voices = await standIn.Client.VoiceCapabilitiesAsync(default);
        var terms = await standIn.Client.WorkspaceTerminologyAsync(default);

        Assert.Equal(("agent-1", "employee", "Northwind Contact Centre"), (me.UserId, me.Role, me.TenantName));
        Assert.Equal((90d, "trial"), (me.Usage!.MinutesLeft, me.Usage.MinutesBasis));
        Assert.True(me.TranscriptPolicy.SavingAllowed);
        Assert.True(me.UsageSharing.For(me.UserId).UntilFor(me.UserId, now) > now.AddDays(29));
        Assert.True(voices.AcceptsSpeakerMatch);
        Assert.Equal(("Northwind glossary", 12, 3), (terms!.Name, terms.GlossaryTerms, terms.SpokenTerms));
        Assert.Equal("Product names", Assert.Single(terms.Linked).Name);
    }

    [Fact]
    public async Task Secure_pause_and_usage_batches_reach_the_service_and_a_refused_batch_throws()
    {
        await using var standIn = await StandIn.StartAsync();
        var callId = Guid.NewGuid().ToString("N");
        // One power-off event with no call id, sent as two batches under different user ids.
        var events = new[] { new SharedUsageEvent(ZenralixEvent.PowerOff(1200), null) };

        await standIn.Client.ReportSecurePauseAsync(callId, true, "manual", DateTimeOffset.UtcNow);
        // Accepted because "agent-1" is the signed-in user that MeAsync reports. The "owner-1"
        // batch that follows is refused with user_mismatch, 403, terminal.
        await standIn.Client.ShareUsageAsync(new UsageShareBatch("agent-1", events), "2.1.0", default);
        var refused = await Assert.ThrowsAsync<MiddlewareException>(
            () => standIn.Client.ShareUsageAsync(new UsageShareBatch("owner-1", events), "2.1.0", default));

        // Collection demands exactly two recorded bodies: the pause, then the accepted usage
        // batch. The refused batch is not among them. The pause body carries the call id as
        // call_trace_id.
        Assert.Collection(standIn.State.Received,
            pause => Assert.Equal(callId, pause.GetProperty("events")[0].GetProperty("call_trace_id").GetString()),
            usage => Assert.Equal("power_off", usage.GetProperty("events")[0].GetProperty("kind").GetString()));
        AssertFailure(refused, "user_mismatch", 403, true);
    }

    [Fact]
    public async Task A_refused_token_is_refreshed_once_and_a_second_refusal_is_final()
    {
        await using var standIn = await StandIn.StartAsync();
        // The middleware rejects this token. The client asks for a new one once through
        // RefreshAccessTokenAsync and retries, so MeAsync still succeeds with Refreshes at 1.
        standIn.AccessToken = "expired";

        Assert.Equal("agent-1", (await standIn.Client.MeAsync(default)).UserId);
        Assert.Equal(1, standIn.Refreshes);

        standIn.AccessToken = "expired";
        // The refresh now hands back the same rejected token. The retry fails with unauthorized,
        // 401, terminal, and Refreshes rises by only one, so the client does not keep refreshing.
        standIn.RefreshFails = true;
        AssertFailure(await Assert.ThrowsAsync<MiddlewareException>(() => standIn.Client.MeAsync(default)),
            "unauthorized", 401, true);
        Assert.Equal(2, standIn.Refreshes);
    }

    [Fact]
    public async Task A_second_call_is_refused_retryably_and_spent_minutes_refuse_terminally()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.Client;
        var first = await client.MintAsync(Call(), default);

        // While the first session is live, a second mint is refused with concurrency_limit, 409,
        // not terminal.
        AssertFailure(await Assert.ThrowsAsync<MiddlewareException>(() => client.MintAsync(Call(), default)),
            "concurrency_limit", 409, false);

        // Changing the seed after start takes effect on the next request. With no minutes left,
        // the live session's heartbeat answers Ended, the next mint fails with trial_exhausted,
        // 402, terminal, and the account reads as Exhausted.
        standIn.Seed.Tenant.MinutesIncluded = 0;
        Assert.Equal(HeartbeatAnswer.Ended, await client.HeartbeatAsync(first.SessionId, null, null));
        AssertFailure(await Assert.ThrowsAsync<MiddlewareException>(() => client.MintAsync(Call(), default)),
            "trial_exhausted", 402, true);
        Assert.Equal(MinutesStanding.Exhausted, UsageSummary.StandingOf((await client.MeAsync(default)).Usage));
    }

    [Fact]
    public async Task A_suspended_tenant_ends_the_live_leg_and_refuses_mints()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.Client;
        var mint = await client.MintAsync(Call(), default);
        // An unknown session is a 404: ambiguous, so the leg is not ended on it.
        Assert.Equal(HeartbeatAnswer.Unknown, await client.HeartbeatAsync("ses_unknown", null, null));

        // Suspending the tenant ends the live session at its next heartbeat, and new mints fail
        // with tenant_suspended, 403, terminal.
        standIn.Seed.Tenant.Status = "suspended";

        Assert.Equal(HeartbeatAnswer.Ended, await client.HeartbeatAsync(mint.SessionId, null, null));
        AssertFailure(await Assert.ThrowsAsync<MiddlewareException>(() => client.MintAsync(Call(), default)),
            "tenant_suspended", 403, true);
    }

    [Fact]
    public async Task A_mint_without_a_provider_url_fails_closed_and_its_session_is_ended()
    {
        // Empties the Providers:BaseUrl setting, so the mint response has no usable provider URL.
        await using var standIn = await StandIn.StartAsync(null, "--Providers:BaseUrl=");

        var first = await Assert.ThrowsAsync<MiddlewareException>(() => standIn.Client.MintAsync(Call(), default));
        // Had the client kept the first session open, this other call would meet concurrency_limit.
        var second = await Assert.ThrowsAsync<MiddlewareException>(() => standIn.Client.MintAsync(Call(), default));

        // Both mints fail with bad_response, with no HTTP status, as terminal. The second call
        // failing the same way, rather than with concurrency_limit, shows the first session did
        // not stay open.
        AssertFailure(first, "bad_response", null, true);
        AssertFailure(second, "bad_response", null, true);
    }
}
