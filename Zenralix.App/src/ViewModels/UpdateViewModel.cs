using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The settings <c>Updates</c> section.
///
/// Two operations, kept deliberately apart: <see cref="CheckCommand"/> only asks what is offered
/// and stages nothing, and <see cref="InstallCommand"/> hands the package to the updater, which
/// exits the running app while it works.
///
/// The section shows when the update channel is configured, and on a fleet managed by policy,
/// where it carries only a notice that updates are the organisation's to act on.
/// </summary>
public sealed class UpdateViewModel : ObservableObject
{
    readonly AppHost host;
    readonly Action? requestQuit;
    readonly bool managed;

    bool busy;
    AppState state = new();
    UpdateStatus status = new() { Availability = UpdateAvailability.NotConfigured };

    /// <summary>What the most recent install said, which outlasts the check it triggered.</summary>
    string installMessage = string.Empty;
    string installDetail = string.Empty;
    StatusTone installTone;

    public UpdateViewModel(AppHost host, Action<Exception> report, Action? requestQuit = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(report);

        this.host = host;
        this.requestQuit = requestQuit;
        // Read once; a policy change while running is not picked up by this view model.
        managed = Updater.IsManagedInstall();

        CheckCommand = new AsyncRelayCommand(CheckAsync, () => !busy, report);
        InstallCommand = new AsyncRelayCommand(
            InstallAsync,
            () => !busy && status.CanInstall && !Updater.IsBusy(state),
            report);

        // Draws the current state straight away rather than waiting for the first change.
        Apply(host.State.Current);
    }

