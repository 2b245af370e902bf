using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Platform.Doctor;

namespace Zenralix.App.ViewModels;

/// <summary>
/// Doctor: a staggered list, each row its check, its verdict and
/// one sentence of guidance the user can act on, and a copyable report with the
/// skipped lines kept and the secrets dropped. It must run without a call.
/// </summary>
public sealed class DiagnosticsViewModel : ObservableObject
{
    /// <summary>
    /// A rebuild count at or above this turns the row from Info to Warning; 1 to 9 stay Info, 0 is
    /// Idle.
    /// </summary>
    private const long RebuildsWorthAsking = 10;

    private readonly AppHost host;
    private readonly List<DoctorFinding> findings = [];
    private AppState state = new();
    private string statusText = string.Empty;
    private string audioNotice = string.Empty;

    /// <summary>
    /// The notice sequence the user closed. Kept apart from the notice itself
    /// so a closed notice never comes back when the same health is republished.
    /// </summary>
    private long dismissedNoticeSequence;

    /// <summary>
    /// The notice currently shown, carried here only so Dismiss can name what
    /// it is closing. The card reads <see cref="AudioNotice"/>.
    /// </summary>
    private long displayedNoticeSequence;

    public DiagnosticsViewModel(AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        this.host = host;

        CopyCommand = new(Copy);
        DismissNoticeCommand = new(DismissNotice);
        // The run is offered only while no conversation is live; a run that throws shows its
        // message as the status instead of escaping the command.
        RunCommand = new(RunAsync, () => !SessionLive, ex => StatusText = ex.Message);

        // Builds the rows at once so the page is populated before the first state change arrives.
        Apply(host.State.Current);
    }

    public ObservableCollection<DoctorCheckRow> Checks { get; } = [];
    public ObservableCollection<DiagnosticRow> AudioRows { get; } = [];
    public ObservableCollection<DiagnosticRow> Rows { get; } = [];
    public AsyncRelayCommand RunCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand DismissNoticeCommand { get; }

    public string StatusText
    {
        get => statusText;
        private set => Set(ref statusText, value);
    }

    public bool HasChecks => Checks.Count > 0;

    /// <summary>
    /// The notice above the findings. Empty when there is none to explain, in
    /// which case <see cref="HasAudioNotice"/> hides the band.
    /// </summary>
    public string AudioNotice
    {
        get => audioNotice;
        private set
        {
            if (Set(ref audioNotice, value)) Raise(nameof(HasAudioNotice));
        }
    }

    public bool HasAudioNotice => audioNotice.Length > 0;

    /// <summary>
    /// A reminder that the notice is about this computer, not the call the
    /// other person is hearing.
    /// </summary>
    public string NoticeScopeText => Loc.T("AudioNoticeScope");

    /// <summary>True while a conversation is running.</summary>
    public bool SessionLive =>
        state.TranslateIntent
        || state.Incoming.State != TranslateState.Idle
        || state.Outgoing.State != TranslateState.Idle;

    public string PreconditionText => Loc.T("DoctorPrecondition");
    public StatusTone PreconditionTone => SessionLive ? StatusTone.Warning : StatusTone.Idle;
    public string QuotaNoticeText => Loc.T("DoctorQuotaNotice");
    public string NotRunText => Loc.T("DoctorNotRun");

    public void Apply(AppState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        state = next;
        Rebuild();
        // SessionLive and PreconditionTone are computed from state, so they must be raised by hand
        // after state changes.
        RaiseAll(nameof(SessionLive), nameof(PreconditionTone));
        // Re-evaluates the canExecute guard, so the Run button enables or disables as a
        // conversation starts or stops.
        RunCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-reads the figures behind the rows that are not findings, so
    /// audio-graph rebuilds or the session's observer fault counter advance
    /// while Doctor is open.
    /// </summary>
    public void Tick() => Rebuild();

    private static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(60);

    private async Task RunAsync()
    {
        StatusText = Loc.T("DoctorRunning");
        // Rows and findings from an earlier run are cleared first, so a new run never mixes
        // verdicts from two runs.
        Checks.Clear();
        findings.Clear();
        Raise(nameof(HasChecks));

        // The runner works on the state captured at the start, so an Apply during the run does not
        // change what it checks.
        AppState snapshot = state;
        DoctorRunner runner = new(new MiddlewareDoctorServices(host), null);
        // Progress captures the UI context it is created on, so OnFinding runs on the UI thread
        // and may touch Checks directly.
        Progress<DoctorFinding> progress = new(OnFinding);

        // A hung probe must not leave the user staring at "running" forever; the
        // bound is generous enough for a slow network.
        using var cts = new CancellationTokenSource(RunTimeout);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where StatusText and the collections
            // are bound. The token also cancels the start of Task.Run itself, if the bound elapses
            // before it starts.
            await Task.Run(() => runner.RunAsync(snapshot, progress, cts.Token), cts.Token).ConfigureAwait(true);
            StatusText = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here; the command's error handler deals with any other
            // exception, and the telemetry below is then not emitted.
            StatusText = Loc.T("DoctorRunTimedOut");
        }

        // One event per run, with counts only - never the address, the account
        // or a check's detail.
        host.Telemetry.Emit(ZenralixEvent.DoctorRun(
            findings.Count(f => f.Status == DoctorStatus.Pass),
            findings.Count(f => f.Status == DoctorStatus.Warn),
            findings.Count(f => f.Status == DoctorStatus.Fail)));
        // Raised again at the end so the list visibility is correct even when no finding arrived.
        Raise(nameof(HasChecks));
    }

