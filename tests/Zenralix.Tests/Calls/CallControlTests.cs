using Zenralix.Core;

namespace Zenralix.Tests.Calls;

/// <summary>What the agent and the session do to a running call: hold, secure pause, restart, the automatic stops.</summary>
public sealed class CallControlTests
{
    /// <summary>
    /// The Outbound entry a normally translating call ends on; the three flags are compared as one
    /// tuple.
    /// </summary>
    private static readonly (bool, bool, bool) Open = (false, true, false);

    [Fact]
    public async Task Hold_ends_both_sessions_and_silences_the_caller_without_raw_audio_until_resume_mints_fresh_ones()
    {
        await using var rig = await CallRig.StartAsync();
        await rig.Session.StartAsync();
        await rig.UntilTranslatingAsync();
        Assert.Equal((CallerAudio.Live, Open), (rig.State.Current.CallerAudio.State, rig.Audio.Outbound[^1]));
        // Session ids kept so the test can show that hold ends them and resume replaces them.
        string[] held = [rig.SessionOf(Direction.Incoming)!, rig.SessionOf(Direction.Outgoing)!];
        var flushes = rig.Audio.Flushes(Direction.Incoming);

        Assert.True(await rig.Session.HoldAsync());

        Assert.True(rig.State.Current.OnHold);
        Assert.Equal((CallerAudio.Held, (true, false, false)), (rig.State.Current.CallerAudio.State, rig.Audio.Outbound[^1]));
        // Hold flushes queued incoming audio, so the flush count rises past the count taken before
        // hold.
        Assert.True(rig.Audio.Flushes(Direction.Incoming) > flushes);
        foreach (var session in held)
        {
            Assert.False(await rig.LiveAsync(session));
        }

        Assert.True(await rig.Session.ResumeAsync());
        await rig.UntilTranslatingAsync();

        Assert.DoesNotContain(rig.SessionOf(Direction.Incoming), held);
        Assert.DoesNotContain(rig.SessionOf(Direction.Outgoing), held);
        Assert.Equal((CallerAudio.Live, Open), (rig.State.Current.CallerAudio.State, rig.Audio.Outbound[^1]));
    }

    [Fact]
    public async Task Secure_pause_keeps_audio_from_the_provider_and_tells_the_middleware_until_resume()
    {
        await using var rig = await CallRig.StartAsync();
        await rig.Session.StartAsync();
        await rig.UntilTranslatingAsync();

        Assert.True(await rig.Session.SecurePauseAsync());
        Assert.True(rig.State.Current.SecurePaused);
        await CallRig.Until(() => rig.Middleware.State.Received.Any(b => b.ToString().Contains("secure_pause.entered")), "the pause reported");
        // Once what was on its way has landed, a whole cycle of the tone brings nothing back.
        long played;
        // Repeats until no sample plays during a 300 ms wait, so audio already in flight has
        // finished before the real check.
        do
        {
            played = rig.Audio.PlayedSamples(Direction.Incoming);
            await Task.Delay(300);
        }
        while (played != rig.Audio.PlayedSamples(Direction.Incoming));
        await Task.Delay(1600);
        Assert.Equal(played, rig.Audio.PlayedSamples(Direction.Incoming));

        Assert.True(await rig.Session.SecureResumeAsync());
        await rig.UntilTranslatingAsync();
        await CallRig.Until(() => rig.Middleware.State.Received.Any(b => b.ToString().Contains("secure_pause.exited")), "the resume reported");
        Assert.False(rig.State.Current.SecurePaused);
    }

    [Fact]
    public async Task A_language_change_restarts_the_legs_on_fresh_sessions_translating_into_the_new_language()
    {
        // Starts the rig with a named provider and waits for translation without waiting for
        // audio.
        await using var rig = await CallRig.StartAsync("soniox");
        await rig.Session.StartAsync();
        await rig.UntilTranslatingAsync(audio: false);
        string[] before = [rig.SessionOf(Direction.Incoming)!, rig.SessionOf(Direction.Outgoing)!];

        // Changes the customer language in state first; RestartAsync then opens fresh legs that
        // pick it up.
        rig.State.Update(s => s with { Settings = s.Settings with { CustomerLanguage = "fr" } });
        Assert.True(await rig.Session.RestartAsync());

        await rig.UntilTranslatingAsync(audio: false);
        await CallRig.Until(() => rig.Said(Direction.Outgoing).Contains("(fr)"), "the agent translated into French");
        Assert.DoesNotContain(rig.SessionOf(Direction.Outgoing), before);
        // The outgoing session from before the restart is no longer live.
        Assert.False(await rig.LiveAsync(before[1]));
    }

    [Fact]
    public async Task A_caller_heard_in_the_agents_language_stops_the_call_passing_the_agent_through_meanwhile()
    {
        // The caller is heard speaking English while no customer language is set.
        await using var rig = await CallRig.StartAsync(heard: "en", customer: "");
        await rig.Session.StartAsync();

        await CallRig.Until(() => rig.State.Current.Refusal?.Code == "same_language" && !rig.State.Current.IsCallActive, "the same-language stop");

        // While the first phrase held the window open, the agent's own voice was forced through.
        Assert.Contains((true, true, true), rig.Audio.Outbound);
        Assert.Equal(Open, rig.Audio.Outbound[^1]);
        Assert.Equal("en", rig.State.Current.Incoming.DetectedSourceLanguage);
        // The outgoing leg never started: there was nothing to translate into.
        Assert.Single(rig.Ends);
    }

    [Fact]
    public async Task A_silent_call_is_warned_kept_by_the_agent_then_stopped_at_the_tenants_limit()
    {
        long now = 0;
        // Time comes from a fake millisecond clock that the test moves forward, read atomically
        // because the idle check reads it every 50 ms on another thread.
        await using var rig = await CallRig.StartAsync(silent: true, clock: () => Interlocked.Read(ref now), idleCheck: TimeSpan.FromMilliseconds(50));
        await rig.Session.StartAsync();
        await CallRig.Until(() => rig.Leg(Direction.Outgoing) == TranslateState.Live, "both legs live");

        // The seed's tenant stops after 10 silent minutes and warns a minute before.
        Interlocked.Exchange(ref now, 540_000);
        await CallRig.Until(() => rig.State.Current.IdleStopAt is not null, "the idle warning");
        Assert.True(await rig.Session.KeepTranslatingAsync());
        Assert.Null(rig.State.Current.IdleStopAt);

        // 1 080 000 ms is 18 minutes, 9 minutes after the keep, so keeping restarted the idle
        // count.
        Interlocked.Exchange(ref now, 1_080_000);
        await CallRig.Until(() => rig.State.Current.IdleStopAt is not null, "the second idle warning");
        Assert.True(rig.State.Current.TranslateIntent);
        // 1 140 000 ms is 10 minutes after the keep, which reaches the tenant's limit.
        Interlocked.Exchange(ref now, 1_140_000);
        await CallRig.Until(() => !rig.State.Current.IsCallActive, "the idle stop");

        // Both legs were ended with the timeout reason.
        Assert.Equal(("stopped_idle", 10), (rig.State.Current.Refusal?.Code, rig.State.Current.Refusal?.LimitMinutes));
        Assert.All(rig.Ends, e => Assert.Equal("timeout", e.Reason));
        Assert.Equal(2, rig.Ends.Count);
    }
}
