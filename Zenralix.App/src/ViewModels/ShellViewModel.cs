using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.UI.Dispatching;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The whole application's model: every tab's model, the announcer, and the 15 Hz timer
/// that refreshes the read-only indicators.
///
/// <para>Sitting on a dispatcher queue, this marshals every state change it observes onto
/// the UI thread, which is all the threading the models need to think about.</para>
/// </summary>
public sealed class ShellViewModel : ObservableObject, System.IDisposable
{
    /// <summary>
    /// 66 ms gives about 15 ticks a second.
    /// </summary>
    private static readonly TimeSpan TickInterval = System.TimeSpan.FromMilliseconds(66);

    private readonly AppHost host;
    private readonly DispatcherQueue dispatcher;
    private readonly DispatcherQueueTimer timer;

    // State and transcript changes coalesce: while one pass is queued, further ones stand
    // down, and the queued pass reads whatever the freshest arrival left behind.

    private AppState pendingState;
    private IReadOnlyList<TranscriptItem> pendingTranscript;
    private int statePassScheduled;
    private int transcriptPassScheduled;

    private int ticks;
    private bool disposed;

    /// <summary>
    /// Null until the first snapshot, so the first one announces nothing.
    /// </summary>
    private AppState announcedState;
    private bool onScreen = true;

    public ShellViewModel(AppHost host, DispatcherQueue dispatcher, System.Action requestQuit = null)
    {
        System.ArgumentNullException.ThrowIfNull(host);
        System.ArgumentNullException.ThrowIfNull(dispatcher);

        this.host = host;
        this.dispatcher = dispatcher;

        Account = new AccountViewModel(host, Report);
        Session = new SessionViewModel(host, Report);
        Devices = new DevicesViewModel(host, Report);
        Driver = new DriverViewModel(host, Report);
        SettingsView = new SettingsViewModel(host, Report);
        Diagnostics = new DiagnosticsViewModel(host);
        Update = new UpdateViewModel(host, Report, requestQuit);
        Transcript = new TranscriptViewModel();

        host.State.Changed += OnStateChanged;
        host.Transcripts.Changed += OnTranscriptChanged;

        timer = dispatcher.CreateTimer();
        timer.Interval = TickInterval;
        timer.IsRepeating = true;
        timer.Tick += OnTick;
        timer.Start();
    }

    /// <summary>Speaks announcements to screen readers.</summary>
    public Announcer Announcer { get; } = new();

    public AccountViewModel Account { get; }
    public SessionViewModel Session { get; }
    public DevicesViewModel Devices { get; }
    public DriverViewModel Driver { get; }
    public SettingsViewModel SettingsView { get; }
    public DiagnosticsViewModel Diagnostics { get; }

    public UpdateViewModel Update { get; }
    public TranscriptViewModel Transcript { get; }

    // --- shell chrome -----------------------------------------------------------

    // The subtitle under the title.
    public string Descriptor => Loc.T("AppDescriptor");

    private string lastError = string.Empty;

    public string LastError
    {
        get => lastError;
        private set
        {
            if (Set(ref lastError, value))
            {
                Raise(nameof(HasLastError));
                // Fires only when the text actually changes, so the same error reported twice is
                // spoken once.
                Announcer.Announce(value, assertive: true, "zenralix.failure");
            }
        }
    }

    public bool HasLastError => lastError.Length > 0;

    /// <summary>Dismisses the banner; the next failure shows again.</summary>
    public RelayCommand ClearErrorCommand => field ??= new RelayCommand(() => LastError = string.Empty);

    // --- lifecycle --------------------------------------------------------------

    /// <summary>Copies the current state into every model the instant the window exists.</summary>
    public void Prime()
    {
        ApplyState(host.State.Current);
        Transcript.Apply(host.Transcripts.Items);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;

        timer.Stop();
        timer.Tick -= OnTick;
        host.State.Changed -= OnStateChanged;
        host.Transcripts.Changed -= OnTranscriptChanged;
    }

    // --- work -------------------------------------------------------------------

