using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Zenralix.Api;
using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Session;

// Owns the call. Capture leaves this class in exactly one direction: towards the provider. It has
// no path back onto the capture device. Keep it that way.
public sealed class SessionOrchestrator : IAsyncDisposable, ILegObserver
{
    internal static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(15);

    // How far ahead of the stop the warning sits, and how often the timer checks while a warning
    // is up. The ordinary check is far too coarse for a wait that short.
    internal static readonly TimeSpan IdleWarningLead = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan IdleWarningCheckInterval = TimeSpan.FromSeconds(1);

    // How long a phrase in the agent's own language may stand without evidence of another language
    // before the call is treated as a same-language call and stopped.
    internal static readonly TimeSpan SameLanguageWindow = TimeSpan.FromSeconds(20);

    // Sleep waits for this much of the hold. Never longer: once it gives up the system moves on.
    internal static readonly TimeSpan SuspendBudget = TimeSpan.FromMilliseconds(1500);

    // How long a session ending waits for the call to stop.
    internal static readonly TimeSpan SessionEndBudget = TimeSpan.FromMilliseconds(3000);

    private readonly StateStore _state;
    private readonly TranscriptStore _transcripts;
    private readonly ITranscriptSink? _sink;
    private readonly SemaphoreSlim _transition = new(1, 1);
    private readonly IAudioHost _audio;
    private readonly ProviderLeg _incoming;
    private readonly ProviderLeg _outgoing;
    private readonly CallerAudioGuard _guard;
    private readonly Telemetry _telemetry;

    // Whether the call is idle, running or held.
    private int _lifecycle;
    private const int LifecycleIdle = 0;
    private const int LifecycleRunning = 1;

    // The call is held. No frame reaches the provider and no speech comes back.
    private const int LifecycleHeld = 2;
    private int _generation;

    // Movement this loud counts as somebody using the call; a hiss beneath it does not. Well above
    // the room noise a mic picks up but far below anyone's voice, which is the gap this needs.
    internal const double IdleActivityRms = 0.008;
    private long _lastActivityMs;
    private readonly Func<long> _clock;
    private readonly Timer _idleTimer;
    private readonly TimeSpan _idlePeriod;

    // When the current warning fired; 0 while there is none up.
    private long _idleWarnedAtMs;

    // The tenant's own figure, settled by the first mint of the call. -1 until then.
    private int _tenantIdleStopMinutes = -1;

    private readonly IMiddlewareClient _middleware;
    private readonly ISystemInterruptions? _interruptions;

    // Set while the uplink is paused for the secure desktop.
    private int _securePaused;

    // Latched once per call, the moment the outgoing leg is started.
    private int _outgoingStarted;

    // The notice waiting for the outgoing leg to start translating.
    private PendingCallerNotice? _pendingCallerNotice;
    private string? _noticedLanguage;

    // Faults that never reached the session log: a transcript write that failed, a counter read
    // during shutdown. This is the number those permanently invisible faults live in.
    private long _backgroundFaults;

    // The call's wire id, one per session, carried on middleware calls and log lines as traceId so
    // one call is followable end to end. Set fresh when the call begins; empty when idle.
    private string _callId = string.Empty;

    // The call's start and who it was on, kept from the moment the call begins for the saved
    // transcript file's name and header.
    private DateTimeOffset _callStartedAt;
    private string? _callAgentUserId;
    private string? _callAgentEmail;

    // The call's cable figures at the moment it began, read beside the driver's own counts when
    // the call ends. A finished null until a call has begun.
    private Task<CableDiagSnapshot?> _cableAtStart = Task.FromResult<CableDiagSnapshot?>(null);

    // The refusals within the call, kept as they arrive, so a dispute is answerable later.
    private readonly List<ProviderErrorNote> _providerErrors = new();
    private readonly Lock _providerErrorsGate = new();

    // At most this many refusals are kept per call; the rest are only counted.
    internal const int MaxProviderErrors = 50;
    private long _providerErrorsDropped;

    // The customer's language as it stood when the legs were last started.
    private string? _pinnedCustomerLanguage;

    // The other language heard from the caller, once one arrives. Latched on the first frame, so
    // every later re-mint carries the same answer.
    private string? _detectedCustomerLanguage;

    // Decides, phrase by phrase, whether the caller speaks the agent's language.
    private LanguageConfirmation _languageConfirmation = new(null);

    // The window the agent's language has to hold the call's opening words before the call is
    // treated as a same-language call. A seam rather than a tuning knob: tests shorten it.
    private readonly TimeSpan _sameLanguageWindow;

    // Which content type the last unplayable report was for, so one stream with an unplayable
    // format reports once rather than once per frame of audio.
    private string? _reportedUnplayableType;

    // The counters as this call found them, so the end of the call can log what the call itself
    // cost rather than what the process has cost so far.
    private LegCounters _incomingAtStart;
    private LegCounters _outgoingAtStart;

    // How the cables are read. Tests replace it; by default the driver is read for real.
    private readonly Func<CableDiagSnapshot?> _readCables;

    // Where those lines go. SessionLog by default, so a release build keeps them; a test sets its
    // own, because the point of the seam is to read what was written, not what was persisted.
    private readonly Action<string, string> _sessionLog;

    public SessionOrchestrator(
        StateStore state,
        TranscriptStore transcripts,
        IAudioHost audio,
        IMiddlewareClient middleware,
        ITransportRegistry? registry = null,
        ITranscriptSink? sink = null,
        TimeSpan? recoveryWindow = null,
        Telemetry? telemetry = null,
        Func<CableDiagSnapshot?>? readCables = null,
        Action<string, string>? sessionLog = null,
        Func<long>? clock = null,
        TimeSpan? idleCheck = null,
        ISystemInterruptions? interruptions = null,
        TimeSpan? sameLanguageWindow = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(transcripts);
        ArgumentNullException.ThrowIfNull(audio);
        ArgumentNullException.ThrowIfNull(middleware);

        _state = state;
        _transcripts = transcripts;
        _middleware = middleware;
        _sink = sink;
        _audio = audio;
        _telemetry = telemetry ?? Telemetry.Disabled;
        _readCables = readCables ?? (() => CableDiagnostics.Read().Snapshot);
        _sessionLog = sessionLog ?? SessionLog.Write;
        _clock = clock ?? (() => Environment.TickCount64);
        _sameLanguageWindow = sameLanguageWindow ?? SameLanguageWindow;
        var reg = registry ?? DefaultTransportRegistry.Instance;
        _incoming = new ProviderLeg(Direction.Incoming, middleware, reg, this, _telemetry);
        _outgoing = new ProviderLeg(Direction.Outgoing, middleware, reg, this, _telemetry);
        _guard = new CallerAudioGuard(state, audio, recoveryWindow);

        _audio.FrameCaptured += OnFrameCaptured;

        _idlePeriod = idleCheck ?? IdleCheckInterval;
        _idleTimer = new Timer(static s => ((SessionOrchestrator)s!).OnIdleTick(), this, _idlePeriod, _idlePeriod);

        _interruptions = interruptions;
        if (_interruptions is not null)
        {
            _interruptions.Interrupted += OnSystemInterruption;
        }
    }

    /// <summary>Faults with no other place to land, so they stay countable. Zero is the only healthy value.</summary>
    public long BackgroundFaults =>
        Interlocked.Read(ref _backgroundFaults) + _incoming.BackgroundFaults + _outgoing.BackgroundFaults;

    internal ProviderLeg IncomingLeg => _incoming;
    internal ProviderLeg OutgoingLeg => _outgoing;

    /// <summary>Re-check the rule off the audio thread (transcript arrival, user settings change).</summary>
    public void RefreshCallerAudio() => _guard.Evaluate();
    /// <summary>
    /// Start both legs.
    /// </summary>
    public async Task<StartOutcome> StartAsync()
    {
        // Only checks and state changes run under the lock; the slow part, bringing the legs up,
        // runs after it is released.
        await _transition.WaitAsync().ConfigureAwait(false);
        PendingLegs start;
        try
        {
            // A held call must be resumed, not started again; starting would reset the call id and
            // purge its transcript.
            if (Volatile.Read(ref _lifecycle) == LifecycleHeld)
            {
                Refuse("call_on_hold");
                return StartOutcome.Held;
            }

            if (BeginStartLocked() is not { } pending)
            {
                Refuse("call_already_active");
                return StartOutcome.AlreadyActive;
            }

            start = pending;
        }
        finally
        {
            _transition.Release();
        }

        await FinishStartAsync(start).ConfigureAwait(false);

        return StartOutcome.Started;
    }

