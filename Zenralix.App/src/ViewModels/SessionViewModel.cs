using System.Collections.ObjectModel;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;
using Zenralix.Session;

namespace Zenralix.App.ViewModels;

// The session page. This is the only screen a step has, and it is assembled from
// what the session orchestrator decided rather than from what the screen believes: the state
// it shows is `AppHost.State.Current`, and failures of its commands reach the report callback.
// The level bars are polled at ~30 Hz off the window clock — a view state the audio layer
// publishes, not a clock this code owns.
public sealed partial class SessionViewModel : ObservableObject
{
    private readonly AppHost host;
    private readonly Action<Exception> report;

    // Setting the two language/voice properties below also saves them; while Apply() writes
    // them back from an event the save is suppressed, or every load would persist what it read.
    private bool suppressWrites;

    private LanguageOption agentLanguage;
    private LanguageOption customerLanguage;
    private VoiceOption incomingVoice;
    private VoiceOption agentVoice;

    private double incomingLevel;
    private double outgoingLevel;

    // The caller-audio element's tone: set in RebuildCallerAudio exactly as the status
    // indicator's is in RebuildStatus. Idle says nothing — the element is absent.
    private StatusTone callerAudioTone;

    // When a leg started translating and the session id it carries — the rotation countdown is
    // computed from the leg's ceiling off ITS session's own start. Daemon-pushed snapshots carry
    // no started-at, so the start is observed from the Live transition — and re-read on a
    // NEW sessionId for the same direction: a rotation replaces this leg's session, and its own
    // ceiling runs from ITS start.
    private readonly Dictionary<Direction, (string SessionId, DateTimeOffset Started)> legStarted = new();

    private AppState state = new AppState();

    // The band's levels are polled 30 times a second, and the text the band binds to is
    // computed from that same clock — so the fields behind them are kept only to raise a
    // change event exactly once.
    private string rotationText = string.Empty;
    private string callerAudioText = string.Empty;

    // The idle warning's text the last refresh wrote — the countdown is recomputed 30
    // times a second, and the status indicator is rebuilt with it only when the text changes.
    private string idleWarningShown = string.Empty;

    private IReadOnlyList<VoiceOption> voices = VoiceOption.All(false);

    // The daemon's host notices — shown exactly as pushed, never rewritten here.
    public ObservableCollection<StatusNotice> OutputNotices { get; } = new();

    public string StatusText { get; private set; } = Loc.T("StatusReady");

    public string MinutesText { get; private set; } = string.Empty;

    public string ErrorText { get; private set; } = string.Empty;

    public SessionViewModel(AppHost host, Action<Exception> report)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(report);
        this.host = host;
        this.report = report;

        AgentLanguages = LanguageCatalog.Agent();
        CustomerLanguages = LanguageCatalog.Customer();
        Voices = VoiceOption.All(false);

