/*
 * Drives a SessionOrchestrator through the rules that end or steer a call, with a fake audio host
 * and a middleware proxy that refuses every mint, so no server is needed. Each session test starts
 * a call, feeds leg events straight into the session through its ILegObserver side, and waits on
 * the shared StateStore for the refusal code, the translate intent or a leg state to change. The
 * other tests call static helpers directly: the notice-clip lookup, phrase-end detection and the
 * mapping from system interruptions to call responses.
 */
using System.Reflection;
using Zenralix.Api;
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Session;
using Zenralix.Tests.Calls;

namespace Zenralix.Tests.Session;

public sealed class CallRulesTests
{
    /// <summary>
    /// Bundles what a test inspects after start. Observer hands back the same session typed as the
    /// leg-event sink, and Refusal is the current refusal code, or null when none is set.
    /// </summary>
    private sealed record Call(SessionOrchestrator Session, StateStore State, FakeAudioHost Audio, RefusingMiddleware Middleware)
    {
        public ILegObserver Observer => Session;

        public string? Refusal => State.Current.Refusal?.Code;
    }

    // An agent speaking en on a call whose every mint is refused, so the rules run without a server.
    private static async Task<Call> StartAsync(string customerLanguage, TimeSpan? window = null)
    {
        var state = new StateStore(new AppState
        {
            Power = PowerState.On,
            Auth = new AuthState { Kind = AuthKind.SignedIn },
            Settings = Settings.Defaults with { AgentLanguage = "en", CustomerLanguage = customerLanguage },
        });
        var audio = new FakeAudioHost();
        // DispatchProxy.Create builds a type that derives from RefusingMiddleware, which is why
        // the cast through object below recovers the recorder.
        var middleware = DispatchProxy.Create<IMiddlewareClient, RefusingMiddleware>();
        // Cable lookup returns null and the log discards everything. The one-hour default window
        // keeps the time-based same-language stop out of every test that doesn't shorten it.
        var session = new SessionOrchestrator(state, new TranscriptStore(), audio, middleware,
            readCables: () => null, sessionLog: (_, _) => { }, idleCheck: Timeout.InfiniteTimeSpan,
            sameLanguageWindow: window ?? TimeSpan.FromHours(1));
        Assert.Equal(StartOutcome.Started, await session.StartAsync());
        return new Call(session, state, audio, (RefusingMiddleware)(object)middleware);
    }

    [Fact]
    public async Task A_customer_language_pinned_to_the_agents_own_stops_the_call()
    {
        var call = await StartAsync("en-GB");
        await using var _ = call.Session;

        // The pinned en-GB shares the agent's en, so the stop needs no detection. The single
        // recorded mint shows that no outgoing leg was tried.
        await CallRig.Until(() => call.Refusal == "same_language" && !call.State.Current.TranslateIntent, "the same-language stop", seconds: 5);
        Assert.Single(call.Middleware.Mints);
    }

    [Fact]
    public async Task A_caller_who_speaks_the_agents_language_twice_stops_the_call()
    {
        var call = await StartAsync("");
        await using var _ = call.Session;

        call.Observer.OnDetectedLanguage(Direction.Incoming, "en-US");
        call.Observer.OnPhraseEnded(Direction.Incoming);
        // One phrase in the agent's language only schedules the stop. en-US and then bare en both
        // count as en, and the second phrase ends the call.
        Assert.NotNull(call.State.Current.SameLanguageStopAt);
        call.Observer.OnDetectedLanguage(Direction.Incoming, "en");
        call.Observer.OnPhraseEnded(Direction.Incoming);

        await CallRig.Until(() => call.Refusal == "same_language", "the same-language stop", seconds: 5);
    }

