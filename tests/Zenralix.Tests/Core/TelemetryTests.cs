/*
 * Shows how Telemetry decides whether an event is written and offered. The gate delegate is read
 * on every Emit, policy blocks everything, a sink that leaves the machine is refused when the
 * Telemetry is built, and a failing sink is counted while the share still receives the event.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class TelemetryTests
{
    /// <summary>
    /// The test sink records what it receives, reports the scope it was given, and throws
    /// IOException when told to fail.
    /// </summary>
    private sealed class Sink(TelemetrySinkScope scope = TelemetrySinkScope.ThisMachineOnly, bool fails = false) : ITelemetrySink
    {
        public List<ZenralixEvent> Written { get; } = [];
        public TelemetrySinkScope Scope => scope;
        public void Write(ZenralixEvent zenralixEvent)
        {
            if (fails) throw new IOException();
            Written.Add(zenralixEvent);
        }
    }

    /// <summary>
    /// The test share records each offered event's kind together with the call id it came with.
    /// </summary>
    private sealed class Share : IUsageShare
    {
        public List<(ZenralixEventKind, string?)> Offered { get; } = [];
        public void Offer(ZenralixEvent zenralixEvent, string? callId) => Offered.Add((zenralixEvent.Kind, callId));
    }

    [Fact]
    public void Events_are_written_while_the_agent_records_usage_and_offered_with_the_call()
    {
        var state = new AppState();
        var sink = new Sink();
        var share = new Share();
        // The lambda captures the local state variable, so reassigning state later changes the
        // gate for the next Emit.
        var telemetry = new Telemetry(sink, () => state.RecordsUsage(DateTimeOffset.UtcNow), share: share) { CallId = "c1" };

        telemetry.Emit(ZenralixEvent.TranslateStart("gemini"));
        state = state with { Settings = state.Settings with { TelemetryEnabled = false } };
        telemetry.Emit(ZenralixEvent.AppStart());

        // Only the event emitted before telemetry was switched off reaches the sink and the share,
        // with the share receiving the call id c1.
        Assert.Equal(ZenralixEventKind.TranslateStart, Assert.Single(sink.Written).Kind);
        Assert.Equal((ZenralixEventKind.TranslateStart, "c1"), Assert.Single(share.Offered));
    }

    [Fact]
    public void A_sharing_window_keeps_recording_after_the_agent_switches_it_off()
    {
        var now = DateTimeOffset.UtcNow;
        var state = new AppState
        {
            Auth = new AuthState { Kind = AuthKind.SignedIn, UserId = "u1" },
            Settings = Settings.Defaults with { TelemetryEnabled = false },
            UsageSharing = UsageSharing.FromWire(now.AddDays(1).ToString("O")).For("u1"),
        };
        // A sharing window that runs for another day keeps usage recording on for u1, even though
        // TelemetryEnabled is false.
        Assert.True(state.RecordsUsage(now));
        Assert.True(state.UsageShareAllowed(now));
        // Two days on, the window has closed and sharing is no longer allowed.
        Assert.False(state.UsageShareAllowed(now.AddDays(2)));
        // The window is bound to u1, so a different signed-in user does not record usage.
        Assert.False((state with { Auth = state.Auth with { UserId = "u2" } }).RecordsUsage(now));
    }

    [Fact]
    public void Policy_blocks_everything_and_a_sink_that_leaves_the_machine_is_refused()
    {
        var sink = new Sink();
        // The gate allows everything, but blockedByPolicy still suppresses writing and reports
        // IsEnabled false.
        var blocked = new Telemetry(sink, () => true, blockedByPolicy: true);
        blocked.Emit(ZenralixEvent.AppStart());
        Assert.Empty(sink.Written);
        Assert.False(blocked.IsEnabled);

        // A sink scoped to leave the machine makes the constructor throw.
        Assert.Throws<NotSupportedException>(() => new Telemetry(new Sink(TelemetrySinkScope.LeavesThisMachine), () => true));

        // A failing sink is counted and the share still gets the event.
        var share = new Share();
        var faulty = new Telemetry(new Sink(fails: true), () => true, share: share);
        faulty.Emit(ZenralixEvent.AppStart());
        Assert.Equal(1, faulty.SinkFaults);
        Assert.Single(share.Offered);
    }
}