    public void Report(System.Exception error)
    {
        System.ArgumentNullException.ThrowIfNull(error);
        var description = Describe(error);

        // Already on the UI thread, the error is shown at once rather than queued behind other
        // work.
        if (dispatcher.HasThreadAccess)
        {
            LastError = description;
            return;
        }

        // If enqueueing fails the error is dropped.
        dispatcher.TryEnqueue(() => LastError = description);
    }

    // --- internals --------------------------------------------------------------

    // An error with a known stable code is worded from the localized table; any other
    // shows its own message.
    private static string Describe(System.Exception error)
    {
        var key = FailureWording.KeyFor(error);
        if (key is null)
        {
            return error.Message;
        }

        return Loc.T(key);
    }

    // The host raises changes from its own threads; each is handed to the dispatcher before
    // it touches a model.
    private void OnStateChanged(AppState next)
    {
        // Written before the latch check, so a pass that is already queued still picks up this
        // newest snapshot.
        Volatile.Write(ref pendingState, next);
        // Only the caller that flips the latch from 0 to 1 enqueues; the others rely on the pass
        // already queued.
        if (Interlocked.Exchange(ref statePassScheduled, 1) == 1)
        {
            return;
        }

        // Failed to enqueue: clear the latch, or every later change would be swallowed.
        if (!dispatcher.TryEnqueue(DrainState))
        {
            Interlocked.Exchange(ref statePassScheduled, 0);
        }
    }

    private void OnTranscriptChanged(IReadOnlyList<TranscriptItem> items)
    {
        Volatile.Write(ref pendingTranscript, items);
        if (Interlocked.Exchange(ref transcriptPassScheduled, 1) == 1)
        {
            return;
        }

        if (!dispatcher.TryEnqueue(DrainTranscript))
        {
            Interlocked.Exchange(ref transcriptPassScheduled, 0);
        }
    }

    private void DrainState()
    {
        // Cleared before reading, so a change arriving during the pass schedules a fresh one
        // instead of being lost.
        Interlocked.Exchange(ref statePassScheduled, 0);
        var latest = Volatile.Read(ref pendingState);
        if (latest is not null)
        {
            ApplyState(latest);
        }
    }

    private void DrainTranscript()
    {
        Interlocked.Exchange(ref transcriptPassScheduled, 0);
        var latest = Volatile.Read(ref pendingTranscript);
        if (latest is not null)
        {
            Transcript.Apply(latest);
        }
    }

    private void ApplyState(AppState next)
    {
        Account.Apply(next);
        Session.Apply(next);
        Devices.Apply(next);
        Driver.Apply(next);
        SettingsView.Apply(next);
        Diagnostics.Apply(next);
        Update.Apply(next);
        // Visibility is decided per snapshot by policy, using the host's current items rather than
        // the pending batch.
        Transcript.SetVisible(next.TranscriptPolicyNow.VisibilityAllowed, host.Transcripts.Items);
        // Runs after Session.Apply, because the failure and idle announcements read Session's new
        // text.
        AnnounceChanges(next);
    }

    /// <summary>
    /// The four things worth interrupting a screen reader's other speech for, each spoken
    /// the moment its condition turns on. None of them fire on the first snapshot seen.
    /// </summary>
    private void AnnounceChanges(AppState next)
    {
        var kinds = StateAnnouncements.Between(announcedState, next);
        // Recorded before speaking, so the next comparison is against this snapshot.
        announcedState = next;

        foreach (var kind in kinds)
        {
            switch (kind)
            {
                case AnnouncementKind.Failure:
                    // Speaks the session's status wording rather than the raw error.
                    Announcer.Announce(Session.StatusText, assertive: true, "zenralix.failure");
                    break;
                case AnnouncementKind.TranslationStarted:
                    Announcer.Announce(Loc.T("A11yTranslationStarted"), assertive: false, "zenralix.translate");
                    break;
                case AnnouncementKind.TranslationStopped:
                    Announcer.Announce(Loc.T("A11yTranslationStopped"), assertive: false, "zenralix.translate");
                    break;
                case AnnouncementKind.IdleWarning:
                    // Assertive, like a failure: it is the one moment the user must act to
                    // keep the call going.
                    Announcer.Announce(Session.IdleWarningText, assertive: true, "zenralix.idle");
                    break;
            }
        }
    }