    private void OnFinding(DoctorFinding finding)
    {
        // Only verdicts go into the report list; a Running marker would otherwise be counted and
        // copied as a result.
        if (finding.Status != DoctorStatus.Running)
        {
            Record(finding);
        }

        // Match by CheckId, NOT by reference: a check can arrive twice in a
        // row - Running, then its verdict - and an identity match would add a
        // second row for it.
        DoctorCheckRow row = ToRow(finding);
        for (int i = 0; i < Checks.Count; i++)
        {
            if (Checks[i].CheckId != row.CheckId)
            {
                continue;
            }

            // The Running marker carries no verdict; replacing the row with it
            // would undo the verdict this row already shows.
            if (finding.Status != DoctorStatus.Running)
            {
                Checks[i] = row;
            }
            return;
        }

        Checks.Add(row);
        // HasChecks changes only when the count changes, so replacing a row in place needs no
        // raise.
        Raise(nameof(HasChecks));
    }

    private void Record(DoctorFinding finding)
    {
        // One entry per CheckId: a later verdict for the same check replaces the earlier one, so
        // counts never double.
        for (int i = 0; i < findings.Count; i++)
        {
            if (findings[i].CheckId == finding.CheckId)
            {
                findings[i] = finding;
                return;
            }
        }
        findings.Add(finding);
    }

    private static DoctorCheckRow ToRow(DoctorFinding finding) => new(
        finding.CheckId,
        TitleFor(finding.CheckId),
        DetailFor(finding),
        VerdictFor(finding.Status),
        ToneFor(finding.Status));

    /// <summary>
    /// Any unknown id falls through to the entitlement title, so a new check id shows under that
    /// title until added here.
    /// </summary>
    private static string TitleFor(string checkId) => checkId switch
    {
        "driver_endpoints" => Loc.T("CheckDriverEndpoints"),
        "driver_cable" => Loc.T("CheckDriverCable"),
        "driver_levels" => Loc.T("CheckDriverLevels"),
        "agent_devices" => Loc.T("CheckAgentDevices"),
        "remote_session" => Loc.T("CheckRemoteSession"),
        "aec_reference" => Loc.T("CheckAecReference"),
        "connectivity" => Loc.T("CheckConnectivity"),
        _ => Loc.T("CheckEntitlement"),
    };

    /// <summary>
    /// Every status that is not a verdict, including Running, reads as running.
    /// </summary>
    private static string VerdictFor(DoctorStatus status) => status switch
    {
        DoctorStatus.Pass => Loc.T("DoctorPass"),
        DoctorStatus.Warn => Loc.T("DoctorWarn"),
        DoctorStatus.Fail => Loc.T("DoctorFail"),
        DoctorStatus.Skipped => Loc.T("DoctorSkipped"),
        _ => Loc.T("DoctorCheckRunning"),
    };

    private static StatusTone ToneFor(DoctorStatus status) => status switch
    {
        DoctorStatus.Pass => StatusTone.Active,
        DoctorStatus.Warn => StatusTone.Warning,
        DoctorStatus.Fail => StatusTone.Error,
        DoctorStatus.Skipped => StatusTone.Idle,
        _ => StatusTone.Info,
    };

    private static string DetailFor(DoctorFinding finding)
    {
        DoctorSentence sentence = DoctorWording.For(finding);
        return Loc.Format(sentence.Key, [.. sentence.Args]);
    }

    /// <summary>
    /// Refreshes the notice, then brings the Audio rows and the other rows up
    /// to date.
    /// </summary>
    private void Rebuild()
    {
        RefreshNotice();
        Sync(AudioRows, BuildAudio());
        Sync(Rows, Build());
    }

