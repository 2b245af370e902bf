/*
 * Checks how CallerAudioGuard turns an AppState into the caller's audio verdict, and how it gates
 * the outbound stream on the audio host. Decide builds a guard over a fresh StateStore and
 * FakeAudioHost, then reads back the verdict the guard wrote and the last SetOutboundSilenced
 * arguments. The cases each vary a field or two from a call translating on a live outgoing leg.
 */
using Zenralix.Core;
using Zenralix.Session;

namespace Zenralix.Tests.Session;

public sealed class CallerAudioGuardTests
{
    // A call translating into the caller's line on a live outgoing leg.
    private static readonly AppState Translating = new()
    {
        TranslateIntent = true,
        Power = PowerState.On,
        Auth = new AuthState { Kind = AuthKind.SignedIn },
        Outgoing = new LegState { Direction = Direction.Outgoing, State = TranslateState.Live, SessionId = "s1" },
    };

    /// <summary>
    /// A muted, zero-level endpoint reading, used to mark the mic feed or the meeting speaker as
    /// silent.
    /// </summary>
    private static readonly EndpointLevel Silent = new() { Scalar = 0, Decibels = -96, Muted = true };

    private static (CallerAudioState Verdict, FakeAudioHost Host) Decide(AppState state, TimeSpan? window = null)
    {
        var store = new StateStore(state);
        var host = new FakeAudioHost();
        // The verdict is read before the using scope disposes the guard, so it is what the guard
        // decided on construction.
        using var guard = new CallerAudioGuard(store, host, window);
        return (store.Current.CallerAudio, host);
    }

    /// <summary>
    /// Copies the translating baseline with only the outgoing leg's state and session id changed. A
    /// null session models a leg that has none yet.
    /// </summary>
    private static AppState Outgoing(TranslateState state, string? session = "s1") =>
        Translating with { Outgoing = Translating.Outgoing with { State = state, SessionId = session } };

    [Fact]
    public void The_caller_hears_translation_only_while_the_outgoing_leg_runs_and_plays_audio()
    {
        // Endpoint levels change only what is shown: the host is gated on the verdict before them.
        var cases = new (AppState State, CallerAudio Expected, string? Reason, bool Silenced)[]
        {
            (Translating with { TranslateIntent = false }, CallerAudio.Idle, null, false),
            (Translating, CallerAudio.Live, null, false),
            (Outgoing(TranslateState.Rotating), CallerAudio.Live, null, false),
            (Translating with { OnHold = true, Power = PowerState.Error }, CallerAudio.Held, null, true),
            (Translating with { Power = PowerState.Starting }, CallerAudio.Failed, "audio_graph", true),
            (Translating with { Auth = new AuthState { Kind = AuthKind.Guest } }, CallerAudio.Failed, "entitlement", true),
            (Translating with { Outgoing = Translating.Outgoing with { OutputMode = "captions_only" } }, CallerAudio.CaptionsOnly, null, true),
            (Translating with { Outgoing = Translating.Outgoing with { Capabilities = new ProviderCapabilities { EmitsAudio = false } } }, CallerAudio.CaptionsOnly, null, true),
            (Translating with { Outgoing = Translating.Outgoing with { LastError = new LegError { Message = "x", Code = "unplayable_audio" } } }, CallerAudio.Failed, "provider", true),
            (Outgoing(TranslateState.Connecting, session: null), CallerAudio.Waiting, null, true),
            (Outgoing(TranslateState.Reconnecting), CallerAudio.Recovering, "provider", true),
            (Outgoing(TranslateState.Error), CallerAudio.Failed, "provider", true),
            (Translating with { EndpointLevels = new ZenralixEndpointLevels { MicFeed = Silent } }, CallerAudio.Failed, "endpoint_muted", false),
            (Outgoing(TranslateState.Idle, session: null) with { Settings = Settings.Defaults with { CustomerLanguage = "" }, EndpointLevels = new ZenralixEndpointLevels { MeetingSpeaker = Silent } }, CallerAudio.Failed, "customer_unheard", true),
        };

        foreach (var (state, expected, reason, silenced) in cases)
        {
            var (verdict, host) = Decide(state);
            Assert.Equal((expected, reason), (verdict.State, verdict.ReasonCode));
            Assert.Equal(silenced, host.Outbound.Silenced);
            Assert.Equal(expected != CallerAudio.Held, host.Outbound.RawAllowed);
        }
    }

    [Fact]
    public void A_recovery_window_that_has_run_out_silences_the_caller_and_a_same_language_stop_passes_the_agent_through()
    {
        Assert.NotNull(Decide(Outgoing(TranslateState.Reconnecting)).Verdict.RetryUntil);
        // A zero recovery window turns Reconnecting straight into Failed, where the default window
        // leaves a RetryUntil deadline.
        Assert.Equal(CallerAudio.Failed, Decide(Outgoing(TranslateState.Reconnecting), TimeSpan.Zero).Verdict.State);

        // A pending same-language stop keeps a connecting leg Waiting but lets the caller hear the
        // agent raw: the host is silenced, with fallback both allowed and forced.
        var (verdict, host) = Decide(Outgoing(TranslateState.Connecting, session: null) with { SameLanguageStopAt = DateTimeOffset.UtcNow });
        Assert.Equal((CallerAudio.Waiting, true), (verdict.State, verdict.HearsAgentUntranslated));
        Assert.Equal((true, true, true), host.Outbound);
    }
}
