/*
 * Drives the audio driver page from an AppState snapshot. Apply swaps in the snapshot, rebuilds
 * the four endpoint rows and raises change notifications for every property computed from it;
 * those properties are evaluated on read and would otherwise stay stale. Install, removal and
 * routing checks go through the host as async commands. While an install or removal runs, _working
 * blocks those commands. The outcome lands in shared result fields that RaiseResult announces. The
 * device removal and app data removal confirmations are independent flags that RunAsync closes
 * once any removal ends.
 */
using System.Collections.ObjectModel;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The audio driver page: what is installed, the endpoints it provides, and
/// the install, update and removal flows with their confirmations.
/// </summary>
public sealed class DriverViewModel : ObservableObject
{
    /// <summary>
    /// Every driver operation, the installer record and the known agents come from here.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// _working is the can-execute guard for all four async commands. _removing only selects the
    /// working caption, and it stays true after a removal finishes.
    /// </summary>
    private bool _working;
    private bool _removing;
    private bool _confirmingRemove;
    private bool _confirmingRemoveData;
    /// <summary>
    /// The constructor's Apply call replaces this before anything can bind to it.
    /// </summary>
    private AppState _state = new();
    /// <summary>
    /// Install, removal and routing results all write these fields, so whichever finishes last
    /// overwrites what an earlier one showed.
    /// </summary>
    private string _resultText = string.Empty;
    private string _detailText = string.Empty;
    private StatusTone _resultTone = StatusTone.Info;
    private string _restoreText = string.Empty;
    private string _removeDataAgentsText = string.Empty;
    /// <summary>
    /// Only a removal result sets these two fields, and they are cleared whenever an install or
    /// removal starts.
    /// </summary>
    private string _afterText = string.Empty;
    private string _afterDetailText = string.Empty;

    /// <summary>
    /// Rebuilt from scratch on each Apply, always as the same four rows in a fixed order.
    /// </summary>
    public ObservableCollection<EndpointRow> Endpoints { get; } = new();

    public DriverViewModel(AppHost host, Action<Exception> report)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(report);
        _host = host;