    private void OnTick(DispatcherQueueTimer sender, object args) => TickNow();

    private void TickNow()
    {
        Session.Tick();

        // Diagnostics refresh on every fifteenth tick, about once a second.
        if (++ticks % 15 == 0)
        {
            Diagnostics.Tick();
        }
    }

    /// <summary>
    /// Stops the 15 Hz tick while the app is off screen: every piece of the periodic work
    /// only writes observables the window is not showing.
    /// </summary>
    public void SetOnScreen(bool onScreen)
    {
        // Repeated calls with the same value, or calls after Dispose, change nothing and never
        // restart a stopped timer.
        if (disposed || this.onScreen == onScreen)
        {
            return;
        }
        this.onScreen = onScreen;

        if (onScreen)
        {
            // Resyncs immediately rather than showing stale values.
            TickNow();
            timer.Start();
        }
        else
        {
            timer.Stop();
        }
    }
}

public static class StateAnnouncements
{
    /// <summary>
    /// The announcements between <paramref name="previous"/> and <paramref name="next"/>,
    /// in the order they should be spoken.
    ///
    /// <para>A <c>null</c> <paramref name="previous"/> means no prior snapshot has been seen
    /// yet: nothing is announced for it. Otherwise:</para>
    ///
    /// <list type="bullet">
    /// <item>A failure (<see cref="FailureSignature"/>) announces only when it was not
    /// already present in <paramref name="previous"/>.</item>
    /// <item>Translation starting or stopping announces only on an actual flip.</item>
    /// <item>The idle warning announces when the idle stop time first appears.</item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<AnnouncementKind> Between(AppState? previous, AppState next)
    {
        System.ArgumentNullException.ThrowIfNull(next);
        if (previous is null)
        {
            return System.Array.Empty<AnnouncementKind>();
        }

        // Capacity is a hint; up to three kinds can be added.
        var kinds = new List<AnnouncementKind>(2);

        var failure = FailureSignature(next);
        // A repeated identical failure stays silent; a cleared one followed by the same one
        // announces again.
        if (failure.Length > 0 && !string.Equals(failure, FailureSignature(previous), System.StringComparison.Ordinal))
        {
            kinds.Add(AnnouncementKind.Failure);
        }

        if (previous.TranslateIntent != next.TranslateIntent)
        {
            // Follows intent, not the legs' actual state.
            kinds.Add(next.TranslateIntent ? AnnouncementKind.TranslationStarted : AnnouncementKind.TranslationStopped);
        }

        // A flip IN means the notice arrived.
        if (!previous.IdleStopAt.HasValue
            && next.IdleStopAt.HasValue)
        {
            kinds.Add(AnnouncementKind.IdleWarning);
        }

        return kinds;
    }

    /// <summary>
    /// A stable token for what is failing, empty when nothing is. <see cref="LegError.Code"/>
    /// is the stable code, so two successive different failures both announce; the
    /// <see cref="LegError.Message"/> is the fallback when no code is set. A power error and
    /// a leg in its error state carry no detail of their own, so they map to fixed tokens.
    /// </summary>
    private static string FailureSignature(AppState state)
    {
        if (state.Incoming.LastError is { } incoming)
        {
            // The side prefix keeps the same code on each leg distinct, so a move from one leg to
            // the other still announces.
            return "in:" + (incoming.Code ?? incoming.Message);
        }
        if (state.Outgoing.LastError is { } outgoing)
        {
            return "out:" + (outgoing.Code ?? outgoing.Message);
        }
        if (state.Power == PowerState.Error)
        {
            return "power";
        }
        // Checked last, so a leg error without detail announces only when nothing more specific is
        // set.
        if (state.Incoming.State == TranslateState.Error || state.Outgoing.State == TranslateState.Error)
        {
            return "leg";
        }
        return string.Empty;
    }
}