        // The can-execute lambdas read live state, but the buttons re-query them only when Apply
        // raises CanExecuteChanged. A property that changes between state pushes does not refresh
        // them by itself.
        StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart, report);
        StopCommand = new AsyncRelayCommand(StopAsync, () => CanStop, report);
        PowerCommand = new AsyncRelayCommand(TogglePowerAsync, () => CanTogglePower, report);
        HoldCommand = new AsyncRelayCommand(ToggleHoldAsync, () => CanHold, report);
        SecurePauseCommand = new AsyncRelayCommand(ToggleSecurePauseAsync, () => CanSecurePause, report);
        KeepTranslatingCommand = new AsyncRelayCommand(KeepTranslatingAsync, () => ShowIdleWarning, report);

        // Apply runs last because it raises CanExecuteChanged on every command, so all six
        // commands must already exist. It also fills the selections from the state the host holds
        // now.
        Apply(host.State.Current);
    }

    // Built once and never reordered; the selected item is a member of its own list by
    // reference, which keeps the ComboBox's selection valid.
    public IReadOnlyList<LanguageOption> AgentLanguages { get; }

    public IReadOnlyList<LanguageOption> CustomerLanguages { get; }

    // The built-in voice choices. "match" is offered only when the auth answer grants
    // this agent's voice.
    public IReadOnlyList<VoiceOption> Voices
    {
        get => voices;
        private set => Set(ref voices, value);
    }

    public AsyncRelayCommand StartCommand { get; }

    public AsyncRelayCommand StopCommand { get; }

    public AsyncRelayCommand PowerCommand { get; }

    public AsyncRelayCommand HoldCommand { get; }

    public AsyncRelayCommand SecurePauseCommand { get; }

    public AsyncRelayCommand KeepTranslatingCommand { get; }

    public LanguageOption AgentLanguage
    {
        get => agentLanguage;
        set
        {
            // The save fires only on a real change outside Apply. Set returns false for the same
            // value, so reselecting the current item saves nothing.
            if (Set(ref agentLanguage, value) && !suppressWrites && value is not null)
            {
                PersistLanguages();
            }
        }
    }

    public LanguageOption CustomerLanguage
    {
        get => customerLanguage;
        set
        {
            if (Set(ref customerLanguage, value) && !suppressWrites && value is not null)
            {
                PersistLanguages();
            }
        }
    }

    // The language heard on the incoming leg — text only, not control.
    public string DetectedLanguageText =>
        state.Incoming.DetectedSourceLanguage is { Length: > 0 } language
            ? Loc.Format("DetectedLanguage", Loc.LanguageName(language))
            : string.Empty;

    public bool HasDetectedLanguage => DetectedLanguageText.Length > 0;

    public VoiceOption IncomingVoice
    {
        get => incomingVoice;
        set
        {
            if (Set(ref incomingVoice, value) && !suppressWrites && value is not null)
            {
                host.SaveSettings(state.Settings with { IncomingVoiceGender = value.Code });
            }
        }
    }

    public VoiceOption AgentVoice
    {
        get => agentVoice;
        set
        {
            if (Set(ref agentVoice, value) && !suppressWrites && value is not null)
            {
                host.SaveSettings(state.Settings with { AgentVoiceGender = value.Code });
            }
        }
    }

    // Whether the selected voice applies: when the daemon reports a VoiceSelection
    // other than "gender", voice selection is unavailable and the UI must say so instead of
    // offering a control the child would ignore. Absent capabilities never narrow.
    public bool IsVoiceSelectable
    {
        get
        {
            var capabilities = state.Incoming.Capabilities;
            return capabilities is null || string.Equals(capabilities.VoiceSelection, "gender", StringComparison.Ordinal);
        }
    }

    public bool ShowVoiceUnavailable => !IsVoiceSelectable;

    public bool HasOutputNotices => OutputNotices.Count > 0;

    public string RotationText
    {
        get => rotationText;
        private set
        {
            if (Set(ref rotationText, value))
            {
                Raise(nameof(HasRotation));
            }
        }
    }

    public bool HasRotation => rotationText.Length > 0;

    public bool IsPowerOn => state.Power is PowerState.On or PowerState.OnWithWarning;

    public bool IsTranslating => state.TranslateIntent;

    public string PowerText => state.Power switch
    {
        PowerState.Off => Loc.T("PowerOff"),
        PowerState.Starting => Loc.T("PowerStarting"),
        PowerState.On or PowerState.OnWithWarning => IsTranslating ? Loc.T("PowerOn") : Loc.T("PowerOnPassThrough"),
        _ => Loc.T("PowerError"),
    };

    public string PowerButtonText => IsPowerOn ? Loc.T("BtnPowerOff") : Loc.T("BtnPowerOn");

    public string ToggleButtonText => IsTranslating ? Loc.T("BtnStopTranslation") : Loc.T("BtnStartTranslation");

    /// <summary>
    /// While audio could not be started at all, the power control stays disabled. It is also
    /// disabled during Starting, so a second press cannot overlap a power-on in flight.
    /// </summary>
    public bool CanTogglePower => host.AudioUnavailable is null && state.Power != PowerState.Starting;

    public bool ShowPowerButton => state.Power is PowerState.Off or PowerState.Error;

    public bool CanStart =>
        host.Session is not null && state.Auth.Kind == AuthKind.SignedIn
        && IsPowerOn && !state.TranslateIntent && !state.Stopping;

    public bool CanStop => host.Session is not null && state.TranslateIntent;

    public bool IsOnHold => state.OnHold;

    public string HoldButtonText => IsOnHold ? Loc.T("BtnResume") : Loc.T("BtnHold");

    public bool CanHold => host.Session is not null && state.TranslateIntent;

    public string HoldDescription => Loc.T("DescHold");

    public bool IsSecurePaused => state.SecurePaused;

    public string SecurePauseButtonText => IsSecurePaused ? Loc.T("BtnSecureResume") : Loc.T("BtnSecurePause");

    public string SecurePauseButtonTitle =>
        IsSecurePaused ? Loc.T("BtnSecureResumeTitle") : Loc.T("BtnSecurePauseTitle");

    /// <summary>
    /// Resume stays available while secure-paused even after translation intent ends, so the pause
    /// can always be lifted.
    /// </summary>
    public bool CanSecurePause => host.Session is not null && (state.TranslateIntent || state.SecurePaused);

    public string SecurePauseDescription => Loc.T("DescSecurePause");

    // The caller-audio indicator: text and tone both come off the daemon's one
    // truth, and the tone is the information carrier. Idle says nothing, and the band hides then.
    public string CallerAudioText
    {
        get => callerAudioText;
        private set
        {
            if (Set(ref callerAudioText, value))
            {
                Raise(nameof(ShowCallerAudio));
            }
        }
    }

    // Set by RebuildCallerAudio from the caller-audio state — not every indicator is an error,
    // and the tone must never imply more or less than the truth.
    public StatusTone CallerAudioTone
    {
        get => callerAudioTone;
        private set => Set(ref callerAudioTone, value);
    }

    public bool ShowCallerAudio => callerAudioText.Length > 0;

    // The probe's last-resort confirmation — the sentence names the device.
    public string CallerFallbackText =>
        Loc.Format(CallerBand.FallbackKey(state.CallerAudio), "Zenralix Meeting Microphone");

    /// <summary>
    /// The fallback confirmation shows for every Failed reason except these two. A muted
    /// endpoint and an unheard customer have their own wording.
    /// </summary>
    public bool ShowCallerFallback => state.CallerAudio is
    {
        State: CallerAudio.Failed,
        ReasonCode: not ("endpoint_muted" or "customer_unheard"),
    };

    // The refusal/notice the refused user SEES, named in the language this UI is in:
    // the wording is this UI's, from the daemon's code, so the opaque audit string never
    // reaches the screen. Empty when none (or no code the UI names).
    public string RefusalText => state.Refusal?.Code switch
    {
        "call_already_active" => Loc.T("RefusedSecondCall"),
        "call_on_hold" => Loc.T("RefusedCallOnHold"),
        "workstation_busy" => Loc.T("RefusedWorkstationBusy"),
        "stopped_idle" => Loc.Format(
            "NoticeStoppedIdle", state.Refusal?.LimitMinutes ?? Settings.ClampIdleStopMinutes(state.Settings.IdleStopMinutes)),
        "same_language" => Loc.T("NoticeSameLanguage"),
        "same_language_pair" => Loc.T("RefusedSameLanguagePair"),
        _ => string.Empty,
    };

    public bool HasRefusal => RefusalText.Length > 0;

    // The idle-stop warning: recomputed off the engine's one deadline, so the
    // countdowns cannot disagree. Empty when no warning is in force.
    public string IdleWarningText => IdleWarning(state);

    public StatusTone StatusTone { get; private set; }

    // The indicator's accessible name — its full value, on which an assistive tool announces
    // its changes.
    public string StatusAnnouncement => Loc.Format("A11yStatusIndicator", StatusText);

    // What serves the call — the incoming leg's provider label, when the daemon reports one.
    public string ProviderText
    {
        get
        {
            var provider = state.Incoming.ProviderLabel;
            return provider is { Length: > 0 }
                ? Loc.Format("CapabilityProvider", provider) : string.Empty;
        }
    }

    public bool HasProvider => ProviderText.Length > 0;

    public StatusTone MinutesTone { get; private set; }

    public bool HasMinutes => MinutesText.Length > 0;

    // The specialist-terms banner's texts: the fixed heading and the current terminology's
    // description.
    public string TerminologyText => Loc.T("TerminologyManaged");

    public string TerminologySummary => TerminologyWording.Describe(state.TerminologyNow);

    // The portal the screen links to, as the host names it.
    public Uri PortalUri => host.PortalUri;

    public bool HasError => ErrorText.Length > 0;

    public double IncomingLevel
    {
        get => incomingLevel;
        private set => Set(ref incomingLevel, value);
    }

    public double OutgoingLevel
    {
        get => outgoingLevel;
        private set => Set(ref outgoingLevel, value);
    }

    // Pull the shell's current answer into the screen. Called from the window's dispatcher
    // when the state changes, and once at construction.
    public void Apply(AppState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        state = next;

        // The finally below always clears the flag, even when a lookup throws. An empty
        // AgentLanguages or CustomerLanguages list would throw at the [0] fallback.
        suppressWrites = true;
        try
        {
            AgentLanguage = AgentLanguages.FirstOrDefault(o => o.Code == next.Settings.AgentLanguage) ?? AgentLanguages[0];
            CustomerLanguage = CustomerLanguages.FirstOrDefault(o => o.Code == next.Settings.CustomerLanguage) ?? CustomerLanguages[0];

            // "match" is offered only when the auth answer grants this agent's voice — the list
            // rebuilds on that answer, so a denied agent's screen never lists it.
            if (next.Auth.AcceptsSpeakerMatch != Voices.Any(v => v.Code == "match"))
            {
                Voices = VoiceOption.All(next.Auth.AcceptsSpeakerMatch);
            }

            // A stored code that is not in the current list selects null. For example, "match"
            // stays saved after the grant is withdrawn. The setters never save a null, so the
            // stored setting is left as it was.
            IncomingVoice = Voices.FirstOrDefault(v => v.Code == next.Settings.IncomingVoiceGender);
            AgentVoice = Voices.FirstOrDefault(v => v.Code == next.Settings.AgentVoiceGender);
        }
        finally
        {
            suppressWrites = false;
        }

        // The order is load-bearing. RebuildStatus reads callerAudioText, so RebuildCallerAudio
        // must run first against the new state. The leg clocks are tracked before anything reads
        // them.
        TrackLegStart(Direction.Incoming, next.Incoming);
        TrackLegStart(Direction.Outgoing, next.Outgoing);
        RebuildOutputNotices(next);
        RebuildCallerAudio();
        RebuildStatus(next);
        RebuildMinutes(next);
        // These are raised by name as strings, so renaming one of the properties silently stops
        // its binding from updating.
        RaiseAll("IsPowerOn", "IsTranslating", "PowerText", "PowerButtonText", "ToggleButtonText",
                 "CanStart", "CanStop", "CanTogglePower", "ShowPowerButton",
                 "StatusText", "StatusTone", "StatusAnnouncement", "ProviderText", "HasProvider", "ErrorText", "HasError",
                 "MinutesText", "MinutesTone", "HasMinutes", "DetectedLanguageText",
                 "HasDetectedLanguage", "IsVoiceSelectable", "ShowVoiceUnavailable", "HasOutputNotices",
                 "TerminologySummary", "PortalUri",
                 "IsOnHold", "HoldButtonText", "CanHold", "IsSecurePaused", "SecurePauseButtonText",
                 "SecurePauseButtonTitle", "CanSecurePause", "ShowCallerFallback", "CallerFallbackText",
                 "RefusalText", "HasRefusal", "IdleWarningText", "ShowIdleWarning");
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        PowerCommand.RaiseCanExecuteChanged();
        HoldCommand.RaiseCanExecuteChanged();
        SecurePauseCommand.RaiseCanExecuteChanged();
        KeepTranslatingCommand.RaiseCanExecuteChanged();
    }

    // Called by the window's timer at ~30 Hz: the band meters off the audio layer's published
    // levels, the rotation countdown off the legs' own clocks. No levels read 0 and a leg with
    // no ceiling shows nothing.
    public void Tick()
    {
        var levels = host.Levels;
        // Levels are clamped to 0..1 and then scaled to a percentage. A published 1.4 reads 100,
        // 0.37 reads 37, and a negative value reads 0.
        IncomingLevel = levels is null ? 0 : Math.Clamp(levels.Incoming, 0, 1) * 100;
        OutgoingLevel = levels is null ? 0 : Math.Clamp(levels.Outgoing, 0, 1) * 100;

        // This is recomputed every tick. The setter raises a change only when the formatted text
        // differs, which happens about once a second.
        RotationText = ComputeRotation();

        // Recovering and Held texts carry live seconds, so they are rebuilt every tick and not
        // only when state changes.
        var callerShown = callerAudioText;
        RebuildCallerAudio();

        // The idle countdown: recomputed every tick off the daemon's deadline, the status
        // indicator carrying it rebuilt only when its text changes.
        var warning = IdleWarningText;
        // Ordinal comparison against the last text shown. The status line is rebuilt once per
        // visible change, roughly once a second during a countdown, and not 30 times a second.
        // The caller-audio text it may carry counts down the same way.
        if (!string.Equals(warning, idleWarningShown, StringComparison.Ordinal)
            || !string.Equals(callerShown, callerAudioText, StringComparison.Ordinal))
        {
            idleWarningShown = warning;
            RebuildStatus(state);
            RaiseAll("IdleWarningText", "StatusText", "StatusTone", "StatusAnnouncement");
        }
    }

    private async Task StartAsync()
    {
        if (host.Session is { } session)
        {
            await session.StartAsync();
        }
    }

    private async Task StopAsync()
    {
        if (host.Session is { } session)
        {
            await session.StopAsync("client_end");
        }
    }

    private async Task TogglePowerAsync()
    {
        if (IsPowerOn)
        {
            await host.PowerOffAsync();
        }
        else
        {
            await host.PowerOnAsync();
        }
    }

    // The hold: one control, labeled both ways.
    private async Task ToggleHoldAsync()
    {
        if (host.Session is not { } session)
        {
            return;
        }

        if (state.OnHold)
        {
            await session.ResumeAsync();
        }
        else
        {
            await session.HoldAsync();
        }
    }

    // Keep translating: the idle warning's one deliberate answer, enabled only while the
    // warning is showing.
    private async Task KeepTranslatingAsync()
    {
        if (host.Session is not { } session)
        {
            return;
        }

        await session.KeepTranslatingAsync();
    }

    // Secure mode: one control, labeled both ways.
    private async Task ToggleSecurePauseAsync()
    {
        if (host.Session is not { } session)
        {
            return;
        }

        if (state.SecurePaused)
        {
            await session.SecureResumeAsync();
        }
        else
        {
            await session.SecurePauseAsync();
        }
    }

    private void PersistLanguages()
    {
        var next = state.Settings with
        {
            AgentLanguage = agentLanguage?.Code ?? state.Settings.AgentLanguage,
            CustomerLanguage = customerLanguage?.Code,
        };

        // A Save that would land on the same language at both ends is refused here, and the
        // settings are left untouched.
        if (LanguageTags.Same(next.AgentLanguage, next.CustomerLanguage))
        {
            host.RefuseLanguagePair();
            return;
        }

        host.SaveSettings(next);

        // Rebuilt legs start from the new settings — but only when a session is running and
        // it is not on hold.
        if (!state.TranslateIntent || host.Session is null || state.OnHold)
        {
            return;
        }

        // This notice is written straight to the status line. The next Apply or idle-warning
        // change rebuilds the status and replaces it.
        StatusText = Loc.T("NoticeRestarting");
        StatusTone = StatusTone.Warning;
        RaiseAll("StatusText", "StatusTone", "StatusAnnouncement");

        RestartAsync();
    }

    private async Task RestartAsync()
    {
        try
        {
            if (host.Session is null)
            {
                return;
            }
            await host.Session.RestartAsync();
        }
        catch (Exception error)
        {
            // A restart failure goes to the same report callback the commands use. The status line
            // is not rolled back here.
            report(error);
        }
    }

    // Observes when each leg is truly producing and with WHICH session — this records the
    // instant the leg first appears so its own ceiling's countdown runs from it. A Live
    // leg WITHOUT a session id is not tracked, and one arriving with a NEW session id is a
    // rotation's replacement — so its clock restarts too.
    private void TrackLegStart(Direction direction, LegState leg)
    {
        // Any state other than Live drops the record, and so does a missing or empty
        // session id. A leg that later returns to Live starts a fresh clock, even when it
        // carries the same session id.
        if (leg.State != TranslateState.Live || leg.SessionId is not { Length: > 0 } sessionId)
        {
            legStarted.Remove(direction);
            return;
        }

        // The same session id keeps its first observed start. Only a different id, meaning a
        // rotation's replacement, resets the clock to now.
        if (!legStarted.TryGetValue(direction, out var started) || started.SessionId != sessionId)
        {
            // The start is the moment this screen saw the transition, not when the daemon started
            // the session. The countdown can therefore run slightly long.
            legStarted[direction] = (sessionId, DateTimeOffset.UtcNow);
        }
    }

    // The nearest leg ceiling in view, off the ceiling's own session's clock.
    private string ComputeRotation()
    {
        TimeSpan? nearest = null;
        foreach (var (direction, (_, started)) in legStarted)
        {
            var leg = direction == Direction.Incoming ? state.Incoming : state.Outgoing;
            // A leg without a ceiling, or with a ceiling of zero or less, contributes nothing. If
            // no tracked leg has one, the band text is empty and HasRotation is false.
            if (leg.LegCeilingSeconds is not { } seconds || seconds <= 0)
            {
                continue;
            }

            // Worked example: a ceiling of 3600 s on a leg started 59 min 30 s ago leaves 30 s,
            // which renders as "00:30". An overrun is pinned at zero and does not go negative.
            var remaining = TimeSpan.FromSeconds(seconds) - (DateTimeOffset.UtcNow - started);
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            // On equal remaining time, the first leg enumerated keeps its place.
            if (nearest is not null && remaining >= nearest.Value)
            {
                continue;
            }

            nearest = remaining;
        }

        if (nearest is not { } countdown)
        {
            return string.Empty;
        }

        // Minutes come from TotalMinutes and are not wrapped into hours. 75 minutes reads "75:00",
        // and 1 h 5 min 9 s reads "65:09".
        return Loc.Format("RotationCountdown", $"{(int)countdown.TotalMinutes:00}:{countdown.Seconds:00}");
    }

    private void RebuildOutputNotices(AppState next)
    {
        // The collection is cleared and refilled on every Apply. Each state push replaces the
        // notices wholesale, so none outlive the state that produced them.
        OutputNotices.Clear();
        AddNotice(OutputNotices, next.Incoming, Direction.Incoming);
        AddNotice(OutputNotices, next.Outgoing, Direction.Outgoing);

        // The endpoints' own level notices, in the order given: a silent endpoint is an error,
        // a quiet one a warning.
        foreach (var notice in EndpointLevelNotices.For(next))
        {
            OutputNotices.Add(new StatusNotice(
                Loc.Format(notice.Key, notice.Endpoint, notice.Percent),
                notice.Silent ? StatusTone.Error : StatusTone.Warning));
        }

        Raise(nameof(HasOutputNotices));
    }

    private static void AddNotice(ObservableCollection<StatusNotice> into, LegState leg, Direction direction)
    {
        // An Idle leg never yields a notice, even if it still reports captions-only or audioless
        // capabilities.
        if (leg.State == TranslateState.Idle)
        {
            return;
        }

        // The provider leg kept working but no response audio arrived: output_mode
        // "captions_only" — an expected configuration state, not a broken leg, so it is a
        // notice and never the error line.
        var captionsOnly = string.Equals(leg.OutputMode, "captions_only", StringComparison.Ordinal);

        // A leg whose engine has no speech output delivers text only — the same expected-state
        // wording as captions_only: a notice, never the error line.
        var audioless = leg.Capabilities is { EmitsAudio: false };
        if (!captionsOnly && !audioless)
        {
            return;
        }

        // The inbound wording names its provider; the outbound wording is shared.
        var key = leg.PoolCapped
            ? "StatusCaptionsOnly"
            : direction == Direction.Incoming
                ? captionsOnly ? "StatusCaptionsOnlyProvider" : "StatusNoAudioFromProvider"
                : "StatusCaptionsOnlyOutbound";
        into.Add(new StatusNotice(Loc.T(key), StatusTone.Warning));
    }

    // The caller-audio indicator: silence during a live call is the failure the eye
    // cannot catch, so the caller-audio state is the whole of its content. Idle says nothing
    // (the band hides).
    private void RebuildCallerAudio()
    {
        var caller = state.CallerAudio;
        var key = CallerBand.Key(caller);
        var (text, tone) = caller.State switch
        {
            CallerAudio.Live => (Loc.T(key), StatusTone.Active),
            CallerAudio.Waiting => (Loc.T(key), StatusTone.Warning),
            CallerAudio.Held => (Loc.Format(key, Elapsed(state.HeldAt)), StatusTone.Warning),
            CallerAudio.CaptionsOnly => (Loc.T(key), StatusTone.Warning),
            CallerAudio.Recovering => (Loc.Format(key, SecondsLeft(caller.RetryUntil)), StatusTone.Error),
            CallerAudio.Failed =>
                (caller.Endpoint is { } endpoint ? Loc.Format(key, endpoint) : Loc.T(key), StatusTone.Error),
            _ => (string.Empty, StatusTone.Idle),
        };

        // Secure mode stops speaking by the operator's own act: the indicator states
        // that rather than claiming anything is wrong.
        if (state.SecurePaused && caller.State is CallerAudio.Waiting or CallerAudio.Live
            or CallerAudio.CaptionsOnly)
        {
            text = Loc.T("CallerSilentSecurePaused");
            tone = StatusTone.Warning;
        }

        CallerAudioText = text;
        CallerAudioTone = tone;
    }

    // mm:ss since the given instant, an unknown instant rendered as zeros.
    private static string Elapsed(DateTimeOffset? since)
    {
        if (since is not { } instant)
        {
            return "00:00";
        }

        var elapsed = DateTimeOffset.UtcNow - instant;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        return $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
    }

    // Idle-stop: the warning's text, with the seconds left until the deadline; empty
    // when no warning is in force.
    private static string IdleWarning(AppState state)
    {
        if (state.IdleStopAt is not { } deadline)
        {
            return string.Empty;
        }

        return Loc.Format("NoticeIdleWarning", SecondsLeft(deadline));
    }

    // One instant-to-go rule for every countdown this window shows: whole seconds, rounded
    // up — 7.5s reads as 8s, 0.2s as 1s.
    private static int SecondsLeft(DateTimeOffset? until) =>
        until is not { } deadline
            ? 0
            : Math.Max(0, (int)Math.Ceiling((deadline - DateTimeOffset.UtcNow).TotalSeconds));

    private void RebuildStatus(AppState next)
    {
        // The refusal is shown on the status line only while the state names it as the
        // status refusal.
        var refusalShown = next.StatusRefusal is not null ? RefusalText : string.Empty;
        (StatusText, StatusTone) = Describe(next, host, callerAudioText, refusalShown);
        ErrorText = DescribeError(next);
    }

    private static (string Text, StatusTone Tone) Describe(
        AppState state, AppHost host, string callerText, string refusalText)
    {
        // No capture engine, no translating — named, not silent.
        if (host.AudioUnavailable is { Length: > 0 } unavailable)
        {
            return (Loc.Format("ErrAudioStartFailed", unavailable), StatusTone.Error);
        }

        // A named refusal is the one thing the agent must see: above the session states
        // below because those name what the session is doing — a refused start had nothing to do.
        if (refusalText.Length > 0)
        {
            return (refusalText, StatusTone.Warning);
        }

        // The idle-stop warning: above every state below it, because those read as
        // everything is fine and the warning must read as it matters.
        if (IdleWarning(state) is { Length: > 0 } warning)
        {
            return (warning, StatusTone.Warning);
        }

        // Stop owns the header.
        if (state.Stopping)
        {
            return (Loc.T("StatusStopping"), StatusTone.Info);
        }

        // Not signed in and not translating — the login screen owns this moment.
        if (state.Auth.Kind != AuthKind.SignedIn && !state.TranslateIntent)
        {
            return (Loc.T("StatusSignInFirst"), StatusTone.Idle);
        }

        // The audio driver is not yet usable and no session is under way.
        if (state.Driver.Status is DriverStatus.Unknown or DriverStatus.Missing && !state.TranslateIntent)
        {
            return (Loc.T("StatusDriverFirst"), StatusTone.Warning);
        }

        // The secure-pause truth sits above the caller-audio and connection states below: a
        // leg finishing its reconnect while secure mode is on must not paint the window as live.
        if (state.TranslateIntent && state.SecurePaused)
        {
            return (Loc.T("StatusSecurePaused"), StatusTone.Warning);
        }

        // A live session whose caller audio is lost says so BEFORE the generic
        // connecting/translating words below. Only while translating.
        if (state.TranslateIntent && state.CallerAudio.State is CallerAudio.Recovering
                or CallerAudio.Failed && callerText.Length > 0)
        {
            return (callerText, StatusTone.Error);
        }

        // The held state sits ahead of the legs' connection states, which would otherwise
        // paint the window as live.
        if (state.OnHold)
        {
            return (Loc.T("StatusOnHold"), StatusTone.Warning);
        }

        // A leg error outranks the power and connection states. The same text also fills
        // ErrorText, so it can appear both in the header and in the error band.
        if (DescribeError(state) is { Length: > 0 } error)
        {
            return (error, StatusTone.Error);
        }

        if (state.Power == PowerState.Error)
        {
            return (Loc.T("PowerError"), StatusTone.Error);
        }

        if (state.Power is not (PowerState.On or PowerState.OnWithWarning))
        {
            // Off reads as a prompt to turn audio on; Starting names itself. Both use the idle
            // tone because nothing has failed.
            return (Loc.T(state.Power == PowerState.Starting ? "PowerStarting" : "StatusAudioFirst"), StatusTone.Idle);
        }

        // Audio is on but the settings could not be read, and no session is running: the
        // screen names the cause instead of reading as plainly idle.
        if (!state.TranslateIntent && host.SettingsLoadError is { Length: > 0 } settingsError)
        {
            return (Loc.T("StatusSettingsUnread"), StatusTone.Warning);
        }

        // The worse of the two legs speaks for the pair. With incoming Live and outgoing
        // Reconnecting, the header says reconnecting.
        switch (Worst(state.Incoming.State, state.Outgoing.State))
        {
            case TranslateState.Connecting:
                return (Loc.T("StatusConnecting"), StatusTone.Info);
            case TranslateState.Reconnecting:
                return (Loc.T("StatusReconnecting"), StatusTone.Warning);
            // Muted counts as translating. The session is live even though one side is silent.
            case TranslateState.Live or TranslateState.Rotating or TranslateState.Muted:
                return (Loc.T("StatusTranslating"), StatusTone.Active);
            // Error also lands here, but a leg in Error normally carries a LastError that
            // DescribeError has already shown above.
            default:
                return (Loc.T("StatusReady"), StatusTone.Idle);
        }
    }

    private static TranslateState Worst(TranslateState a, TranslateState b)
    {
        static int Rank(TranslateState s) => s switch
        {
            TranslateState.Error => 4,
            TranslateState.Reconnecting => 3,
            TranslateState.Connecting => 2,
            TranslateState.Live or TranslateState.Rotating or TranslateState.Muted => 1,
            _ => 0,
        };

        // On equal rank the first argument wins. Live, Rotating and Muted share a rank, so the
        // incoming leg's state is kept.
        return Rank(a) >= Rank(b) ? a : b;
    }

    // The incoming leg's error, else the outgoing one's — empty keeps the band out of the
    // layout. A code this UI names is said in this UI's language; otherwise the
    // message is shown behind the error prefix.
    private static string DescribeError(AppState state)
    {
        // Only one error is shown. The incoming error hides the outgoing one until it clears.
        if ((state.Incoming.LastError ?? state.Outgoing.LastError) is not { } error)
        {
            return string.Empty;
        }

        return RefusalWording.KeyFor(error.Code) is { } key
            ? Loc.T(key)
            : Loc.Format("ErrPrefix", error.Message);
    }

    // The minutes band: nothing when the band does not show; otherwise its text,
    // with the rounded minutes when they are known.
    private void RebuildMinutes(AppState next)
    {
        var band = MinutesBand.Of(next.Usage);

        MinutesText = band.Text;

        // A low balance is a warning, an exhausted one an error, anything else says nothing.
        MinutesTone = !band.Shows
            ? StatusTone.Idle
            : band.Standing switch
            {
                MinutesStanding.Low => StatusTone.Warning,
                MinutesStanding.Exhausted => StatusTone.Error,
                _ => StatusTone.Idle,
            };
    }
}