        // This command is synchronous, so refresh errors are caught here and handed to report
        // instead of escaping the command.
        RefreshCommand = new RelayCommand(() =>
        {
            try
            {
                _host.RefreshDriver(null);
            }
            catch (Exception error)
            {
                report(error);
            }
        });
        // The async commands share one !_working guard and one error reporter, so an install or
        // either removal blocks the others until it finishes.
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => !_working, report);
        ConfirmRemoveCommand = new RelayCommand(() => SetConfirming(true));
        CancelRemoveCommand = new RelayCommand(() => SetConfirming(false));
        RemoveCommand = new AsyncRelayCommand(() => RunAsync(RemovalScope.AudioDevices), () => !_working, report);
        ConfirmRemoveDataCommand = new RelayCommand(() => SetConfirmingData(true));
        CancelRemoveDataCommand = new RelayCommand(() => SetConfirmingData(false));
        RemoveDataCommand = new AsyncRelayCommand(() => RunAsync(RemovalScope.AppData), () => !_working, report);
        VerifyRoutingCommand = new AsyncRelayCommand(VerifyRoutingAsync, () => !_working, report);
        // Gives every binding values right away, before any later Apply.
        Apply(host.State.Current);
    }

    public RelayCommand RefreshCommand { get; }

    public AsyncRelayCommand InstallCommand { get; }

    public RelayCommand ConfirmRemoveCommand { get; }

    public RelayCommand CancelRemoveCommand { get; }

    public AsyncRelayCommand RemoveCommand { get; }

    public RelayCommand ConfirmRemoveDataCommand { get; }

    public RelayCommand CancelRemoveDataCommand { get; }

    public AsyncRelayCommand RemoveDataCommand { get; }

    /// <summary>Plays a signal into the call app's microphone device and reports where it arrived
    /// (the host refuses it during a call); the verdict shows where install results show.</summary>
    public AsyncRelayCommand VerifyRoutingCommand { get; }

    /// <summary>
    /// Attention takes precedence over Status. NeedsUpdate only shows when Attention matches none
    /// of the three named arms; for example, Partial attention with a NeedsUpdate status still
    /// reads as partial.
    /// </summary>
    public string StatusText => _state.Driver.Attention switch
    {
        DriverAttention.Missing => Loc.T("DriverNotInstalled"),
        DriverAttention.InternalIsDefault => Loc.T("DriverIsDefaultHeadline"),
        DriverAttention.Partial => Loc.T("DriverPartial"),
        _ => _state.Driver.Status == DriverStatus.NeedsUpdate
            ? Loc.T("DriverUpdateAvailable")
            : Loc.T("DriverReady"),
    };

    /// <summary>
    /// Follows the same arms as StatusText so the tone always matches the headline.
    /// </summary>
    public StatusTone StatusTone => _state.Driver.Attention switch
    {
        DriverAttention.Missing or DriverAttention.InternalIsDefault => StatusTone.Error,
        DriverAttention.Partial => StatusTone.Warning,
        _ => _state.Driver.Status == DriverStatus.NeedsUpdate ? StatusTone.Warning : StatusTone.Active,
    };

    /// <summary>
    /// The sentence's arguments are converted to an object array for Loc.Format.
    /// </summary>
    internal static string DefaultDeviceText(bool isInternal, string endpoint, string previous)
    {
        DoctorSentence sentence = DoctorWording.DefaultDevice(isInternal, endpoint, previous);
        return Loc.Format(sentence.Key, sentence.Args.ToArray<object>());
    }

    /// <summary>
    /// This range check relies on the declared order of DriverAttention: every value from
    /// Missing to Partial shows the banner, and reordering the enum changes which states do.
    /// </summary>
    public bool ShowSetupBanner =>
        _state.Driver.Attention is >= DriverAttention.Missing and <= DriverAttention.Partial;

    /// <summary>
    /// Reusing StatusText keeps the banner headline identical to the page status.
    /// </summary>
    public string SetupHeadline => StatusText;

    /// <summary>
    /// Any attention value other than the two named ones gets the missing-driver body. A null
    /// default endpoint becomes an empty string, while DefaultPreviousName is passed as is.
    /// </summary>
    public string SetupBody => _state.Driver.Attention switch
    {
        DriverAttention.InternalIsDefault => DefaultDeviceText(true, _state.Driver.DefaultEndpoint ?? string.Empty, _state.Driver.DefaultPreviousName),
        DriverAttention.Partial => Loc.T("DriverPartialBody"),
        _ => Loc.T("DriverMissingBody"),
    };

    public bool ShowRebootHint => _state.Driver.RebootLikelyRequired;

    public string RebootHintText => Loc.T("DriverRebootRequired");

    /// <summary>
    /// Empty when no installed version is known, which also hides the line through HasVersions. A
    /// missing bundled version is shown as a dash.
    /// </summary>
    public string VersionsText => _state.Driver.InstalledVersion is { Length: > 0 } installed
        ? Loc.Format("DriverVersions", installed, _state.Driver.BundledVersion ?? "—")
        : string.Empty;

    public bool HasVersions => VersionsText.Length > 0;

    /// <summary>
    /// Each status test inside the pattern binds to Status, so this reads as IsBundled and
    /// (Missing, Partial or NeedsUpdate). ShowNotBundled is the same test with IsBundled negated,
    /// so at most one of the two shows.
    /// </summary>
    public bool ShowInstall => DriverInstaller.IsBundled
        && _state.Driver.Status is DriverStatus.Missing or DriverStatus.Partial or DriverStatus.NeedsUpdate;

    /// <summary>
    /// Any status except NeedsUpdate gets the install wording, though the button only appears for
    /// Missing, Partial or NeedsUpdate.
    /// </summary>
    public string InstallButtonText =>
        Loc.T(_state.Driver.Status == DriverStatus.NeedsUpdate ? "BtnUpdateDriver" : "BtnInstallDriver");

    public string ElevationNoticeText => Loc.T("DriverElevationNotice");

    public bool ShowNotBundled => !DriverInstaller.IsBundled
        && _state.Driver.Status is DriverStatus.Missing or DriverStatus.Partial or DriverStatus.NeedsUpdate;

    public string NotBundledText => Loc.T("DriverNotBundled");

    /// <summary>
    /// An installed driver, current or not, is removable.
    /// </summary>
    public bool ShowRemove =>
        _state.Driver.Status is DriverStatus.Installed or DriverStatus.NeedsUpdate;

    public bool IsConfirmingRemove => _confirmingRemove;

    /// <summary>
    /// While ShowRemove holds, exactly one of the button and the confirmation shows; otherwise
    /// neither does.
    /// </summary>
    public bool ShowRemoveButton => ShowRemove && !_confirmingRemove;

    public bool ShowRemoveConfirm => ShowRemove && _confirmingRemove;

    public string RemoveWarningText => Loc.T("DriverRemoveWarning");

    public string SharedDeviceNoticeText => Loc.T("DriverRemoveShared");

    public string RestoreText => _restoreText;

    public bool HasRestoreText => _restoreText.Length > 0;

    /// <summary>
    /// Unlike device removal, the app data controls do not depend on driver status.
    /// </summary>
    public bool ShowRemoveDataButton => !_confirmingRemoveData;

    public bool ShowRemoveDataConfirm => _confirmingRemoveData;

    public string RemoveDataWarningText => Loc.T("DriverRemoveAppDataWarning");

    public string RemoveDataAgentsText => _removeDataAgentsText;

    public bool HasRemoveDataAgents => _removeDataAgentsText.Length > 0;

    public string RemoveAppNoteText => Loc.T("DriverRemoveAppNote");

    public string AfterRemovalText => _afterText;

    public string AfterRemovalDetail => _afterDetailText;

    public bool HasAfterRemovalDetail => _afterDetailText.Length > 0;

    /// <summary>
    /// Shows when either the call-app note or the restore/startup details are present.
    /// </summary>
    public bool ShowAfterRemoval => _afterText.Length > 0 || _afterDetailText.Length > 0;

    public bool IsWorking => _working;

    public string WorkingText => Loc.T(_removing ? "DriverRemoving" : "DriverInstalling");

    public string ResultText => _resultText;

    public bool HasResult => _resultText.Length > 0;

    public string DetailText => _detailText;

    public bool HasDetail => _detailText.Length > 0;

    public StatusTone ResultTone => _resultTone;

    public string SpeakerStepText => Loc.Format("RoutingSpeakerStep", CallAppName);

    public string MicStepText => Loc.Format("RoutingMicStep", CallAppName);

    public string InternalNoteText => Loc.T("RoutingInternalNote");

    /// <summary>
    /// Falls back to the generic wording when there is no call app or its name is null or empty.
    /// </summary>
    private string CallAppName => _state.CallApp?.Name is { Length: > 0 } name
        ? name
        : Loc.T("RoutingYourCallApp");

    /// <summary>
    /// Only the snapshot and what derives from it change here; result, working and confirmation
    /// fields are untouched. A removal confirmation left open stays open, but its panel hides once
    /// ShowRemove turns false, because ShowRemoveConfirm requires it.
    /// </summary>
    public void Apply(AppState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        _state = next;
        DriverState driver = next.Driver;
        // Rows are cleared and re-added rather than updated in place.
        Endpoints.Clear();
        // Endpoint names are passed as format arguments and are not looked up for translation.
        Add("Zenralix Meeting Speaker", driver.MeetingSpeakerPresent);
        Add("Zenralix Meeting Microphone", driver.MeetingMicPresent);
        Add("Zenralix Speaker Return", driver.SpeakerReturnPresent);
        Add("Zenralix Mic Feed", driver.MicFeedPresent);
        // This list must name every property computed from _state; one left out keeps showing the
        // previous snapshot.
        RaiseAll(nameof(StatusText), nameof(StatusTone), nameof(ShowRebootHint), nameof(RebootHintText),
                 nameof(VersionsText), nameof(HasVersions), nameof(SpeakerStepText), nameof(MicStepText),
                 nameof(ShowSetupBanner), nameof(SetupHeadline), nameof(SetupBody), nameof(ShowInstall),
                 nameof(InstallButtonText), nameof(ShowNotBundled), nameof(ShowRemove),
                 nameof(ShowRemoveButton), nameof(ShowRemoveConfirm));
    }

    private async Task InstallAsync()
    {
        // Clears any earlier result before the await, so the page never shows a stale outcome next
        // to the working indicator.
        SetWorking(true, removing: false);
        try
        {
            // ConfigureAwait(true) resumes on the context that started the command, so Show and
            // its notifications run there.
            DriverInstallResult result = await _host.InstallDriverAsync(CancellationToken.None).ConfigureAwait(true);
            Show(result);
        }
        finally
        {
            // Runs even when the install throws; the exception still propagates afterwards.
            SetWorking(false, removing: false);
        }
    }

    /// <summary>
    /// Shared by both removals: RemoveCommand passes AudioDevices and RemoveDataCommand passes
    /// AppData.
    /// </summary>
    private async Task RunAsync(RemovalScope scope)
    {
        SetWorking(true, removing: true);
        try
        {
            UninstallReport report = await _host.UninstallAsync(scope, CancellationToken.None).ConfigureAwait(true);
            Show(report);
        }
        finally
        {
            SetWorking(false, removing: true);
            // Both confirmations close whatever the outcome, and closing the device one also
            // clears its restore text.
            SetConfirming(false);
            SetConfirmingData(false);
        }
    }

    /// <summary>
    /// This does not call SetWorking, so it shows no working state and leaves the after-removal
    /// texts in place; it only overwrites the result, tone and detail.
    /// </summary>
    private async Task VerifyRoutingAsync()
    {
        // A null report means no devices to test. A refusal string wins over the verification
        // flag, and any report that has neither a refusal nor AllVerified counts as not verified.
        Zenralix.Audio.RoutingReport? routing = await _host.VerifyRoutingAsync().ConfigureAwait(true);
        (_resultText, _resultTone) = routing switch
        {
            null => (Loc.T("RoutingNoDevices"), StatusTone.Warning),
            { Refusal: { } refusal } => (refusal, StatusTone.Warning),
            { AllVerified: true } => (Loc.T("RoutingVerified"), StatusTone.Active),
            _ => (Loc.T("RoutingNotVerified"), StatusTone.Error),
        };
        // One line per cable pair. With a null report, the empty collection gives empty detail,
        // which hides it.
        _detailText = string.Join(Environment.NewLine,
            routing?.Cables.Select(c => $"{c.RenderEndpoint} -> {c.CaptureEndpoint}: {c.Outcome}. {c.Detail}") ?? []);
        RaiseResult();
    }

    /// <summary>
    /// Unlisted outcomes become failures. A nonzero code is shown as eight hex digits, so code 255
    /// reads 0x000000FF; a zero code gets the plain failure text.
    /// </summary>
    private void Show(DriverInstallResult result)
    {
        (string text, StatusTone tone) = result.Outcome switch
        {
            DriverInstallOutcome.Installed => (Loc.T("DriverInstallDone"), StatusTone.Active),
            DriverInstallOutcome.RestartRequired => (Loc.T("DriverRebootRequired"), StatusTone.Info),
            DriverInstallOutcome.NotBundled => (Loc.T("DriverNotBundled"), StatusTone.Warning),
            DriverInstallOutcome.NotSigned => (Loc.T("DriverNotSignedYet"), StatusTone.Warning),
            DriverInstallOutcome.Cancelled => (Loc.T("DriverInstallCancelled"), StatusTone.Warning),
            DriverInstallOutcome.Busy => (Loc.T("DriverInstallBusy"), StatusTone.Warning),
            DriverInstallOutcome.HelperOutstanding => (Loc.T("DriverInstallOutstanding"), StatusTone.Warning),
            _ => result.Code != 0
                ? (Loc.Format("DriverInstallFailedCode", $"0x{result.Code:X8}"), StatusTone.Error)
                : (Loc.T("DriverInstallFailed"), StatusTone.Error),
        };
        _resultText = text;
        _resultTone = tone;
        // A null detail becomes empty so HasDetail turns false.
        _detailText = result.Detail ?? string.Empty;
        RaiseResult();
    }

    /// <summary>
    /// Builds one line per part of the report. The tone starts as Active, the device outcome
    /// replaces it, and a failed app data removal then sets Warning even when the device tone was
    /// Error.
    /// </summary>
    private void Show(UninstallReport report)
    {
        var lines = new List<string>();
        StatusTone tone = StatusTone.Active;
        // The scope is tested as a flag, so an app-data-only report adds no device line.
        if (report.Scope.HasFlag(RemovalScope.AudioDevices))
        {
            (string line, StatusTone deviceTone) = DeviceOutcome(report);
            lines.Add(line);
            tone = deviceTone;
        }

        // A null AppData adds nothing, which keeps the device line alone.
        if (report.AppData is { } appData)
        {
            if (appData.Succeeded)
            {
                lines.Add(Loc.T("DriverAppDataRemoved"));
            }
            else
            {
                // The items that could not be removed are listed, separated by semicolons.
                lines.Add(Loc.Format("DriverAppDataRemoveFailed", string.Join("; ", appData.Failed)));
                tone = StatusTone.Warning;
            }
        }

        _resultText = string.Join(Environment.NewLine, lines);
        _resultTone = tone;
        // Only the device result supplies detail; app data failures are already in the main text.
        _detailText = report.Devices?.Detail ?? string.Empty;
        _afterText = report.CallAppNeedsAttention
            ? Loc.Format("DriverRemovedCallApp", CallAppName)
            : string.Empty;

        var after = new List<string>();
        // The restore hint needs the call-app flag and both previous device names; if any is
        // missing, no hint is added.
        if (report.CallAppNeedsAttention
            && report.PreviousPlaybackName is { Length: > 0 } playback
            && report.PreviousRecordingName is { Length: > 0 } recording)
        {
            after.Add(Loc.Format("DriverRemoveRestore", playback, recording));
        }
        // When AppData is null, the comparison is false, so no startup line is added.
        if (report.AppData?.Startup == StartupEntryDecision.Changed)
            after.Add(Loc.T("DriverStartupLeftAlone"));
        _afterDetailText = string.Join(Environment.NewLine, after);
        RaiseResult();
    }

    /// <summary>
    /// A missing device result gives a null outcome and so lands in the failure arm. RestartRequired
    /// counts as removed, and RestartRequired decides whether the text says removal was only
    /// partial.
    /// </summary>
    private static (string Text, StatusTone Tone) DeviceOutcome(UninstallReport report) =>
        report.Devices?.Outcome switch
        {
            DriverInstallOutcome.Cancelled => (Loc.T("DriverInstallCancelled"), StatusTone.Warning),
            DriverInstallOutcome.Busy => (Loc.T("DriverInstallBusy"), StatusTone.Warning),
            DriverInstallOutcome.HelperOutstanding => (Loc.T("DriverInstallOutstanding"), StatusTone.Warning),
            DriverInstallOutcome.Installed or DriverInstallOutcome.RestartRequired => report.RestartRequired
                ? (Loc.T("DriverRemovedPartly"), StatusTone.Warning)
                : (Loc.T("DriverRemoved"), StatusTone.Active),
            _ => report.Devices is { } devices && devices.Code != 0
                ? (Loc.Format("DriverInstallFailedCode", $"0x{devices.Code:X8}"), StatusTone.Error)
                : (Loc.T("DriverInstallFailed"), StatusTone.Error),
        };

    private void RaiseResult() =>
        RaiseAll(nameof(ResultText), nameof(HasResult), nameof(ResultTone), nameof(DetailText),
                 nameof(HasDetail), nameof(AfterRemovalText), nameof(AfterRemovalDetail),
                 nameof(HasAfterRemovalDetail), nameof(ShowAfterRemoval));

    /// <summary>
    /// Results are cleared only when work starts, so they stay visible after it ends. The result
    /// properties are raised in both directions to cover that clearing.
    /// </summary>
    private void SetWorking(bool value, bool removing)
    {
        _working = value;
        _removing = removing;
        if (value)
        {
            _resultText = string.Empty;
            _detailText = string.Empty;
            _afterText = string.Empty;
            _afterDetailText = string.Empty;
        }
        // Re-queries the guard on the install and removal commands so their enabled state follows
        // _working.
        InstallCommand.RaiseCanExecuteChanged();
        RemoveCommand.RaiseCanExecuteChanged();
        RemoveDataCommand.RaiseCanExecuteChanged();
        RaiseAll(nameof(IsWorking), nameof(WorkingText), nameof(ResultText), nameof(HasResult),
                 nameof(DetailText), nameof(HasDetail), nameof(AfterRemovalText),
                 nameof(AfterRemovalDetail), nameof(HasAfterRemovalDetail), nameof(ShowAfterRemoval));
    }

    /// <summary>
    /// The restore text is rebuilt from the installer record each time the confirmation opens, and
    /// it is emptied on cancel. Both device names must be non-empty, or no hint shows.
    /// </summary>
    private void SetConfirming(bool value)
    {
        _confirmingRemove = value;
        _restoreText = string.Empty;
        if (value
            && _host.DriverInstaller.ReadRecord() is { } record
            && record.PlaybackName is { Length: > 0 } playback
            && record.RecordingName is { Length: > 0 } recording)
        {
            _restoreText = Loc.Format("DriverRemoveRestore", playback, recording);
        }
        RaiseAll(nameof(IsConfirmingRemove), nameof(RestoreText), nameof(HasRestoreText),
                 nameof(ShowRemoveButton), nameof(ShowRemoveConfirm));
    }

    /// <summary>
    /// The agent list is read only when the confirmation opens and is dropped when it closes.
    /// </summary>
    private void SetConfirmingData(bool value)
    {
        _confirmingRemoveData = value;
        _removeDataAgentsText = value ? AgentsItSignsOut() : string.Empty;
        RaiseAll(nameof(ShowRemoveDataButton), nameof(ShowRemoveDataConfirm),
                 nameof(RemoveDataAgentsText), nameof(HasRemoveDataAgents));
    }

    /// <summary>The signed-in agents that removing the app data would sign out.</summary>
    private string AgentsItSignsOut()
    {
        IReadOnlyList<KnownAgent> agents;
        // A credential store failure leaves the agent line empty instead of keeping the
        // confirmation from opening.
        try
        {
            agents = _host.KnownAgents();
        }
        catch (CredentialStoreException)
        {
            return string.Empty;
        }

        // When no agents are known, the text stays empty, so HasRemoveDataAgents hides the line.
        return agents.Count != 0
            ? Loc.Format("DriverRemoveAppDataAgents", string.Join(", ", agents.Select(agent => agent.Label)))
            : string.Empty;
    }

    /// <summary>
    /// A present endpoint shows the found wording with the Active tone; a missing one shows the
    /// missing wording with the Error tone.
    /// </summary>
    private void Add(string endpoint, bool present) =>
        Endpoints.Add(new EndpointRow(
            Loc.Format(present ? "DriverEndpointFound" : "DriverEndpointMissing", endpoint),
            present,
            present ? StatusTone.Active : StatusTone.Error));
}