    [Fact]
    public async Task The_agents_language_holding_the_whole_window_stops_the_call()
    {
        // A 50 ms window lets a single detected phrase outlast it, where the previous test needed
        // two phrases within the hour.
        var call = await StartAsync("", TimeSpan.FromMilliseconds(50));
        await using var _ = call.Session;

        call.Observer.OnDetectedLanguage(Direction.Incoming, "en");
        call.Observer.OnPhraseEnded(Direction.Incoming);

        await CallRig.Until(() => call.Refusal == "same_language", "the same-language stop", seconds: 5);
    }

    [Fact]
    public async Task Another_language_starts_the_outgoing_leg_into_it_and_the_caller_hears_the_notice_once_it_is_live()
    {
        var call = await StartAsync("");
        await using var _ = call.Session;

        call.Observer.OnDetectedLanguage(Direction.Incoming, "de-DE");
        // German detection mints a second, outgoing leg from en into de-DE. The proxy refuses it,
        // so the wait is for two mints and for that leg to reach Error.
        await CallRig.Until(() => call.Middleware.Mints.Count == 2 && call.State.Current.Outgoing.State == TranslateState.Error, "the outgoing leg's refused mint", seconds: 5);
        var outgoing = call.Middleware.Mints.Last();
        Assert.Equal(("en", "de-DE"), (outgoing.SourceLanguage, outgoing.TargetLanguages.Single()));
        Assert.Equal("de-DE", call.State.Current.Incoming.DetectedSourceLanguage);

        // Reporting the outgoing leg live makes the caller Live and plays one notice clip of 160
        // samples at 16000 Hz, with no refusal.
        call.Observer.OnState(Direction.Outgoing, TranslateState.Live);

        Assert.Equal(CallerAudio.Live, call.State.Current.CallerAudio.State);
        Assert.Equal((Direction.Outgoing, 160, 16000), call.Audio.Played.Single());
        Assert.Null(call.Refusal);
    }

    [Fact]
    public void Notice_clips_fall_back_to_english_and_the_female_voice()
    {
        // The region is dropped from fr-CA. pt has no clip and falls back to en, and the
        // capitalised Male gets the female voice.
        Assert.Equal(("fr", "male", 16000), (CallerNotices.For("fr-CA", "male").Language, CallerNotices.For("fr-CA", "male").Voice, CallerNotices.For("fr-CA", "male").SampleRate));
        Assert.Equal(("en", "female"), (CallerNotices.For("pt", "Male").Language, CallerNotices.For("pt", "Male").Voice));
    }

    [Fact]
    public void A_phrase_ends_on_a_source_transcript_with_nothing_tentative_left()
    {
        TranscriptSegment[] open = [new() { Text = "wie" }];

        // A source transcript ends a phrase unless tentative text remains. A target transcript
        // ends one only when it names its source languages.
        Assert.True(ProviderLeg.EndsPhrase(new DecodedTranscript { Leg = "source" }));
        Assert.True(ProviderLeg.EndsPhrase(new DecodedTranscript { Leg = "target", SourceLanguages = ["de"] }));
        Assert.False(ProviderLeg.EndsPhrase(new DecodedTranscript { Leg = "source", Tentative = open }));
        Assert.False(ProviderLeg.EndsPhrase(new DecodedTranscript { Leg = "target" }));
    }

    [Theory]
    [InlineData(SystemInterruption.Suspended, CallInterruptionResponse.HoldBeforeSleep)]
    [InlineData(SystemInterruption.SessionLocked, CallInterruptionResponse.Hold)]
    [InlineData(SystemInterruption.SessionDetached, CallInterruptionResponse.Hold)]
    [InlineData(SystemInterruption.SessionEnding, CallInterruptionResponse.StopBeforeSessionEnds)]
    [InlineData(SystemInterruption.Resumed, CallInterruptionResponse.Ignore)]
    public void System_interruptions_hold_or_stop_the_call(SystemInterruption interruption, CallInterruptionResponse response) =>
        Assert.Equal(response, SessionOrchestrator.ResponseTo(interruption));
}
