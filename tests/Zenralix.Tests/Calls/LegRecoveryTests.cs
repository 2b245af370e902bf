/*
 * Breaks a running call in three ways and checks how the orchestrator recovers. A session ended on
 * the middleware is replaced by a fresh one, found through the heartbeat. Dropped provider
 * connections are rebuilt on the same sessions while caller audio shows Recovering. A refused mint
 * leaves the incoming leg in a terminal error with the caller silenced.
 */
using System.Collections.Concurrent;
using Zenralix.Core;
using Zenralix.Session;

namespace Zenralix.Tests.Calls;

/// <summary>A leg whose session or provider goes away, and a start the middleware refuses.</summary>
public sealed class LegRecoveryTests
{
    [Fact]
    public async Task A_heartbeat_answered_ended_moves_the_leg_to_a_fresh_session()
    {
        // A one-second heartbeat lets the desktop see the ended session well within the rig's
        // polling timeout.
        await using var rig = await CallRig.StartAsync(seed: s => s.Tenant.HeartbeatSeconds = 1);
        await rig.Session.StartAsync();
        await rig.UntilTranslatingAsync();
        var ended = rig.SessionOf(Direction.Incoming)!;

        // The middleware ends the session behind the desktop's back.
        await rig.Middleware.Client.EndAsync(ended, 0, "client_end");

        // Only a non-null id that differs from the ended one counts, so a brief null while the leg
        // restarts does not end the wait.
        await CallRig.Until(() => rig.SessionOf(Direction.Incoming) is { } fresh && fresh != ended, "a fresh incoming session");
        await rig.UntilTranslatingAsync();
        Assert.True(await rig.LiveAsync(rig.SessionOf(Direction.Incoming)!));
    }

    [Fact]
    public async Task A_provider_that_drops_the_connection_is_reconnected_on_the_same_session_with_the_caller_silenced_meanwhile()
    {
        await using var rig = await CallRig.StartAsync();
        await rig.Session.StartAsync();
        await rig.UntilTranslatingAsync();
        string?[] sessions = [rig.SessionOf(Direction.Incoming), rig.SessionOf(Direction.Outgoing)];
        var seen = new ConcurrentQueue<(TranslateState, CallerAudio)>();
        // Every published state is recorded, because the Reconnecting/Recovering pair can be brief
        // and might be missed by polling Current.
        rig.State.Changed += s => seen.Enqueue((s.Outgoing.State, s.CallerAudio.State));
        // The current length of Outbound marks where the restart begins, so the Skip below
        // inspects only entries recorded after it.
        var gate = rig.Audio.Outbound.Count;

        await rig.RestartProvidersAsync();

        await CallRig.Until(() => seen.Contains((TranslateState.Reconnecting, CallerAudio.Recovering)), "the outgoing leg reconnecting");
        await rig.UntilTranslatingAsync();
        // The session ids are unchanged, showing that reconnecting reused the existing sessions
        // instead of minting new ones.
        Assert.Equal(sessions, new[] { rig.SessionOf(Direction.Incoming), rig.SessionOf(Direction.Outgoing) });
        Assert.Contains((true, true, false), rig.Audio.Outbound.Skip(gate));
        Assert.Equal(CallerAudio.Live, rig.State.Current.CallerAudio.State);
    }

    [Fact]
    public async Task A_mint_refused_for_exhausted_minutes_ends_the_start_with_that_refusal_and_the_caller_silenced()
    {
        // With no included minutes, the middleware refuses to mint a session for the incoming leg.
        await using var rig = await CallRig.StartAsync(seed: s => s.Tenant.MinutesIncluded = 0);

        // The start itself still reports Started; the refusal appears on the leg's state, not in
        // the start outcome.
        Assert.Equal(StartOutcome.Started, await rig.Session.StartAsync());

        var incoming = rig.State.Current.Incoming;
        Assert.Equal(TranslateState.Error, incoming.State);
        Assert.Equal(("trial_exhausted", true), (incoming.LastError?.Code, incoming.LastError?.Terminal));
        Assert.Null(incoming.SessionId);
        Assert.Equal(CallerAudio.Failed, rig.State.Current.CallerAudio.State);
        // The last outbound entry is silenced, so the caller hears nothing after the failed start.
        Assert.True(rig.Audio.Outbound[^1].Silenced);
    }
}
