using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Session;

/// <summary>
/// Keeps the agent from bridging raw source audio into the caller's call while translation is unavailable or playback is bypassed.
/// </summary>
/// <remarks>
/// <para>
/// Owns exactly one decision, <see cref="IAudioHost.SetOutboundSilenced"/>, and recomputes it from the whole
/// snapshot after every change instead of patching each call site into every failure path.
/// </para>
/// <para>
/// The decision is a function of state, not of the stimulus, and evaluation is idempotent, so a redundant stimulus
/// cannot open a window whose end no one recomputes.
/// </para>
/// </remarks>
public sealed class CallerAudioGuard : IDisposable
{
    private static readonly TimeSpan DefaultRecoveryWindow = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Fires the deadline a little after the window ends, so the re-evaluation sees now past
    /// RetryUntil and turns Recovering into Failed instead of re-arming for a few milliseconds.
    /// </summary>
    private static readonly TimeSpan DeadlineSlack = TimeSpan.FromMilliseconds(250);

    private readonly StateStore _state;
    private readonly IAudioHost _audio;
    private readonly TimeSpan _recoveryWindow;
    private readonly Lock _gate = new();
    private readonly Timer _deadline;
    // When the current unbroken failing run began. Cleared when the verdict leaves failure.
    private DateTimeOffset? _failingSince;
    private bool _disposed;

    public CallerAudioGuard(StateStore state, IAudioHost audio, TimeSpan? recoveryWindow = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(audio);
        _state = state;
        _audio = audio;
        _recoveryWindow = recoveryWindow ?? DefaultRecoveryWindow;
        // Constructed and never (re)armed: nothing changes until a change reaches Evaluate.
        _deadline = new Timer(_ => OnDeadline(), null, Timeout.Infinite, Timeout.Infinite);
        // Applies the verdict for the initial state at once.
        Evaluate();
    }