    /// <summary>
    /// Everything that has to be true before anything is sent to the provider, with the lifecycle
    /// latch already taken. Kept inside the transition lock, so a second start cannot win the
    /// latch and bring both legs up twice.
    /// </summary>
    private PendingLegs? BeginStartLocked()
    {
        // Idle to running is the only move allowed here; a running or held call leaves the latch
        // unchanged and the start is refused.
        if (Interlocked.CompareExchange(ref _lifecycle, LifecycleRunning, LifecycleIdle) != LifecycleIdle)
        {
            return null;
        }

        var current = _state.Current;
        var settings = current.Settings;

        _callId = Guid.NewGuid().ToString("n");
        _callStartedAt = DateTimeOffset.UtcNow;

        // Every event this call emits carries the call id from here on.
        _telemetry.CallId = _callId;
        _callAgentUserId = current.Auth.UserId;
        _callAgentEmail = current.Auth.Email;

        var who = _callAgentUserId;
        _sessionLog("call", $"start agent={(who is { Length: > 0 } ? who : "unknown")}");

        _pinnedCustomerLanguage = settings.CustomerLanguage;
        Volatile.Write(ref _detectedCustomerLanguage, null);
        Volatile.Write(ref _languageConfirmation, new LanguageConfirmation(settings.AgentLanguage));
        _reportedUnplayableType = null;
        Interlocked.Exchange(ref _outgoingStarted, 0);
        // The last call's transcript and provider errors are dropped before this call can add to
        // them.
        _transcripts.Purge();
        ForgetProviderErrors();
        // Counters are read at the start so the end of the call logs what changed during this call
        // only.
        _healthAtStart = _audio.Health;
        _incomingAtStart = LegCounters.Of(_incoming);
        _outgoingAtStart = LegCounters.Of(_outgoing);
        _audio.Latency.BeginCall();

        // Off the start path: a cable enumeration walks every endpoint Windows has, and the call
        // must not wait on that for its own tally. Logged when it lands rather than when it starts.
        _cableAtStart = Task.Run(() =>
        {
            var snapshot = ReadCablesSafely();
            foreach (var line in DescribeCables(start: null, snapshot))
            {
                _sessionLog("cable", $"start {line}");
            }

            return snapshot;
        });
        _sessionLog("levels", $"start {current.EndpointLevels.Describe()}");

        // One capture path from here on: both directions go through the audio layer.
        _audio.SetPassThrough(false);

        // A new generation makes callbacks and delayed work queued for an earlier call do nothing.
        var generation = Interlocked.Increment(ref _generation);
        Volatile.Write(ref _lastActivityMs, _clock());
        ResetIdleWarningLocked();
        Volatile.Write(ref _tenantIdleStopMinutes, -1);
        Volatile.Write(ref _noticedLanguage, null);
        Volatile.Write(ref _pendingCallerNotice, null);

        // The outgoing leg starts Idle; it starts only once the customer's language is known.
        _state.Update(s => s with
        {
            TranslateIntent = true,
            OnHold = false,
            HeldAt = null,
            IdleStopAt = null,
            SameLanguageStopAt = null,
            Refusal = null,
            Incoming = new LegState { Direction = Direction.Incoming, State = TranslateState.Connecting },
            Outgoing = new LegState { Direction = Direction.Outgoing },
        });
        _guard.Evaluate();

        return new PendingLegs(
            _incoming.StartAsync(new LegRequest
            {
                SourceLanguage = settings.CustomerLanguage,
                TargetLanguage = settings.AgentLanguage,
                VoiceGender = VoiceCatalog.ForMint(settings.IncomingVoiceGender, current.Auth.AcceptsSpeakerMatch),
                CallId = _callId,
            }),
            generation,
            settings.CustomerLanguage);
    }

    private async Task FinishStartAsync(PendingLegs start)
    {
        await FinishLegsAsync(start).ConfigureAwait(false);
        _telemetry.Emit(ZenralixEvent.TranslateStart(_state.Current.Incoming.ProviderId));
    }