    /// <summary>
    /// Brings the live collection in line with what should be shown, changing a
    /// single row rather than handing every binding a reset on each refresh.
    /// </summary>
    private static void Sync(ObservableCollection<DiagnosticRow> live, List<DiagnosticRow> next)
    {
        // A count change resets the whole list, since rows may appear or vanish in the middle,
        // such as an optional audio row.
        if (live.Count != next.Count)
        {
            live.Clear();
            foreach (DiagnosticRow row in next)
            {
                live.Add(row);
            }
            return;
        }

        for (int i = 0; i < next.Count; i++)
        {
            // Equals relies on value equality of DiagnosticRow; only changed rows are replaced, so
            // unchanged bindings are left as they are.
            if (!Equals(live[i], next[i]))
            {
                live[i] = next[i];
            }
        }
    }

    private void RefreshNotice()
    {
        // The gate compares the current notice with the dismissed sequence, so a republish of the
        // same sequence stays hidden.
        AudioNoticeEntry? entry = AudioNoticeGate.ToShow(host.CurrentAudioNotice, dismissedNoticeSequence);
        // Zero means nothing is shown; DismissNotice treats it as nothing to close.
        displayedNoticeSequence = entry?.Sequence ?? 0;
        AudioNotice = entry is null
            ? string.Empty
            : !string.IsNullOrEmpty(entry.Key) ? Loc.T(entry.Key) : entry.Text;
    }

    private void DismissNotice()
    {
        // With no notice shown, closing must not overwrite the remembered dismissed sequence with
        // zero.
        if (displayedNoticeSequence == 0)
        {
            return;
        }

        dismissedNoticeSequence = displayedNoticeSequence;
        displayedNoticeSequence = 0;
        AudioNotice = string.Empty;
    }

    private List<DiagnosticRow> BuildAudio()
    {
        List<DiagnosticRow> rows =
        [
            new(
                Loc.T("SectionAudioGraph"),
                host.AudioUnavailable ?? state.Power.ToString(),
                host.AudioUnavailable is null ? StatusTone.Idle : StatusTone.Error),
        ];

        PipelineStatus? pipeline = host.Pipeline;
        if (pipeline is { } current)
        {
            rows.Add(new(
                Loc.T("HealthRebuilds"),
                current.Rebuilds.ToString(Loc.Culture),
                ToneForRebuilds(current.Rebuilds)));

            if (current.LastRebuildAt is { } at)
            {
                rows.Add(new(Loc.T("HealthLastRebuild"), When(at), StatusTone.Idle));
            }

            if (current.LastInterruption is { } interruption)
            {
                rows.Add(new(
                    Loc.T("HealthLastSystemEvent"),
                    current.LastInterruptionAt is { } interruptionAt
                        ? $"{interruption} · {When(interruptionAt)}"
                        : interruption.ToString(),
                    StatusTone.Idle));
            }
        }

        if (host.Health is { } audio)
        {
            rows.Add(new(Loc.T("HealthUnderruns"), audio.Underruns.ToString(Loc.Culture),
                audio.Underruns == 0 ? StatusTone.Idle : StatusTone.Warning));
            rows.Add(new(Loc.T("HealthOverruns"), audio.Overruns.ToString(Loc.Culture),
                audio.Overruns == 0 ? StatusTone.Idle : StatusTone.Warning));
            rows.Add(new(Loc.T("HealthDropped"), audio.DroppedFrames.ToString(Loc.Culture),
                audio.DroppedFrames == 0 ? StatusTone.Idle : StatusTone.Warning));

            if (audio.PrefillFailures > 0)
            {
                rows.Add(new(Loc.T("HealthPrefillRefused"),
                    Loc.Format("HealthPrefillRefusedValue", audio.PrefillFailures, $"0x{audio.PrefillLastHr:X8}"),
                    StatusTone.Warning));
            }

            if (audio.DuckingOptOutHr != 0)
            {
                rows.Add(new(Loc.T("HealthDuckingRefused"), $"0x{audio.DuckingOptOutHr:X8}", StatusTone.Warning));
            }

            if (audio.IncomingRawMs > 0 || audio.OutgoingRawMs > 0)
            {
                rows.Add(new(Loc.T("HealthRawWhileTranslating"),
                    Loc.Format("HealthSecondsPair",
                        Math.Round(audio.IncomingRawMs / 1000.0, 1),
                        Math.Round(audio.OutgoingRawMs / 1000.0, 1)),
                    StatusTone.Idle));
            }

            if (audio.IncomingRawPrimings > 0 || audio.OutgoingRawPrimings > 0)
            {
                rows.Add(new(Loc.T("HealthRawRefills"),
                    Loc.Format("HealthCountPair", audio.IncomingRawPrimings, audio.OutgoingRawPrimings),
                    StatusTone.Idle));
            }

            if (audio.StuckStreams > 0)
            {
                rows.Add(new(Loc.T("HealthStuckStreams"), audio.StuckStreams.ToString(Loc.Culture),
                    StatusTone.Warning));
            }

            rows.Add(new(Loc.T("HealthDepthIncoming"),
                Loc.Format("HealthMilliseconds", Math.Round(audio.IncomingDepthMs)), StatusTone.Idle));
            rows.Add(new(Loc.T("HealthDepthOutgoing"),
                Loc.Format("HealthMilliseconds", Math.Round(audio.OutgoingDepthMs)), StatusTone.Idle));

            AddDelay(rows, "HealthDelayIncoming", "HealthUnansweredIncoming", audio.IncomingLatency);
            AddDelay(rows, "HealthDelayOutgoing", "HealthUnansweredOutgoing", audio.OutgoingLatency);
        }

        return rows;
    }