    /// <summary>
    /// Sets the verdict from the current snapshot. Safe under any reentrant or duplicate ordering of the stimuli.
    /// </summary>
    public void Evaluate()
    {
        lock (_gate)
        {
            // A timer callback that races Dispose lands here after the timer is gone and must not
            // touch it.
            if (_disposed) return;
            var now = DateTimeOffset.UtcNow;
            var s = _state.Current;
            var verdict = Decide(s, now);
            // Only Live and Idle open the caller's path; Waiting, Held, CaptionsOnly, Recovering
            // and Failed all silence it.
            bool silenced = verdict.State is not (CallerAudio.Live or CallerAudio.Idle);
            bool notHeld = verdict.State != CallerAudio.Held;
            // Passthrough needs a same-language stop and no detected source language, and applies
            // only to the Waiting verdict.
            bool passthrough = verdict.State == CallerAudio.Waiting &&
                               s.SameLanguageStopAt is not null &&
                               s.Incoming.DetectedSourceLanguage is null;
            verdict = verdict with
            {
                HearsAgentUntranslated = silenced && notHeld && s.Power == PowerState.On
                                         && (s.Settings.CallerHearsUntranslated || passthrough),
            };
            // The host gets flags from the verdict before the endpoint override; endpoint levels
            // change only the published state.
            _audio.SetOutboundSilenced(silenced, notHeld, passthrough);
            var shown = WithEndpointLevels(verdict, s);
            // Returning the same instance when nothing changed keeps a redundant evaluation from
            // replacing the published state.
            _state.Update(s2 => s2.CallerAudio == shown ? s2 : s2 with { CallerAudio = shown });
            // Recovering is re-evaluated once its window has run out.
            TimeSpan next = verdict.State == CallerAudio.Recovering && verdict.RetryUntil is { } until
                ? until - now + DeadlineSlack
                : Timeout.InfiniteTimeSpan;
            // Every evaluation re-arms or disarms, so only the latest verdict's deadline can fire.
            // Example: window ends at 45 s and now is 44.9 s, so the timer fires in 0.35 s. A
            // non-positive delay is clamped to zero and fires at once.
            _deadline.Change(next == Timeout.InfiniteTimeSpan || next > TimeSpan.Zero ? next : TimeSpan.Zero,
                             Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Applies the endpoint override. Kept pure and static so it is testable without a guard or a deadline timer.
    /// </summary>
    /// <remarks>
    /// A closed outbound endpoint silences a call that would otherwise be heard. A closed inbound endpoint silences it
    /// only while nothing is known of the caller's language: no preference and no detected language.
    /// </remarks>
    internal static CallerAudioState WithEndpointLevels(CallerAudioState verdict, AppState s)
    {
        var levels = s.EndpointLevels;
        var outbound = levels.OutboundClosedBy;
        // Every verdict but Waiting and Live keeps its state; a closed outbound endpoint only
        // withdraws untranslated agent audio.
        if (verdict.State is not (CallerAudio.Waiting or CallerAudio.Live))
            return outbound is null || !verdict.HearsAgentUntranslated
                ? verdict
                : verdict with { HearsAgentUntranslated = false };

        if (outbound is not null)
            return new CallerAudioState
            {
                State = CallerAudio.Failed,
                ReasonCode = "endpoint_muted",
                Endpoint = outbound,
            };

        // An empty language preference counts the same as none.
        bool heardNothing = string.IsNullOrEmpty(s.Settings.CustomerLanguage)
                            && s.Incoming.DetectedSourceLanguage is null;
        // Only Waiting is affected: once Live, a closed inbound endpoint no longer silences the
        // call.
        if (verdict.State == CallerAudio.Waiting && heardNothing
            && levels.InboundClosedBy is { } closed)
            return new CallerAudioState
            {
                State = CallerAudio.Failed,
                ReasonCode = "customer_unheard",
                Endpoint = closed,
                HearsAgentUntranslated = verdict.HearsAgentUntranslated,
            };

        return verdict;
    }

    /// <summary>
    /// Stops the deadline timer.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _deadline.Dispose();
        }
    }

    private void OnDeadline()
    {
        try { Evaluate(); }
        catch (Exception)
        {
            // A timer callback has nowhere to propagate to.
        }
    }

    // Called under the lock: updates _failingSince.
    private CallerAudioState Decide(AppState s, DateTimeOffset now)
    {
        // Without translation intent the call is plainly connected, and any failing run ends.
        if (!s.TranslateIntent)
        {
            _failingSince = null;
            return new CallerAudioState { State = CallerAudio.Idle };
        }

        // Hold takes precedence over audio-graph and entitlement failures.
        if (s.OnHold)
            return Silent(CallerAudio.Held);

        if (s.Power != PowerState.On)
            return Failed("audio_graph", now);

        if (s.Auth.Kind != AuthKind.SignedIn)
            return Failed("entitlement", now);

        var outgoing = s.Outgoing;
        switch (outgoing.State)
        {
            // A running session stays healthy unless its last error says its audio cannot be
            // played; otherwise it falls through to the passthrough check.
            case TranslateState.Live:
            case TranslateState.Rotating:
                if (string.Equals(outgoing.LastError?.Code, "unplayable_audio", StringComparison.Ordinal))
                    return Failed("provider", now);
                break;

            case TranslateState.Connecting:
            case TranslateState.Reconnecting:
                // A session or an error means translation had been running, so the recovery window
                // applies; neither means it has not started yet.
                if (outgoing.SessionId is not null || outgoing.LastError is not null)
                    return Recovering(now);
                return Silent(CallerAudio.Waiting);

            default:
                // Any other state after a session or an error is a provider failure with no
                // recovery window.
                if (outgoing.SessionId is not null || outgoing.LastError is not null)
                    return Failed("provider", now);
                return Silent(CallerAudio.Waiting);
        }

        // Captions-only output, or a provider that emits no audio, leaves nothing to play to the
        // caller.
        bool passthrough = string.Equals(outgoing.OutputMode, "captions_only", StringComparison.Ordinal)
                           || outgoing.Capabilities is { EmitsAudio: false };
        if (passthrough)
            return Silent(CallerAudio.CaptionsOnly);

        _failingSince = null;
        return new CallerAudioState { State = CallerAudio.Live };
    }

    private CallerAudioState Silent(CallerAudio state)
    {
        // Held, CaptionsOnly and Waiting end the failing run, so a later failure starts a fresh window.
        _failingSince = null;
        return new CallerAudioState { State = state };
    }

    private CallerAudioState Recovering(DateTimeOffset now)
    {
        // The window counts from the start of the run, so repeated evaluations cannot extend it.
        // Example: with the 45 s default, a run starting at 0 s yields Failed when evaluated at
        // 50 s.
        DateTimeOffset since = _failingSince ?? (_failingSince = now).Value;
        DateTimeOffset until = since + _recoveryWindow;
        return now < until
            ? new CallerAudioState
            {
                State = CallerAudio.Recovering,
                ReasonCode = "provider",
                RetryUntil = until,
            }
            : new CallerAudioState { State = CallerAudio.Failed, ReasonCode = "provider" };
    }

    private CallerAudioState Failed(string reason, DateTimeOffset now)
    {
        // Starts the run without resetting it, so time already spent failing counts against a
        // later recovery window: failing from 0 s and loading again at 30 s leaves 15 s of
        // Recovering.
        _failingSince ??= now;
        return new CallerAudioState { State = CallerAudio.Failed, ReasonCode = reason };
    }
}