    /// <summary>
    /// Waits for the caller leg to come up, then starts the outgoing leg when the customer's
    /// language is already known. Otherwise the outgoing leg waits for the language to be detected.
    /// </summary>
    private async Task FinishLegsAsync(PendingLegs legs)
    {
        await legs.Incoming.ConfigureAwait(false);

        // An empty or null customer language leaves the outgoing leg to detection.
        if (legs.Known is { Length: > 0 } known)
        {
            await StartOutgoingAsync(known, legs.Generation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Picks up a change to the profile mid-call by ending both legs and minting fresh ones,
    /// keeping the call itself running. Stops the call instead when the change would leave both
    /// sides in the same language.
    /// </summary>
    public async Task<bool> RestartAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        PendingLegs restart;
        try
        {
            if (Volatile.Read(ref _lifecycle) != LifecycleRunning)
            {
                return false;
            }

            // Checked before ending the legs, so a settings change that would translate into the
            // agent's own language stops the call rather than minting legs for nothing.
            if (OneLanguageAfterRemintLocked(_state.Current.Settings))
            {
                await StopForSameLanguageLockedAsync().ConfigureAwait(false);
                return true;
            }

            _state.Update(s => s with
            {
                SameLanguageStopAt = null,
                Incoming = s.Incoming with { SessionId = null, LastError = null },
                Outgoing = s.Outgoing with { SessionId = null, LastError = null },
            });
            _guard.Evaluate();

            // Ending the legs happens under the lock so that no detection can start an outgoing
            // leg between the end and the fresh mint.
            await EndLegsKeepCallAsync(false).ConfigureAwait(false);
            restart = BeginLegsLocked(_state.Current);
        }
        finally
        {
            _transition.Release();
        }

        await FinishLegsAsync(restart).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Stops what is moving while keeping the call. See <see cref="HoldCoreAsync"/>.
    /// </summary>
    public Task<bool> HoldAsync() => HoldCoreAsync(urgent: false);

    /// <summary>
    /// Flushes both directions and ends both legs while the call stays alive, so resuming only has
    /// to mint fresh legs.
    /// </summary>
    private async Task<bool> HoldCoreAsync(bool urgent)
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only a running call can be held; idle or already held returns false.
            if (Interlocked.CompareExchange(ref _lifecycle, LifecycleHeld, LifecycleRunning) != LifecycleRunning)
            {
                return false;
            }

            ResetIdleWarningLocked();
            _state.Update(s => s with
            {
                OnHold = true,
                HeldAt = DateTimeOffset.UtcNow,
                IdleStopAt = null,
                SameLanguageStopAt = null,
                Refusal = null,
            });
            _guard.Evaluate();
            // Flushed before the legs end so nothing queued is played during the hold.
            _audio.Flush(Direction.Incoming);
            _audio.Flush(Direction.Outgoing);

            await EndLegsKeepCallAsync(urgent).ConfigureAwait(false);

            // Evaluated again after the legs end because their states have changed.
            _guard.Evaluate();
            return true;
        }
        finally
        {
            _transition.Release();
        }
    }

    /// <summary>
    /// What to do about one system event, decided apart from doing it so that the rule is checked
    /// without a system having to log out underneath it. Same shape as <see cref="CallerAudioGuard.Decide"/>.
    /// </summary>
    public static CallInterruptionResponse ResponseTo(SystemInterruption interruption) => interruption switch
    {
        // Nobody is there to attend the call. Held rather than stopped: what is in flight should wait.
        SystemInterruption.Suspended => CallInterruptionResponse.HoldBeforeSleep,
        SystemInterruption.SessionLocked => CallInterruptionResponse.Hold,
        // A user switch, or this session now running as another user's console.
        SystemInterruption.SessionDetached => CallInterruptionResponse.Hold,

        // Nothing else will do this for the agent, so the call is stopped rather than held.
        SystemInterruption.SessionEnding => CallInterruptionResponse.StopBeforeSessionEnds,

        _ => CallInterruptionResponse.Ignore,
    };

    private void OnSystemInterruption(SystemInterruption interruption)
    {
        var response = ResponseTo(interruption);
        if (response == CallInterruptionResponse.StopBeforeSessionEnds)
        {
            StopBeforeSessionEnds(interruption);
            return;
        }

        // Held only while running; an idle or held call ignores the event.
        if (response == CallInterruptionResponse.Ignore || Volatile.Read(ref _lifecycle) != LifecycleRunning)
        {
            return;
        }

        // Run off the event thread so the hold can be waited on with a budget rather than blocking
        // indefinitely.
        var hold = Task.Run(() => HoldCoreAsync(urgent: true));
        Forget(hold);
        _sessionLog("hold", $"system {interruption}");

        // Suspended may be the last event this process gets before sleep, so the hold is given a
        // short budget to land. Going to sleep with frames still flowing is the outage.
        if (response == CallInterruptionResponse.HoldBeforeSleep)
        {
            try
            {
                // The wait gives up after SuspendBudget; the hold keeps running in the background,
                // and its fault, if any, is counted.
                hold.Wait(SuspendBudget);
            }
            catch (AggregateException)
            {
            }
        }
    }

    /// <summary>
    /// The session is going away without asking. This stops the call properly, and waits for that
    /// far enough to know which way it came out.
    /// </summary>
    private void StopBeforeSessionEnds(SystemInterruption interruption)
    {
        var ending = Task.Run(StopBeforeSessionEndsAsync);
        Forget(ending);
        _sessionLog("stop", $"system {interruption}");
        try
        {
            // Waits at most SessionEndBudget, 3 seconds; the logoff goes on whether the stop has
            // finished or not.
            ending.Wait(SessionEndBudget);
        }
        catch (AggregateException)
        {
        }
    }

    private async Task StopBeforeSessionEndsAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync("client_end", urgent: true).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally so a stop that threw still ends the secure pause once the call is
            // idle.
            EndSecurePauseAfterStopLocked();
            _transition.Release();
        }
    }

    /// <summary>
    /// Ends a hold by minting fresh legs. Stops the call instead when the settings changed during
    /// the hold would leave both sides in the same language.
    /// </summary>
    public async Task<bool> ResumeAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        PendingLegs restart;
        try
        {
            // The same-language check runs only for a held call; resume of an idle or running call
            // falls through to the CompareExchange and returns false.
            if (Volatile.Read(ref _lifecycle) == LifecycleHeld &&
                OneLanguageAfterRemintLocked(_state.Current.Settings))
            {
                await StopForSameLanguageLockedAsync().ConfigureAwait(false);
                return true;
            }

            if (Interlocked.CompareExchange(ref _lifecycle, LifecycleRunning, LifecycleHeld) != LifecycleHeld)
            {
                return false;
            }

            restart = BeginLegsLocked(_state.Current);
        }
        finally
        {
            _transition.Release();
        }

        await FinishLegsAsync(restart).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Ends both legs while keeping everything else the call is. Stopping audio would flush
    /// capture and close both drivers for good, and nothing would open them again until the next
    /// call.
    /// </summary>
    private async Task EndLegsKeepCallAsync(bool urgent)
    {
        try
        {
            await Task.WhenAll(
                _incoming.StopAsync("client_end", urgent),
                _outgoing.StopAsync("client_end", urgent)).ConfigureAwait(false);
        }
        finally
        {
            _audio.Flush(Direction.Incoming);
            _audio.Flush(Direction.Outgoing);
            // Reset so the fresh legs can start the outgoing leg again.
            Interlocked.Exchange(ref _outgoingStarted, 0);
        }
    }

    /// <summary>Whatever differs between the first connection and a resume, decided in one critical section.</summary>
    private PendingLegs BeginLegsLocked(AppState current)
    {
        var settings = current.Settings;
        // A detection from the previous legs is carried over only while the customer language was
        // and still is unpinned.
        var detected = KeepsDetectionLocked(settings)
            ? Volatile.Read(ref _detectedCustomerLanguage)
            : null;

        if (!KeepsDetectionLocked(settings))
        {
            Volatile.Write(ref _detectedCustomerLanguage, null);
        }

        _pinnedCustomerLanguage = settings.CustomerLanguage;
        var generation = Interlocked.Increment(ref _generation);
        Volatile.Write(ref _languageConfirmation, new LanguageConfirmation(settings.AgentLanguage));

        Volatile.Write(ref _lastActivityMs, _clock());
        ResetIdleWarningLocked();

        _state.Update(s => s with
        {
            OnHold = false,
            HeldAt = null,
            IdleStopAt = null,
            SameLanguageStopAt = null,
            Refusal = null,
            Incoming = s.Incoming with
            {
                State = TranslateState.Connecting,
                SessionId = null,
                LastError = null,
                DetectedSourceLanguage = detected,
            },
            Outgoing = s.Outgoing with
            {
                State = TranslateState.Idle,
                SessionId = null,
                LastError = null,
            },
        });
        _guard.Evaluate();

        return new PendingLegs(
            _incoming.StartAsync(new LegRequest
            {
                SourceLanguage = settings.CustomerLanguage,
                TargetLanguage = settings.AgentLanguage,
                VoiceGender = VoiceCatalog.ForMint(settings.IncomingVoiceGender, current.Auth.AcceptsSpeakerMatch),
                CallId = _callId,
            }),
            generation,
            settings.CustomerLanguage is { Length: > 0 } pinned ? pinned : detected);
    }

    /// <summary>
    /// True while the customer's language has been left open both when the legs were last started
    /// and in the current settings, so a detected language is still worth keeping.
    /// </summary>
    private bool KeepsDetectionLocked(Settings settings)
    {
        // A null or empty pinned language both mean unpinned.
        var pinned = _pinnedCustomerLanguage;
        return (pinned is null || pinned.Length == 0)
            && (settings.CustomerLanguage is null || settings.CustomerLanguage.Length == 0);
    }

    /// <summary>
    /// What the caller's leg would be restarted for right now, or null when the call has nothing
    /// to translate into yet.
    /// </summary>
    private string? RemintTargetLocked(Settings settings)
    {
        if (settings.CustomerLanguage is { Length: > 0 } pinned)
        {
            return pinned;
        }

        return KeepsDetectionLocked(settings)
            ? Volatile.Read(ref _detectedCustomerLanguage)
            : null;
    }

    /// <summary>
    /// Whether a restart is about to translate the customer into the agent's own language.
    /// </summary>
    private bool OneLanguageAfterRemintLocked(Settings settings) =>
        LanguageTags.Same(RemintTargetLocked(settings), settings.AgentLanguage);

    /// <summary>
    /// Pauses both uplinks and tells the middleware why. A second call while already paused is a
    /// no-op.
    /// </summary>
    public async Task<bool> SecurePauseAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // A held call can be paused; only an idle call or one already paused is refused.
            if (Volatile.Read(ref _lifecycle) == LifecycleIdle ||
                Volatile.Read(ref _securePaused) == 1)
            {
                return false;
            }

            Volatile.Write(ref _securePaused, 1);
            _incoming.PauseUplink();
            _outgoing.PauseUplink();
            _state.Update(s => s with { SecurePaused = true });
            RecordSecurePause(_callId, entered: true, "manual");
            return true;
        }
        finally
        {
            _transition.Release();
        }
    }

    public async Task<bool> SecureResumeAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _securePaused) == 0)
            {
                return false;
            }

            EndSecurePauseLocked("manual");
            return true;
        }
        finally
        {
            _transition.Release();
        }
    }

    private void EndSecurePauseLocked(string reason)
    {
        // Exchange makes the end happen once, even when a manual resume and a call end race.
        if (Interlocked.Exchange(ref _securePaused, 0) == 0)
        {
            return;
        }

        _incoming.ResumeUplink();
        _outgoing.ResumeUplink();
        _state.Update(s => s with { SecurePaused = false });
        RecordSecurePause(_callId, entered: false, reason);
    }

    private void EndSecurePauseAfterStopLocked()
    {
        // Only a call that has actually ended ends the pause here.
        if (Volatile.Read(ref _lifecycle) == LifecycleIdle)
        {
            EndSecurePauseLocked("call_ended");
        }
    }

    private void RecordSecurePause(string? callId, bool entered, string reason)
    {
        _sessionLog("pause", $"{(entered ? "entered" : "exited")} reason={reason}");

        var at = DateTimeOffset.UtcNow;
        var middleware = _middleware;
        // Reports are chained so each waits for the previous one; an enter is never posted ahead
        // of the exit that came before it.
        _pauseReports = _pauseReports
            .ContinueWith(
                _ => middleware.ReportSecurePauseAsync(callId, entered, reason, at),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default)
            .Unwrap();
        Forget(_pauseReports);
    }

    // Each report kept in issue order, so a late exit can never be posted after the next enter.
    private Task _pauseReports = Task.CompletedTask;

    /// <summary>Ends the call.</summary>
    public async Task StopAsync(string reason = "client_end")
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync(reason).ConfigureAwait(false);
        }
        finally
        {
            EndSecurePauseAfterStopLocked();
            _transition.Release();
        }
    }

    /// <summary>
    /// Throws away the transcript and provider errors the last call kept. Only while idle.
    /// Reports whether anything was done.
    /// </summary>
    public async Task<bool> ForgetKeptTranscriptAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only while idle; a running or held call is still adding to what would be forgotten.
            if (Volatile.Read(ref _lifecycle) != LifecycleIdle)
            {
                return false;
            }

            _transcripts.Purge();
            ForgetProviderErrors();
            return true;
        }
        finally
        {
            _transition.Release();
        }
    }

    /// <summary>
    /// Ends the call if nobody has made a sound on either leg for the idle limit, after a warning.
    /// <para>
    /// Activity is measured at the capture hook rather than in the legs. A quiet room still carries
    /// an RMS above zero, which is why the threshold sits well above the noise floor of a mic but
    /// far below anybody's voice.
    /// </para>
    /// </summary>
    internal async Task<bool> StopIfIdleAsync()
    {
        // Checked before the lock so a tick on an idle call does not queue behind a transition,
        // and again inside it.
        if (Volatile.Read(ref _lifecycle) != LifecycleRunning)
        {
            return false;
        }

        await _transition.WaitAsync().ConfigureAwait(false);

        try
        {
            if (Volatile.Read(ref _lifecycle) != LifecycleRunning)
            {
                return false;
            }

            var limitMinutes = IdleStopMinutesNow();
            // A 10 minute limit is 600000 ms.
            var limitMs = limitMinutes * 60000L;
            var warnLeadMs = (long)IdleWarningLead.TotalMilliseconds;
            var now = _clock();
            var lastActivity = Volatile.Read(ref _lastActivityMs);
            var idleFor = now - lastActivity;

            // Sound since the warning went up ends the warning.
            if (lastActivity >= _idleWarnedAtMs && ClearIdleWarningLocked())
            {
                _sessionLog("idle", "warn ended: sound");
            }

            // With a 10 minute limit the warning fires after 540000 ms of silence; with a 1 minute
            // limit, after 30000 ms, since half the limit is the larger.
            if (idleFor < IdleWarnAfterMs(limitMinutes))
            {
                // Not idle long enough for a warning, for instance because the limit has changed;
                // a warning still up is taken down and the ordinary period comes back.
                if (ClearIdleWarningLocked())
                {
                    _sessionLog("idle", $"warn ended: the limit is now {limitMinutes} min");
                }

                return false;
            }

            if (_idleWarnedAtMs == 0)
            {
                _idleWarnedAtMs = now;

                // The stop lands at whichever is later: the limit, or the warning window ahead
                // of now. Without the floor a call near its ceiling would warn and stop in the
                // same instant, which is the interruption this is here to avoid.
                var warnMs = Math.Max(limitMs - idleFor, warnLeadMs);
                var stopAt = DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(warnMs);
                _state.Update(s => s with { IdleStopAt = stopAt });

                SetIdleCheckPeriod(fast: true);
                _sessionLog("idle",
                    $"warn: no sound in either direction for {idleFor / 1000}s (limit {limitMinutes} min, stop in {warnMs / 1000}s)");
                return false;
            }

            // The stop needs both the limit passed and the full warning lead since the warning;
            // either alone returns.
            if (idleFor < limitMs || now - _idleWarnedAtMs < warnLeadMs)
            {
                return false;
            }

            _sessionLog("idle", $"stop: no sound in either direction for {idleFor / 1000}s (limit {limitMinutes} min)");
            return await StopCoreAsync(
                "timeout",
                new CallRefusal { Code = "stopped_idle", At = DateTimeOffset.UtcNow, LimitMinutes = limitMinutes },
                urgent: false).ConfigureAwait(false);
        }
        finally
        {
            EndSecurePauseAfterStopLocked();
            _transition.Release();
        }
    }

    /// <summary>
    /// Restarts the idle clock on the agent's say-so, and takes down any warning that is up.
    /// </summary>
    public async Task<bool> KeepTranslatingAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);

        try
        {
            if (Volatile.Read(ref _lifecycle) != LifecycleRunning)
            {
                return false;
            }

            // A click counts exactly as sound does: it restarts the idle clock, and it ends the
            // warning rather than leaving it on screen over a call that is going on.
            Volatile.Write(ref _lastActivityMs, _clock());
            var cleared = ClearIdleWarningLocked();
            _sessionLog("idle", cleared ? "kept: the warning ended" : "kept: no warning was up");

            return true;
        }
        finally
        {
            _transition.Release();
        }
    }

    /// <summary>
    /// How long the call may sit silent before the warning fires: the warning lead before the
    /// limit, but never less than half the limit.
    /// </summary>
    internal static long IdleWarnAfterMs(int limitMinutes)
    {
        var limitMs = limitMinutes * 60000L;
        // With a 10 minute limit: max(600000 - 60000, 300000) = 540000 ms.
        return Math.Max(limitMs - (long)IdleWarningLead.TotalMilliseconds, limitMs / 2);
    }

    /// <summary>
    /// The tenant's own figure once a mint has carried it, otherwise what the agent's settings
    /// say, clamped.
    /// </summary>
    private int IdleStopMinutesNow()
    {
        var fromTenant = Volatile.Read(ref _tenantIdleStopMinutes);
        // Zero or -1 means the tenant set no figure.
        return fromTenant > 0
            ? fromTenant
            : Settings.ClampIdleStopMinutes(_state.Current.Settings.IdleStopMinutes);
    }

    private bool ClearIdleWarningLocked()
    {
        if (!ResetIdleWarningLocked())
        {
            return false;
        }

        _state.Update(s => s with { IdleStopAt = null });
        return true;
    }

    private bool ResetIdleWarningLocked()
    {
        if (_idleWarnedAtMs == 0)
        {
            return false;
        }

        _idleWarnedAtMs = 0;
        SetIdleCheckPeriod(fast: false);
        return true;
    }

    /// <summary>
    /// Fast only while a warning is on screen, and never slower than the configured period.
    /// </summary>
    private void SetIdleCheckPeriod(bool fast)
    {
        // An infinite period means the timer is off, and a warning must not turn it on.
        if (_idlePeriod == Timeout.InfiniteTimeSpan)
        {
            return;
        }

        // A configured period already at or below one second is kept as it is.
        var period = fast && _idlePeriod > IdleWarningCheckInterval ? IdleWarningCheckInterval : _idlePeriod;
        try
        {
            _idleTimer.Change(period, period);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnIdleTick() => Forget(StopIfIdleAsync());

    /// <summary>
    /// Exchange to idle first makes the stop happen once; a second caller sees idle and returns
    /// false. Callers hold the transition lock.
    /// </summary>
    private async Task<bool> StopCoreAsync(string reason, CallRefusal? notice = null, bool urgent = false)
    {
        if (Interlocked.Exchange(ref _lifecycle, LifecycleIdle) == LifecycleIdle)
        {
            return false;
        }

        ResetIdleWarningLocked();

        // TranslateIntent is cleared immediately, so the rule closes the caller uplink during the
        // disconnect rather than after it.
        _state.Update(s => s with
        {
            TranslateIntent = false,
            OnHold = false,
            HeldAt = null,
            IdleStopAt = null,
            SameLanguageStopAt = null,
            Refusal = notice,
            Stopping = true,
        });
        _guard.Evaluate();

        try
        {
            await StopLegsAndSaveAsync(reason, urgent).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if stopping the legs threw, so Stopping never stays set.
            _state.Update(s => s with
            {
                Stopping = false,
                Incoming = WithoutErrorOf(notice, s.Incoming),
                Outgoing = WithoutErrorOf(notice, s.Outgoing),
            });
        }

        return true;
    }

    // A leg's error is cleared only when it carries the same code as the refusal the stop
    // recorded, so the refusal is shown once rather than twice.
    private static LegState WithoutErrorOf(CallRefusal? notice, LegState leg) =>
        notice is null || !string.Equals(leg.LastError?.Code, notice.Code, StringComparison.Ordinal)
            ? leg
            : leg with { LastError = null };

    /// <summary>
    /// Legs are stopped before passthrough is restored, so provider audio no longer arrives into a
    /// line that has gone back to passthrough.
    /// </summary>
    private async Task StopLegsAndSaveAsync(string reason, bool urgent)
    {
        try
        {
            await Task.WhenAll(
                _incoming.StopAsync(reason, urgent),
                _outgoing.StopAsync(reason, urgent)).ConfigureAwait(false);
        }
        finally
        {
            // Back to passing through unchanged, so turning translation off restores the default
            // line. Clears whatever is still queued too without closing anything, because the
            // drivers stay up to carry the next call.
            _audio.SetPassThrough(true);
            _audio.Flush(Direction.Incoming);
            _audio.Flush(Direction.Outgoing);
        }

        var settings = _state.Current.Settings;

        // When saving is not allowed the transcript and provider errors are discarded here rather
        // than kept for a later save.
        if (TranscriptConsented())
        {
            SaveTranscript(settings.TranscriptRetentionDays);
        }
        else
        {
            _transcripts.Purge();
            ForgetProviderErrors();
        }

        await LogCallCountersAsync().ConfigureAwait(false);
        RecordCallEnded(reason);

        // The call is over: its later events are background telemetry, recorded without a call.
        _telemetry.CallId = null;
    }

    /// <summary>
    /// What the call itself cost: the endpoint levels, the cable counters against where they
    /// started, the driver's totals, each leg's counters and each direction's flow.
    /// </summary>
    private async Task LogCallCountersAsync()
    {
        try
        {
            _sessionLog("levels", $"end {_state.Current.EndpointLevels.Describe()}");

            // Awaits the read started at the call's start; if it is still running, the end waits
            // for it.
            var start = await _cableAtStart.ConfigureAwait(false);
            var end = await Task.Run(ReadCablesSafely).ConfigureAwait(false);

            foreach (var line in DescribeCables(start, end))
            {
                _sessionLog("cable", $"end {line}");
            }

            var endHealth = _audio.Health;
            _sessionLog("audio", $"end {DescribeAudio(_healthAtStart, endHealth)}");

            _sessionLog("legs", $"end in: {DescribeLeg(_incomingAtStart, LegCounters.Of(_incoming))}");
            _sessionLog("legs", $"end out: {DescribeLeg(_outgoingAtStart, LegCounters.Of(_outgoing))}");

            // What each direction put through the mixer, and what the bed cost doing it. The
            // cable counts say the device was kept fed; these say whether the content was there
            // to feed it with.
            var callTime = DateTimeOffset.UtcNow - _callStartedAt;
            _sessionLog("flow", $"end in: {DescribeFlow(Direction.Incoming, _healthAtStart, endHealth, callTime)}");
            _sessionLog("flow", $"end out: {DescribeFlow(Direction.Outgoing, _healthAtStart, endHealth, callTime)}");
        }
        catch (Exception)
        {
            // The end has to go on regardless; the fault is counted.
            Interlocked.Increment(ref _backgroundFaults);
        }
    }

    /// <summary>
    /// One direction's flow over the call, the driver's totals minus what they read at its start.
    /// See <see cref="AudioHealth"/> for what each figure means.
    /// </summary>
    internal static string DescribeFlow(Direction direction, AudioHealth start, AudioHealth end, TimeSpan call)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        var incoming = direction == Direction.Incoming;
        var from = direction == Direction.Incoming ? start.IncomingFlow : start.OutgoingFlow;
        var to = incoming ? end.IncomingFlow : end.OutgoingFlow;
        // Any counter going backwards means the driver restarted, so the end totals are shown
        // without a plus sign and marked reset.
        var reset = to.IsBelow(from);
        var delta = reset ? to : to.Since(from);

        var sign = reset ? string.Empty : "+";
        var lastError = delta.Errors == 0 ? "none" : $"0x{delta.LastErrorHr:X8}";
        var invariant = CultureInfo.InvariantCulture;
        // Captured frames are multiplied by 0.01, so 250 frames print as 2.50s; sample counts
        // divide by 48000, so 96000 silent samples print as 2.00s.
        return string.Create(invariant,
            $"call={call.TotalSeconds:F1}s captured={sign}{delta.CapturedFrames * 0.01:F2}s refused={sign}{delta.RefusedFrames} silent={sign}{delta.SilentSamples / 48000d:F2}s stalls={sign}{delta.Stalls} empty={sign}{delta.EmptyWakes} errors={sign}{delta.Errors} last={lastError} gaps={sign}{delta.Gaps} bed={sign}{delta.BedWantedSamples / 48000d:F2}s bedmissing={sign}{delta.BedMissingSamples / 48000d:F2}s bedempty={sign}{delta.BedEmptyPeriods} latched={sign}{delta.LatchedSamples / 48000d:F2}s{(reset ? " reset" : string.Empty)}");
    }

    private CableDiagSnapshot? ReadCablesSafely()
    {
        try
        {
            return _readCables();
        }
        catch (Exception)
        {
            // A read that threw yields no snapshot, so the line reads "not reported" rather than
            // stopping the end-of-call flow.
            return null;
        }
    }

    /// <summary>The driver's totals over the call, start to finish. Counters only ever rise, so each is the delta.</summary>
    internal static string DescribeAudio(AudioHealth start, AudioHealth end)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        var from = AudioCounts(start);
        var to = AudioCounts(end);

        // A driver swapped or restarted mid-call starts over, so its totals run backwards rather
        // than zero. Say that instead of printing "-52" — the cable lines do the same.
        var reset = false;
        // One counter going backwards marks the whole line reset, and then every value printed is
        // the raw end total.
        for (var i = 0; i < to.Length; i++)
        {
            reset |= to[i] < from[i];
        }

        var sign = reset ? string.Empty : "+";
        long Delta(int i) => reset ? to[i] : to[i] - from[i];
        var invariant = CultureInfo.InvariantCulture;
        return string.Create(invariant,
            $"underruns={sign}{Delta(0)} overruns={sign}{Delta(1)} dropped={sign}{Delta(2)} flushed={sign}{Delta(3)} " +
            $"rawMs={sign}{Delta(4)}/{sign}{Delta(5)} rawPrimes={sign}{Delta(6)}/{sign}{Delta(7)} modePrimes={sign}{Delta(8)}/{sign}{Delta(9)} " +
            $"stuck={sign}{Delta(10)} ducking=0x{end.DuckingOptOutHr:X8}{(reset ? " reset" : string.Empty)}");
    }

    private static long[] AudioCounts(AudioHealth h) =>
        [
            h.Underruns,
            h.Overruns,
            h.DroppedFrames,
            h.FlushedFrames,
            h.IncomingRawMs,
            h.OutgoingRawMs,
            h.IncomingRawPrimings,
            h.OutgoingRawPrimings,
            h.IncomingTransitionPrimings,
            h.OutgoingTransitionPrimings,
            h.StuckStreams,
        ];

    internal readonly record struct LegCounters(long Dropped, long SlowEnqueues, long Faults, long PoolExhausted)
    {
        public static LegCounters Of(ProviderLeg leg) =>
            new(leg.DroppedFrames, leg.SlowEnqueues, leg.BackgroundFaults, leg.PoolExhausted);
    }

    /// <summary>Counter motion over the call, with the same reset rule as the cable lines.</summary>
    internal static string DescribeLeg(LegCounters start, LegCounters end)
    {
        var reset = end.Dropped < start.Dropped
            || end.SlowEnqueues < start.SlowEnqueues
            || end.Faults < start.Faults
            || end.PoolExhausted < start.PoolExhausted;

        // On a reset, from becomes all zeros so each printed value is the end total.
        var from = reset ? default : start;
        var sign = reset ? string.Empty : "+";
        var invariant = CultureInfo.InvariantCulture;
        return string.Create(invariant,
            $"dropped={sign}{end.Dropped - from.Dropped} slowEnqueues={sign}{end.SlowEnqueues - from.SlowEnqueues} faults={sign}{end.Faults - from.Faults} poolExhausted={sign}{end.PoolExhausted - from.PoolExhausted}{(reset ? " reset" : string.Empty)}");
    }

    /// <summary>
    /// The start-or-end reading of what the driver knows about a call's cables, one line per
    /// cable: its level, target and window minimum, and how far each counter moved.
    /// </summary>
    internal static IEnumerable<string> DescribeCables(CableDiagSnapshot? start, CableDiagSnapshot? end)
    {
        if (end is null || end.Cables.Count == 0)
        {
            yield return "not reported";
            yield break;
        }

        for (var i = 0; i < end.Cables.Count; i++)
        {
            var now = end.Cables[i];
            // A missing start reading, or a cable index beyond it, prints totals since the driver
            // started.
            var before = start is not null && i < start.Cables.Count ? (CableState?)start.Cables[i] : null;

            // Without a start reading, or after a reset, the counters are shown as the driver's
            // own totals, unsigned, and the line says which of the two it was.
            var reset = before is { } prior && (now.Overruns < prior.Overruns
                || now.Underruns < prior.Underruns
                || now.FormatMismatches < prior.FormatMismatches
                || now.Recentres < prior.Recentres
                || now.WriterSkips < prior.WriterSkips
                || now.ReaderSkips < prior.ReaderSkips);
            var sign = before is not null && !reset ? "+" : string.Empty;
            var prev = before is not null && !reset ? before.Value : default;
            var over = now.Overruns - prev.Overruns;
            var under = now.Underruns - prev.Underruns;
            var mismatch = now.FormatMismatches - prev.FormatMismatches;
            var recentre = now.Recentres - prev.Recentres;
            var recentreMs = now.RecentreMsDropped - prev.RecentreMsDropped;
            var skipWriter = now.WriterSkips - prev.WriterSkips;
            var skipWriterMs = now.WriterSkippedMs - prev.WriterSkippedMs;
            var skipReader = now.ReaderSkips - prev.ReaderSkips;
            var skipReaderMs = now.ReaderSkippedMs - prev.ReaderSkippedMs;
            var invariant = CultureInfo.InvariantCulture;
            yield return string.Create(invariant,
                $"{(char)('A' + i)}: level={now.LevelMs:F1}ms target={now.TargetMs:F1}ms min={now.WindowMinMs:F1}ms over={sign}{over} under={sign}{under} mismatch={sign}{mismatch} recentre={sign}{recentre}/{sign}{recentreMs:F1}ms skip=w{sign}{skipWriter}/{sign}{skipWriterMs:F1}ms,r{sign}{skipReader}/{sign}{skipReaderMs:F1}ms{(now.Flowing ? " flowing" : " idle")}{(before is null ? " since=driver-start" : reset ? " reset" : string.Empty)}");
        }
    }

    // ---- Telemetry ---------------------------------------------------------

    // Audio-format faults observed over this call only, by converting the driver's totals at the
    // end into deltas over the ones read at the start. Cumulative counts across calls mean nothing.
    private AudioHealth _healthAtStart = new();

    private void RecordCallEnded(string reason)
    {
        if (!_telemetry.IsEnabled)
        {
            return;
        }

        try
        {
            var duration = DateTimeOffset.UtcNow - _callStartedAt;
            _telemetry.Emit(ZenralixEvent.TranslateStop(reason, (int)duration.TotalMilliseconds));

            var health = _audio.Health;
            _telemetry.Emit(ZenralixEvent.AudioGlitches(
                underruns: health.Underruns - _healthAtStart.Underruns,
                overruns: health.Overruns - _healthAtStart.Overruns,
                droppedFrames: health.DroppedFrames - _healthAtStart.DroppedFrames));

            RecordLatency(Direction.Incoming, _audio.Latency.SummariseCall(Direction.Incoming));
            RecordLatency(Direction.Outgoing, _audio.Latency.SummariseCall(Direction.Outgoing));
        }
        catch (Exception)
        {
            // Reaching the end of the call regardless is more important than one line of telemetry.
            Interlocked.Increment(ref _backgroundFaults);
        }
    }

    private void RecordLatency(Direction direction, LatencySummary? summary)
    {
        // No summary, or one with zero frames, emits no latency event.
        if (summary is null || summary.Count <= 0)
        {
            return;
        }

        _telemetry.Emit(ZenralixEvent.Latency(
            direction,
            samples: summary.Count,
            p50Ms: (int)summary.P50Ms,
            p95Ms: (int)summary.P95Ms,
            p99Ms: (int)summary.P99Ms));
    }

    // ---- Transcript sink ---------------------------------------------------

    private void SaveTranscript(int retentionDays)
    {
        var items = _transcripts.Items;
        ProviderErrorNote[] notes;
        long dropped;
        using (_providerErrorsGate.EnterScope())
        {
            notes = _providerErrors.ToArray();
            dropped = _providerErrorsDropped;
        }

        // With no sink, or nothing said and nothing refused, no file is written.
        if (_sink is null || (items.Count == 0 && notes.Length == 0))
        {
            return;
        }

        try
        {
            _sink.Write(new CallTranscript
            {
                CallId = _callId,
                AgentUserId = _callAgentUserId,
                AgentEmail = _callAgentEmail,
                StartedAt = _callStartedAt,
                EndedAt = DateTimeOffset.UtcNow,
                Items = items,
                TrimmedLines = _transcripts.TrimmedItems,
                ProviderErrors = notes,
                DroppedProviderErrors = dropped,
                RetentionDays = retentionDays,
            });
        }
        catch (Exception)
        {
            // One failed transcript write must not stop the end of the call.
            Interlocked.Increment(ref _backgroundFaults);
        }
    }

    /// <summary>
    /// Order: unsubscribe first so no interruption or frame arrives mid-teardown, then stop the
    /// timer so no idle check races the stop, then stop the call, then dispose the legs it used.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_interruptions is not null)
        {
            _interruptions.Interrupted -= OnSystemInterruption;
        }

        await _idleTimer.DisposeAsync().ConfigureAwait(false);
        _audio.FrameCaptured -= OnFrameCaptured;
        await StopAsync("unknown").ConfigureAwait(false);
        await _incoming.DisposeAsync().ConfigureAwait(false);
        await _outgoing.DisposeAsync().ConfigureAwait(false);
        _guard.Dispose();
    }

    // --- callbacks ------------------------------------------------------

    private sealed record PendingCallerNotice(string Language, string Voice, int Generation);

    // Surface a refusal without touching lifecycle.
    private void Refuse(string code) =>
        _state.Update(s => s with { Refusal = new CallRefusal { Code = code, At = DateTimeOffset.UtcNow } });
    /// <summary>
    /// Runs on the audio thread for every captured frame, so it takes no lock; the lifecycle read
    /// alone keeps frames from held or stopped calls off the provider.
    /// </summary>
    private void OnFrameCaptured(Direction direction, CapturedFrame frame)
    {
        // Capture reaches the orchestrator for both directions; each frame goes to its own leg.
        if (Volatile.Read(ref _lifecycle) != LifecycleRunning)
        {
            return;
        }

        // Measured here, before the leg decides whether the frame leaves the machine: the check is
        // about what the microphone picked up.
        if (frame.Rms >= IdleActivityRms)
        {
            Volatile.Write(ref _lastActivityMs, _clock());
        }

        var leg = direction == Direction.Incoming ? _incoming : _outgoing;
        if (leg.SendFrame(frame.Pcm) && AnswersWithAudio(direction))
        {
            // Stamped only for audio that reaches the provider and will be answered with audio;
            // a stamp left standing would pair the next reply with audio it was not for.
            _audio.Latency.MarkCarried(direction);
        }
    }

    // Only a leg that answers with speech has a reply worth timing. One that answers with captions
    // alone, or whose provider emits no audio, never sends any back.
    private bool AnswersWithAudio(Direction direction)
    {
        var leg = (direction == Direction.Incoming ? _state.Current.Incoming : _state.Current.Outgoing);
        if (string.Equals(leg.OutputMode, "captions_only", StringComparison.Ordinal))
        {
            return false;
        }

        // What a provider can do, as classified at the mint. Unknown capabilities count as audio.
        return leg.Capabilities?.EmitsAudio != false;
    }

    /// <summary>
    /// Called from the leg for provider audio. Audio that is not PCM or L16 is reported once per
    /// content type and never played.
    /// </summary>
    void ILegObserver.OnAudio(Direction direction, DecodedAudio audio)
    {
        // Nothing is played while the call is held.
        if (Volatile.Read(ref _lifecycle) == LifecycleHeld)
        {
            return;
        }

        if (audio.SampleRate <= 0 || audio.Bytes.IsEmpty)
        {
            return;
        }

        if (!IsPcm(audio.ContentType))
        {
            ReportUnplayable(direction, audio.ContentType);
            return;
        }

        // The bytes are read as 16-bit samples; a payload of one byte casts to an empty span and
        // is dropped.
        var samples = MemoryMarshal.Cast<byte, short>(audio.Bytes.Span);
        if (samples.IsEmpty)
        {
            return;
        }

        _audio.Latency.MarkProviderAudio(direction);
        _audio.Play(direction, samples, audio.SampleRate);
    }

    private static bool IsPcm(string contentType) =>
        contentType.Contains("pcm", StringComparison.OrdinalIgnoreCase) ||
        contentType.Contains("l16", StringComparison.OrdinalIgnoreCase);

    // Once per format, because a stream that keeps sending is the same stream.
    private void ReportUnplayable(Direction direction, string contentType)
    {
        // Compared by content type only, so a stream switching between two unplayable types
        // reports each switch.
        if (string.Equals(_reportedUnplayableType, contentType, StringComparison.Ordinal))
        {
            return;
        }

        _reportedUnplayableType = contentType;
        ((ILegObserver)this).OnError(
            direction,
            $"The provider sent '{contentType}', which this build cannot play",
            "unplayable_audio",
            terminal: false,
            raw: null,
            vendorText: false);
    }

    void ILegObserver.OnState(Direction direction, TranslateState state)
    {
        SessionLog.Write("state", $"{direction} {state}");

        // Interrupted flushes the queue and resets latency pairing; Connecting and Reconnecting only reset pairing
        // because there is nothing queued to discard.
        if (state == TranslateState.Interrupted)
        {
            // The other side interrupted this one: what it was saying is no longer what the
            // call wants to hear, and playing it anyway would translate a half-sentence that
            // the rest of the exchange has already overtaken.
            _audio.Flush(direction);

            // What its queue held was the same thing, and the next transcript describes what
            // it says after the interruption — not a delivery that has to keep standing.
            _audio.Latency.ResetPairing(direction);
        }
        else if (state is TranslateState.Connecting or TranslateState.Reconnecting)
        {
            // A reconnecting leg starts a fresh exchange, so nothing measured before it may pair
            // with what it says next.
            _audio.Latency.ResetPairing(direction);
        }

        _state.UpdateLeg(direction, leg => leg with { State = state });
        _guard.Evaluate();

        // The outgoing leg translating is when the caller notice is played.
        if (direction == Direction.Outgoing && state == TranslateState.Live)
        {
            PlayCallerNotice();
        }
    }

    /// <summary>
    /// Plays the prepared notice into the outgoing line, at most once per language for the call.
    /// Skipped, and the skip logged, when the caller audio is not playing or no clip exists.
    /// </summary>
    private void PlayCallerNotice()
    {
        // Exchange takes the notice exactly once, so two Live reports cannot play it twice.
        var pending = Interlocked.Exchange(ref _pendingCallerNotice, null);
        if (pending is null)
        {
            return;
        }

        // A notice queued for an earlier generation is dropped rather than played into legs it was
        // not prepared for.
        if (Volatile.Read(ref _lifecycle) != LifecycleRunning || pending.Generation != Volatile.Read(ref _generation))
        {
            return;
        }

        var mode = _state.Current.CallerAudio;
        if (mode.State != CallerAudio.Live)
        {
            _sessionLog("notice", $"skipped: the caller audio is {mode.State}");
            return;
        }

        var clip = CallerNotices.For(pending.Language, pending.Voice);
        if (clip is null)
        {
            _sessionLog("notice", $"skipped: this build has no clip for {pending.Language}");
            return;
        }

        _audio.Play(Direction.Outgoing, clip.Pcm, clip.SampleRate);
        // Recorded only after playing, so a skipped notice can still be queued again for the same
        // language later in the call.
        Volatile.Write(ref _noticedLanguage, pending.Language);
        _sessionLog("notice", string.Create(CultureInfo.InvariantCulture, $"played {clip.Language}-{clip.Voice}, {clip.Milliseconds} ms, for {pending.Language}"));
    }

    void ILegObserver.OnMinted(Direction direction, MintResult mint)
    {
        // The first mint of the call settles the tenant's figure; a mint without one leaves the
        // agent's settings in charge.
        var tenantMinutes = mint.Constraints.IdleStopMinutes;
        // A mint without a tenant figure writes 0, so the latch is still taken and later mints
        // cannot set a tenant figure; IdleStopMinutesNow treats 0 as "use the agent's settings".
        var minutes = tenantMinutes is { } value ? Settings.ClampIdleStopMinutes(value) : 0;
        // Only the first mint of the call moves the value off -1; StartAsync resets it to -1 for
        // the next call.
        if (Interlocked.CompareExchange(ref _tenantIdleStopMinutes, minutes, -1) == -1 && minutes > 0)
        {
            _sessionLog("idle", string.Create(CultureInfo.InvariantCulture, $"limit {minutes} min, from the tenant"));
        }

        // A tenant that forbids the caller notice drops the one waiting for this leg.
        if (direction == Direction.Outgoing && mint.Constraints.CallerNotice is false &&
            Interlocked.Exchange(ref _pendingCallerNotice, null) is not null)
        {
            _sessionLog("notice", "off: the tenant forbids the caller's notice");
        }

        SessionLog.Write("mint", $"{direction} provider={mint.Provider.Provider} transport={mint.Provider.Transport} " +
            $"session={mint.SessionId} outputMode={mint.AppliedConfig.OutputMode} " +
            $"poolCapped={mint.AppliedConfig.PoolCapped}");
        _state.Update(state =>
        {
            var leg = (direction == Direction.Incoming ? state.Incoming : state.Outgoing) with
            {
                SessionId = mint.SessionId,
                ProviderId = mint.Provider.Provider,
                ProviderLabel = mint.Provider.Provider,
                Capabilities = mint.Provider.Capabilities,
                LegCeilingSeconds = mint.LegCeilingSeconds,
                OutputMode = mint.AppliedConfig.OutputMode,
                PoolCapped = mint.AppliedConfig.PoolCapped,
                LastError = null,
            };

            var updated = direction == Direction.Incoming ? state with { Incoming = leg } : state with { Outgoing = leg };

            updated = updated with { TranscriptPolicy = mint.TranscriptPolicy.For(state.Auth.UserId) };
            return mint.Usage is null ? updated : updated with { Usage = mint.Usage };
        });
        // When the policy now withholds visibility, transcripts already kept are dropped at once
        // rather than left until the call ends.
        if (!_state.Current.TranscriptPolicyNow.VisibilityAllowed)
        {
            _transcripts.Purge();
        }

        _guard.Evaluate();
    }

    void ILegObserver.OnTranscript(Direction direction, DecodedTranscript transcript)
    {
        if (!_state.Current.TranscriptPolicyNow.VisibilityAllowed)
        {
            if (_transcripts.Items.Count > 0)
            {
                _transcripts.Purge();
            }

            return;
        }

        _transcripts.Apply(direction, transcript);
    }

    void ILegObserver.OnUtteranceEnd(Direction direction, string leg)
    {
        if (!_state.Current.TranscriptPolicyNow.VisibilityAllowed)
        {
            return;
        }

        _transcripts.Harden(direction, leg);
    }

    private readonly record struct PendingLegs(Task Incoming, int Generation, string? Known);

    // --- language detection -------------------------------------------

    void ILegObserver.OnDetectedLanguage(Direction direction, string code)
    {
        if (direction != Direction.Incoming)
        {
            // Presentation only: the outgoing leg's detection decides nothing.
            _state.Update(s => s.Outgoing.DetectedSourceLanguage == code
                ? s
                : s with { Outgoing = s.Outgoing with { DetectedSourceLanguage = code } });
            return;
        }

        if (Volatile.Read(ref _lifecycle) == LifecycleIdle)
        {
            return;
        }

        // First reading wins: once the outgoing leg has minted in a language, restarting on
        // every later transcript would tear down calls for nothing.
        if (Volatile.Read(ref _detectedCustomerLanguage) is not null)
        {
            return;
        }

        if (_pinnedCustomerLanguage is { Length: > 0 })
        {
            // Pinned: the outgoing leg already exists, so the reading is only recorded.
            LatchOtherLanguage(code, pinned: true);
            return;
        }

        // Heard returns a tag only once the confirmation has settled on a language other than
        // pending; until then nothing is latched.
        if (Volatile.Read(ref _languageConfirmation).Heard(code) is { } settled)
        {
            LatchOtherLanguage(settled, pinned: false);
        }
    }

    void ILegObserver.OnPhraseEnded(Direction direction)
    {
        // Same-language detection only runs on the caller's leg, before any language is latched
        // and only while the customer language is left open.
        if (direction != Direction.Incoming
            || Volatile.Read(ref _lifecycle) == LifecycleIdle
            || Volatile.Read(ref _detectedCustomerLanguage) is not null
            || _pinnedCustomerLanguage is { Length: > 0 })
        {
            return;
        }

        switch (Volatile.Read(ref _languageConfirmation).PhraseEnded())
        {
            // Order matters: the agent-language case must be tested before the general Latch
            // case, which would otherwise latch the agent's language as the customer's.
            case { Verdict: PhraseVerdict.Latch, Tag: { } tag } when LanguageTags.Same(tag, _state.Current.Settings.AgentLanguage):
                ConfirmAgentLanguage(tag);
                break;

            case { Verdict: PhraseVerdict.Latch, Tag: { } tag }:
                // Not the agent's language: this is the customer's language, and it is what the
                // outgoing leg translates into.
                LatchOtherLanguage(tag, pinned: false);
                break;

            case { Verdict: PhraseVerdict.AgentLanguageFirst, Tag: { } tag }:
                OpenSameLanguageWindow(tag);
                break;

            case { Verdict: PhraseVerdict.OtherLanguage }:
                CloseSameLanguageWindow();
                break;
        }
    }

    /// <summary>
    /// The caller's phrase came back in the agent's own language, so there is nothing to
    /// translate and the call is stopped. Latching first keeps a second reading off this path.
    /// </summary>
    private void ConfirmAgentLanguage(string code)
    {
        // CompareExchange against null makes the first latch final; a racing OnDetectedLanguage or
        // window end cannot both latch and stop.
        if (Interlocked.CompareExchange(ref _detectedCustomerLanguage, code, null) is not null)
        {
            return;
        }

        LatchIncomingLanguage(code);
        // The generation is read now, so a restart before the queued stop runs makes it a no-op.
        StopForSameLanguageSoon(Volatile.Read(ref _generation));
    }

    private void LatchOtherLanguage(string code, bool pinned)
    {
        // Only the first latch of the call starts the outgoing leg; later readings return here.
        if (Interlocked.CompareExchange(ref _detectedCustomerLanguage, code, null) is not null)
        {
            return;
        }

        LatchIncomingLanguage(code);
        _guard.Evaluate();

        // A pinned language already started the outgoing leg; starting it again would revoke the
        // session it is connecting on.
        if (pinned)
        {
            return;
        }

        // Not awaited: this runs on a leg callback, and StartOutgoingAsync waits for the
        // transition lock.
        Forget(StartOutgoingAsync(code, Volatile.Read(ref _generation)));
    }

    void ILegObserver.OnError(
        Direction direction,
        string message,
        string? code,
        bool terminal,
        string? raw,
        bool vendorText)
    {
        // vendorText is the provider's verbatim message, which may carry anything. So the text
        // never reaches the log; it is kept only with the call's transcript when saving is on.
        var line = vendorText
            ? " message=<provider text withheld; kept with the call's transcript when saving is on>"
            : $" message={message}" + (raw is { Length: > 0 } ? $" raw={raw}" : string.Empty);
        _sessionLog("error", $"{direction} code={code ?? "none"} terminal={terminal}{line}");

        if (vendorText)
        {
            KeepProviderError(new ProviderErrorNote
            {
                Direction = direction,
                At = DateTimeOffset.UtcNow,
                Code = code,
                Terminal = terminal,
                Message = message,
                Raw = raw,
            });
        }

        _state.UpdateLeg(direction, leg => leg with { LastError = new LegError { Message = message, Code = code, Terminal = terminal } });

        _guard.Evaluate();

        // The provider refused a same-language pair: there is nothing to translate, so the call
        // is stopped.
        if (terminal && string.Equals(code, "same_language", StringComparison.Ordinal))
        {
            // Only a terminal same_language refusal stops the call; a non-terminal one leaves it
            // running.
            StopForSameLanguageSoon(Volatile.Read(ref _generation));
        }
    }

    private void KeepProviderError(ProviderErrorNote note)
    {
        using (_providerErrorsGate.EnterScope())
        {
            // Capped at MaxProviderErrors; beyond 50 only the count rises, so a provider repeating
            // one refusal cannot grow the list without bound.
            if (_providerErrors.Count >= MaxProviderErrors)
            {
                _providerErrorsDropped++;
                return;
            }

            _providerErrors.Add(note);
        }
    }

    private void ForgetProviderErrors()
    {
        using (_providerErrorsGate.EnterScope())
        {
            _providerErrors.Clear();
            _providerErrorsDropped = 0;
        }
    }

    private bool TranscriptConsented()
    {
        var current = _state.Current;
        return current.TranscriptPolicyNow.SavingAllowed && current.Settings.SavesTranscriptsFor(current.Auth.UserId);
    }

    // Off the calling thread, because the stop takes the transition lock the caller may be holding.
    private void StopForSameLanguageSoon(int generation) =>
        Forget(Task.Run(() => StopForSameLanguageAsync(generation)));

    /// <summary>
    /// Runs as a fire-and-forget task, so it re-checks both lifecycle and generation under the
    /// lock; a stop queued for a call that has since been restarted or resumed must not end the new
    /// one.
    /// </summary>
    private async Task StopForSameLanguageAsync(int generation)
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _lifecycle) != LifecycleRunning ||
                generation != Volatile.Read(ref _generation))
            {
                return;
            }

            await StopForSameLanguageLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _transition.Release();
        }
    }

    private async Task StopForSameLanguageLockedAsync()
    {
        _sessionLog("stop", "same language: the caller speaks the agent's language, so the call passes through untranslated");
        try
        {
            await StopCoreAsync(
                "client_end",
                new CallRefusal { Code = "same_language", At = DateTimeOffset.UtcNow },
                urgent: true).ConfigureAwait(false);
        }
        finally
        {
            EndSecurePauseAfterStopLocked();
        }
    }

    private void OpenSameLanguageWindow(string code)
    {
        var generation = Volatile.Read(ref _generation);
        var stopAt = DateTimeOffset.UtcNow + _sameLanguageWindow;

        _state.Update(s => s.TranslateIntent
            && !s.OnHold
            && s.Incoming.DetectedSourceLanguage is null
                ? s with { SameLanguageStopAt = stopAt }
                : s);
        _guard.Evaluate();

        Forget(Task.Run(() => StopWhenSameLanguageWindowEndsAsync(code, generation)));
    }

    private void LatchIncomingLanguage(string code) =>
        _state.Update(s => s with
        {
            Incoming = s.Incoming with { DetectedSourceLanguage = code },
            SameLanguageStopAt = null,
        });

    // The caller went on in a way that does not confirm the agent's language, so the window is
    // no longer shown as armed.
    private void CloseSameLanguageWindow()
    {
        _state.Update(s => s.SameLanguageStopAt is null ? s : s with { SameLanguageStopAt = null });
        _guard.Evaluate();
    }

    /// <summary>
    /// The window is only armed, never held open: when it ends, the stop happens only if the phrase
    /// tag is still the agent's language, the confirmation agrees, and no other language was
    /// latched in the meantime.
    /// </summary>
    private async Task StopWhenSameLanguageWindowEndsAsync(string code, int generation)
    {
        await Task.Delay(_sameLanguageWindow).ConfigureAwait(false);

        // Checked once before taking the lock so a stale window does not queue behind a
        // transition, and again inside it because the call may have moved on while waiting.
        if (Volatile.Read(ref _lifecycle) != LifecycleRunning ||
            generation != Volatile.Read(ref _generation))
        {
            return;
        }

        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _lifecycle) != LifecycleRunning ||
                generation != Volatile.Read(ref _generation))
            {
                return;
            }

            if (!LanguageTags.Same(code, _state.Current.Settings.AgentLanguage) ||
                !Volatile.Read(ref _languageConfirmation).TryConfirmAtWindowEnd() ||
                Interlocked.CompareExchange(ref _detectedCustomerLanguage, code, null) is not null)
            {
                CloseSameLanguageWindow();
                return;
            }

            LatchIncomingLanguage(code);
            _sessionLog("language", "window ended: no other language after the first phrase of the agent's language");
            await StopForSameLanguageLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _transition.Release();
        }
    }

    /// <summary>
    /// Faults from fire-and-forget work have nowhere else to land, so each one is counted in
    /// BackgroundFaults; reading Exception marks it observed so it is not raised as unobserved.
    /// </summary>
    private void Forget(Task task) =>
        task.ContinueWith(
            static (t, s) =>
            {
                _ = t.Exception;
                ((SessionOrchestrator)s!).CountBackgroundFault();
            },
            this,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    private void CountBackgroundFault() => Interlocked.Increment(ref _backgroundFaults);

    /// <summary>
    /// The generation passed in is the one current when the outgoing leg was asked for; a restart
    /// or resume bumps it, and this start then does nothing.
    /// </summary>
    private async Task StartOutgoingAsync(string customerLanguage, int generation)
    {
        // Under the same lock the transition uses, so a restart and a mint already in flight
        // cannot each revoke the other's session ID.
        await _transition.WaitAsync().ConfigureAwait(false);
        Task start;
        try
        {
            if (Volatile.Read(ref _lifecycle) != LifecycleRunning ||
                generation != Volatile.Read(ref _generation))
            {
                return;
            }

            var current = _state.Current;
            var settings = current.Settings;

            // Reached when a detected or pinned language matches the agent's. The stop is queued
            // rather than run here because this method holds the transition lock.
            if (LanguageTags.Same(customerLanguage, settings.AgentLanguage))
            {
                // The customer speaks the agent's language: there is nothing to translate, so the
                // call stops instead of starting the outgoing leg.
                StopForSameLanguageSoon(generation);
                return;
            }

            // The latch is reset only by ending the legs, so at most one outgoing mint happens per
            // set of legs even if detection and FinishLegsAsync both arrive.
            if (Interlocked.Exchange(ref _outgoingStarted, 1) == 1)
            {
                return;
            }

            var gender = VoiceCatalog.ForMint(settings.AgentVoiceGender, current.Auth.AcceptsSpeakerMatch);
            // The notice is queued only once per language per call; a resume into the same
            // language does not play it twice.
            if (settings.CallerNoticeEnabled && !LanguageTags.Same(customerLanguage, Volatile.Read(ref _noticedLanguage)))
            {
                Volatile.Write(ref _pendingCallerNotice, new PendingCallerNotice(customerLanguage, gender, generation));
            }

            start = _outgoing.StartAsync(new LegRequest
            {
                SourceLanguage = settings.AgentLanguage,
                TargetLanguage = customerLanguage,
                VoiceGender = gender,
                CallId = _callId,
            });
        }
        finally
        {
            _transition.Release();
        }

        // Awaited after the lock is released so a slow mint does not block holds, stops or the
        // idle check.
        await start.ConfigureAwait(false);
    }
}
