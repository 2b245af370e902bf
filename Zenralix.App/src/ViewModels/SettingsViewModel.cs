using System.Collections.Generic;
using System.Linq;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The Settings tab: every property reads the current snapshot, and every change is
/// written back through the host's settings.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppHost host;

    /// <summary>
    /// Starts empty so the getters have something to read before the constructor's Apply installs
    /// the host's current snapshot.
    /// </summary>
    private AppState state = new();
    /// <summary>
    /// True only while Apply raises change notifications, so a two-way binding that echoes the
    /// refreshed value back into a setter saves nothing.
    /// </summary>
    private bool suppressWrites;

    /// <summary>
    /// Every command's failure goes to report rather than escaping into the UI event that ran it.
    /// </summary>
    public SettingsViewModel(AppHost host, System.Action<System.Exception> report)
    {
        System.ArgumentNullException.ThrowIfNull(host);
        System.ArgumentNullException.ThrowIfNull(report);

        this.host = host;

        // The OS choice first, labelled with the language it would resolve to.
        var windows = new LanguageOption(Settings.FollowWindows,
            Loc.Format("OptUiLanguageWindows", Loc.LanguageName(Loc.WindowsLanguage ?? "en")));
        // The OS choice is always first; its code "windows" is stored like any other language
        // code.
        UiLanguages = new[] { windows }
            .Concat(LanguageCatalog.Ui())
            .ToArray();

        RetentionOptions = RetentionOption.All();

        // The lambda defers reading TranscriptFile until the command runs, rather than capturing
        // it at construction.
        OpenTranscriptFolderCommand = new RelayCommand(() => Guarded(() => host.TranscriptFile.OpenFolder()));

        AcknowledgeUsageSharingCommand = new RelayCommand(() => Guarded(host.AcknowledgeUsageSharing));
        OpenUsageDataFolderCommand = new RelayCommand(() => Guarded(host.OpenUsageDataFolder));
        ResetUsageDataIdCommand = new RelayCommand(() =>
            Guarded(() =>
            {
                host.ResetUsageDataId();
                // The identifier is not part of the AppState snapshot, so Apply never refreshes it
                // and the change has to be raised here.
                Raise(nameof(TelemetryIdText));
            }));

        // Runs after every command is built, so notifications raised during the first Apply
        // already find them in place.
        Apply(host.State.Current);
        // The explicit return keeps the local function below apart from the constructor's own
        // steps.
        return;

        void Guarded(System.Action action)
        {
            try { action(); }
            catch (System.Exception error) { report(error); }
        }
    }

    // --- interface language -----------------------------------------------------

    public IReadOnlyList<LanguageOption> UiLanguages { get; }

    public LanguageOption UiLanguage
    {
        // Null when the stored code matches none of the listed languages, and then the picker
        // shows no selection.
        get => UiLanguages.FirstOrDefault(l => l.Code == state.Settings.UiLanguage);
        set
        {
            // A picker that is cleared or refreshed passes null, which would otherwise store an
            // empty code.
            if (!string.IsNullOrEmpty(value?.Code) && !suppressWrites)
            {
                Write(s => s with { UiLanguage = value.Code });
            }
        }
    }

    public string LanguageRestartNote => Loc.T("SettingsRestartForLanguage");

    // --- audio sliders ----------------------------------------------------------

    // Shown in percent; the settings hold fractions.

    public double TranslationGainPercent
    {
        get => state.Settings.TranslationGain * 100.0;
        // Example: a slider at 80 stores 0.8; there is no clamping here, so the range comes from
        // the control.
        set => Write(s => s with { TranslationGain = value / 100.0 });
    }

    public double OriginalGainIncomingPercent
    {
        get => state.Settings.OriginalGainIncoming * 100.0;
        set => Write(s => s with { OriginalGainIncoming = value / 100.0 });
    }

    public bool BargeInEnabled
    {
        get => state.Settings.BargeInEnabled;
        set => Write(s => s with { BargeInEnabled = value });
    }

    public bool OutboundBargeInEnabled
    {
        get => state.Settings.OutboundBargeInEnabled;
        set => Write(s => s with { OutboundBargeInEnabled = value });
    }

    public bool CallerNoticeEnabled
    {
        get => state.Settings.CallerNoticeEnabled;
        set => Write(s => s with { CallerNoticeEnabled = value });
    }

    public double OriginalGainOutgoingPercent
    {
        get => state.Settings.OriginalGainOutgoing * 100.0;
        set => Write(s => s with { OriginalGainOutgoing = value / 100.0 });
    }

    public string SoftenNote => Loc.T("DescSoftenNextCall");

    // --- transcript -------------------------------------------------------------

    public bool TranscriptLoggingEnabled
    {
        // A consent recorded for one user reads as off after another signs in, and any policy
        // forbidding saving overrides consent.
        get => state.TranscriptPolicyNow.SavingAllowed && state.Settings.SavesTranscriptsFor(state.Auth.UserId);
        set
        {
            // Only a real change writes, so re-reading the same value never records a new consent.
            if (value != TranscriptLoggingEnabled)
            {
                // Consent is keyed to the signed-in user id, not stored as a plain flag.
                Write(s => s.WithTranscriptConsent(value, state.Auth.UserId));
            }
        }
    }

    public bool CanChooseTranscriptSaving =>
        !string.IsNullOrEmpty(state.Auth.UserId) && state.TranscriptPolicyNow.SavingAllowed;

    // Why saving cannot be chosen, said in words because a disabled control says nothing
    // about why.
    public string TranscriptPolicyNote
    {
        get
        {
            if (string.IsNullOrEmpty(state.Auth.UserId))
            {
                // Signed out, the control is disabled without a note.
                return "";
            }
            var policy = state.TranscriptPolicyNow;
            // An unknown policy is worded apart from a forbidding one.
            if (!policy.Known)
            {
                return Loc.T("DescTranscriptPolicyUnread");
            }
            return policy.SavingAllowed ? "" : Loc.T("DescTranscriptForbidden");
        }
    }

    public bool HasTranscriptPolicyNote => TranscriptPolicyNote.Length > 0;

    // Where transcripts are kept.
    public string TranscriptStoredText => Loc.T("DescTranscriptStored");

    // Naming the physical folder is what makes the store watchable.
    public string TranscriptWhereText => Loc.Format("DescTranscriptWhere", host.TranscriptFile.FolderPath);

    // How long saved transcripts are kept.
    public string TranscriptRetentionText =>
        Loc.Format("DescTranscriptRetention", state.Settings.TranscriptRetentionDays);

    public IReadOnlyList<RetentionOption> RetentionOptions { get; }

    public RetentionOption TranscriptRetention
    {
        // Null when the stored day count is not one of the offered choices.
        get => RetentionOptions.FirstOrDefault(r => r.Days == state.Settings.TranscriptRetentionDays);
        set
        {
            if (value != null && !suppressWrites)
            {
                Write(s => s with { TranscriptRetentionDays = value.Days });
            }
        }
    }

    // The write is best-effort and said here, so a refused folder is information rather than
    // silence (the same shape as the telemetry file).
    public string TranscriptError => host.TranscriptFile.LastError is { Length: > 0 } last
        ? Loc.Format("TranscriptSaveFailed", last)
        : "";

    public bool HasTranscriptError => TranscriptError.Length > 0;

    public RelayCommand OpenTranscriptFolderCommand { get; }

    // --- usage data (local-first file) ------------------------------------------

    public bool TelemetryEnabled
    {
        // Evaluated against the current time, so a value bound to a time window can change without
        // a new snapshot.
        get => state.RecordsUsage(System.DateTimeOffset.UtcNow) && !host.Telemetry.BlockedByPolicy;
        // A plain settings write, deliberately not Grant/RevokeUsageSharing: turning collection
        // off leaves a live sharing grant standing.
        set => Write(s => s with { TelemetryEnabled = value });
    }

    /// <summary>
    /// Locked both by organisation policy and while a sharing grant is still running.
    /// </summary>
    public bool CanChangeTelemetry =>
        !host.Telemetry.BlockedByPolicy && state.UsageSharingUntil(System.DateTimeOffset.UtcNow) is null;

    // Some organisations configure usage reporting centrally; the client follows it and
    // says so, rather than offering a switch that appears to do something but is overridden.
    public string TelemetryManagedText => Loc.T("UsageDataManagedByOrg");

    public bool ShowTelemetryManaged => host.Telemetry.BlockedByPolicy;

    // What is collecting right now: locally only, or shared until a date.
    public string TelemetryLocalText
    {
        get
        {
            var sharing = state.UsageSharingUntil(System.DateTimeOffset.UtcNow);
            return sharing is { } until
                ? Loc.Format("DescUsageDataShared", UsageSharingDate(until))
                : Loc.T("DescUsageDataLocal");
        }
    }

    // Drives the one-time heads-up near the usage-data header, read from the same check
    // AppState itself uses.
    public bool ShowUsageSharingNotice =>
        !host.Telemetry.BlockedByPolicy &&
        state.UsageSharingNoticeDue(System.DateTimeOffset.UtcNow);

    public string UsageSharingNoticeText
    {
        get
        {
            var sharing = state.UsageSharingUntil(System.DateTimeOffset.UtcNow);
            return sharing is { } until
                ? Loc.Format("UsageSharingNotice", UsageSharingDate(until))
                : "";
        }
    }

    public RelayCommand AcknowledgeUsageSharingCommand { get; }

    // The local-time date the sharing grant runs until, without the time of day.
    private static string UsageSharingDate(System.DateTimeOffset until) =>
        until.ToLocalTime().ToString("d", Loc.Culture);

    // What is recorded and what is not, said where the data lives.
    public string TelemetryCollectedText => Loc.T("DescUsageDataCollected");

    public string TelemetryNeverText => Loc.T("DescUsageDataNever");

    // Naming the physical folder is what makes the data watchable.
    public string TelemetryWhereText => Loc.Format("DescUsageDataWhere", host.UsageDataPath);

    // The identifier is random and stays on the machine.
    public string TelemetryIdText =>
        Loc.Format("DescUsageDataId", host.UsageDataId);

    // Write failures are best-effort and silent in the file itself, so the failure is
    // surfaced here rather than lost.
    public string TelemetryError => host.UsageDataError is { Length: > 0 } last
        ? Loc.Format("UsageDataWriteFailed", last)
        : "";

    public bool HasTelemetryError => TelemetryError.Length > 0;

    public RelayCommand OpenUsageDataFolderCommand { get; }

    // Replacing the identifier makes the existing records unlinkable to any future ones.
    public RelayCommand ResetUsageDataIdCommand { get; }

    // --- the rest ---------------------------------------------------------------

    /// <summary>The parent feeds every snapshot here; nothing subscribes on its own.</summary>
    public void Apply(AppState next)
    {
        System.ArgumentNullException.ThrowIfNull(next);
        state = next;

        // Raising notifications makes bindings read the new values and may call setters back;
        // those calls must not reach Write.
        suppressWrites = true;
        try
        {
            // A property missing from this list keeps showing its old value after the snapshot
            // changes.
            RaiseAll(
                nameof(UiLanguage),
                nameof(TranslationGainPercent), nameof(OriginalGainIncomingPercent),
                nameof(OriginalGainOutgoingPercent),
                nameof(BargeInEnabled), nameof(OutboundBargeInEnabled),
                nameof(TranscriptLoggingEnabled), nameof(CallerNoticeEnabled),
                nameof(CanChooseTranscriptSaving), nameof(TranscriptPolicyNote),
                nameof(HasTranscriptPolicyNote),
                nameof(TranscriptRetention), nameof(TranscriptRetentionText),
                nameof(TranscriptError), nameof(HasTranscriptError),
                nameof(TelemetryEnabled), nameof(CanChangeTelemetry),
                nameof(TelemetryLocalText), nameof(ShowUsageSharingNotice),
                nameof(UsageSharingNoticeText),
                nameof(TelemetryError), nameof(HasTelemetryError));
        }
        finally
        {
            suppressWrites = false;
        }
    }

    private void Write(System.Func<Settings, Settings> mutate)
    {
        if (suppressWrites)
        {
            return;
        }
        // Nothing changes locally; the saved settings return through the host as a new snapshot
        // passed to Apply.
        host.SaveSettings(mutate(state.Settings));
    }
}

/// <summary>One "keep them for" choice, pairing the value with its words.</summary>
public sealed record RetentionOption(int Days, string Label)
{
    public override string ToString() => Label;

    public static IReadOnlyList<RetentionOption> All() =>
        SettingsFile.RetentionChoices.Select(d => new RetentionOption(d, Loc.Format("OptRetentionDays", d))).ToList();
}