    public AsyncRelayCommand CheckCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }

    /// <summary>
    /// Whether the section appears at all. A fleet managed by policy is told the update is theirs
    /// to act on rather than shown a dead button; otherwise the section needs a configured channel.
    /// </summary>
    public bool ShowSection => managed || UpdateChannel.IsConfigured;
    public bool ShowManagedNotice => managed;
    public string ManagedNoticeText => Loc.T("UpdateManagedByOrg");
    public bool ShowCheck => !managed && UpdateChannel.IsConfigured;
    /// <summary>
    /// Mirrors the install command's CanExecute, so the button hides whenever it could not run.
    /// </summary>
    public bool ShowInstall => ShowCheck && status.CanInstall && !busy && !Updater.IsBusy(state);

    public string CurrentVersionText => Loc.Format("UpdateCurrentVersion", state.AppVersion);

    public string StatusText
    {
        get
        {
            if (busy)
            {
                return Loc.T("UpdateChecking");
            }

            // An install's verdict takes precedence over the check status until the next check or
            // install clears it.
            if (installMessage.Length > 0)
            {
                return installMessage;
            }

            // The driver floor is stated ahead of availability, since installing cannot proceed
            // without it.
            if (status.RequiredDriverVersion is { Length: > 0 } needed)
            {
                return NeedsDriverText(needed, status.DriverFloorReachableHere);
            }

            // Said ahead of whether anything is available, because that is what it is about.
            if (status.CanInstall && Updater.IsBusy(state))
            {
                return Loc.T("UpdateBlockedByCall");
            }

            return status.Availability switch
            {
                UpdateAvailability.Available => status.IsRollback
                    ? Loc.Format("UpdateRollback", status.Version ?? string.Empty)
                    : Loc.Format("UpdateAvailable", status.Version ?? string.Empty),
                UpdateAvailability.Deferred => Loc.T("UpdateDeferred"),
                UpdateAvailability.UpToDate => Loc.T("UpdateUpToDate"),
                UpdateAvailability.Failed => Loc.T("UpdateFailed"),
                UpdateAvailability.Managed => Loc.T("UpdateManagedByOrg"),
                _ => string.Empty,
            };
        }
    }

    public bool HasStatus => StatusText.Length > 0;

    public string DetailText
    {
        get
        {
            if (busy)
            {
                return string.Empty;
            }

            if (installDetail.Length > 0)
            {
                return installDetail;
            }

            // Only a failed check has detail worth showing; other outcomes leave it empty.
            return status.Availability == UpdateAvailability.Failed ? status.Detail ?? string.Empty : string.Empty;
        }
    }

    public bool HasDetail => DetailText.Length > 0;

    public StatusTone StatusTone
    {
        get
        {
            // Follows the same precedence as StatusText so the tone always matches the message
            // shown.
            if (installMessage.Length > 0)
            {
                return installTone;
            }

            if (status.RequiredDriverVersion is { Length: > 0 })
            {
                return StatusTone.Warning;
            }

            if (status.CanInstall && Updater.IsBusy(state))
            {
                return StatusTone.Info;
            }

            return status.Availability switch
            {
                UpdateAvailability.Available => StatusTone.Info,
                UpdateAvailability.Deferred => StatusTone.Idle,
                UpdateAvailability.UpToDate => StatusTone.Active,
                UpdateAvailability.Failed => StatusTone.Warning,
                _ => StatusTone.Idle,
            };
        }
    }

    public void Apply(AppState next)
    {
        ArgumentNullException.ThrowIfNull(next);

        state = next;

        // A current installed fact outlives the check that found the floor — the driver can be
        // installed while Zenralix is running, so the notice would otherwise stay until something
        // happened to re-check.
        if (
            status.RequiredDriverVersion is { } needed
            && !Updater.DriverTooOld(next.Driver.InstalledVersion, needed)
        )
        {
            // Clearing the floor also clears reachability, so the availability line returns.
            status = status with { RequiredDriverVersion = null, DriverFloorReachableHere = false };
        }

        // Updater.IsBusy reads the new state, so install's enablement may have changed.
        InstallCommand.RaiseCanExecuteChanged();
        RaiseAll(
            nameof(CurrentVersionText),
            nameof(ShowInstall),
            nameof(StatusText),
            nameof(HasStatus),
            nameof(StatusTone)
        );
    }

    async Task CheckAsync()
    {
        // Cleared first so the check's own result shows once it returns, not a stale install
        // verdict.
        installMessage = string.Empty;
        installDetail = string.Empty;

        SetBusy(true);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where SetBusy raises change events.
            status = await host.Updater.CheckAsync().ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    async Task InstallAsync()
    {
        installMessage = string.Empty;
        installDetail = string.Empty;

        SetBusy(true);
        UpdateInstallResult? result = null;
        try
        {
            // HoldForCall weighs the result against the state at completion, not at the click,
            // since a call may have begun meanwhile.
            result = Updater.HoldForCall(
                await host.Updater.InstallAsync().ConfigureAwait(true),
                host.State.Current
            );

            switch (result.Outcome)
            {
                case UpdateInstallOutcome.Started:
                    installMessage = Loc.T("UpdateStarted");
                    installTone = StatusTone.Info;
                    break;
                case UpdateInstallOutcome.BlockedByCall:
                    installMessage = Loc.T("UpdateBlockedByCall");
                    installTone = StatusTone.Warning;
                    break;
                case UpdateInstallOutcome.BlockedByDriver:
                    installMessage = NeedsDriverText(result.RequiredDriverVersion ?? string.Empty, result.DriverFloorReachableHere);
                    installTone = StatusTone.Warning;
                    break;
                case UpdateInstallOutcome.NotOffered:
                    installMessage = Loc.T("UpdateNotOffered");
                    installTone = StatusTone.Idle;
                    break;
                case UpdateInstallOutcome.Managed:
                    // Unreachable from the button (it is absent under a policy), but said plainly
                    // rather than falling through to a false "already" line.
                    installMessage = Loc.T("UpdateManagedByOrg");
                    installTone = StatusTone.Idle;
                    break;
                default:
                    installMessage = Loc.T("UpdateInstallFailed");
                    installTone = StatusTone.Warning;
                    break;
            }

            if (result.Outcome is not (UpdateInstallOutcome.Started
                or UpdateInstallOutcome.BlockedByCall or UpdateInstallOutcome.NotOffered))
            {
                // Detail is kept only for driver, policy and failed outcomes; the others say all
                // they need.
                installDetail = result.Detail ?? string.Empty;
            }

            // The updater exits the running process the moment it restarts into the new version,
            // so the app must be allowed to leave rather than apply the update in place.
            if (result.Outcome == UpdateInstallOutcome.Started)
            {
                // Requested before the acceptance answer, so the quit is under way when the hold
                // lifts.
                requestQuit?.Invoke();
            }

            // The hold is released whatever the verdict.
            await Updater.AnswerAcceptanceAsync(result).ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Says plainly that the update needs a newer driver, naming the version it needs, and whether
    /// that version can be installed from here.
    /// </summary>
    static string NeedsDriverText(string needed, bool reachableHere) =>
        reachableHere
            ? Loc.Format("UpdateNeedsDriver", needed)
            : Loc.Format("UpdateNeedsDriverFromIt", needed);

    void SetBusy(bool value)
    {
        busy = value;
        CheckCommand.RaiseCanExecuteChanged();
        InstallCommand.RaiseCanExecuteChanged();
        RaiseAll(
            nameof(StatusText),
            nameof(HasStatus),
            nameof(StatusTone),
            nameof(DetailText),
            nameof(HasDetail),
            nameof(ShowInstall)
        );
    }
}