    private static void AddDelay(List<DiagnosticRow> rows, string labelKey, string unansweredKey, LatencySummary? delay)
    {
        if (delay is null)
        {
            // "Not measured" rather than nothing at all.
            rows.Add(new(Loc.T(labelKey), Loc.T("HealthDelayNotMeasured"), StatusTone.Idle));
            return;
        }

        if (delay.Count == 0)
        {
            // Emitting a zero here would read as a measurement of a fast link.
            rows.Add(new(Loc.T(labelKey), Loc.T("HealthDelayNotMeasured"), StatusTone.Idle));
        }
        else
        {
            rows.Add(new(Loc.T(labelKey),
                Loc.Format("HealthDelayValue", Math.Round(delay.P50Ms), Math.Round(delay.P95Ms),
                    Math.Round(delay.P99Ms), Math.Round(delay.MaxMs), delay.Count),
                StatusTone.Idle));
        }

        // Unanswered counts are reported even when no delay was paired, since Count can be zero
        // while Unpaired is not.
        if (delay.Unpaired > 0)
        {
            rows.Add(new(Loc.T(unansweredKey), delay.Unpaired.ToString(Loc.Culture),
                StatusTone.Warning));
        }
    }

    private static StatusTone ToneForRebuilds(long rebuilds) => rebuilds switch
    {
        0 => StatusTone.Idle,
        _ when rebuilds < RebuildsWorthAsking => StatusTone.Info,
        _ => StatusTone.Warning,
    };

    private static string When(DateTimeOffset at) =>
        at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private List<DiagnosticRow> Build()
    {
        List<DiagnosticRow> rows = [];
        // Session faults count only while a session exists; without one they add zero.
        long faults = host.State.ObserverFaults
            + host.Transcripts.ObserverFaults
            + (host.Session?.BackgroundFaults ?? 0);
        rows.Add(new(
            Loc.T("DoctorObserverFaults"),
            faults.ToString(Loc.Culture),
            faults == 0 ? StatusTone.Idle : StatusTone.Error));

        rows.Add(new(Loc.T("DoctorVersion"), state.AppVersion, StatusTone.Idle));
        rows.Add(new(Loc.T("DoctorSettingsPath"), host.SettingsPath, StatusTone.Idle));
        if (!string.IsNullOrEmpty(host.SettingsLoadError))
        {
            rows.Add(new(Loc.T("DoctorSettingsError"), host.SettingsLoadError, StatusTone.Error));
        }

        return rows;
    }

    /// <summary>
    /// Copies a report with the local machine's facts above the findings and
    /// the rows of both sections. The findings are not pasted as-is: they pass
    /// through <see cref="DoctorReport.Build"/>.
    /// </summary>
    private void Copy()
    {
        List<DoctorReportLine> lines = [];
        // Only finished verdicts are in findings, so a copy taken mid-run lists just the checks
        // already done.
        foreach (DoctorFinding finding in findings)
        {
            lines.Add(new()
            {
                CheckId = finding.CheckId,
                ReasonCode = finding.ReasonCode,
                Status = finding.Status,
                Title = TitleFor(finding.CheckId),
                Detail = DetailFor(finding),
                Technical = finding.Technical,
            });
        }

        List<DoctorReportFact> details = [];
        // Labels and values are taken from the rows as shown, so the report matches the screen in
        // the current language.
        foreach (DiagnosticRow row in AudioRows)
        {
            details.Add(new(row.Label, row.Value));
        }
        foreach (DiagnosticRow row in Rows)
        {
            details.Add(new(row.Label, row.Value));
        }

        string report = DoctorReport.Build(
            MachineFacts.Read(state.AppVersion),
            "Zenralix Desktop — " + Loc.T("DoctorTitle"),
            Loc.T("DoctorReportIntro"),
            lines,
            Loc.T("DoctorSectionDetails"),
            details);

        // Off Windows there is no clipboard: the copy reads as failed.
        if (!OperatingSystem.IsWindows())
        {
            StatusText = Loc.T("DoctorCopyFailed");
            return;
        }

        try
        {
            Windows.ApplicationModel.DataTransfer.DataPackage package = new();
            package.SetText(report);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            StatusText = Loc.T("DoctorReportCopied");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            StatusText = Loc.T("DoctorCopyFailed");
        }
    }
}
