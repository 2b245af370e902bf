using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// Bindable surface for the Microphone and headset step and setup diagnostics.
/// </summary>
public sealed class DevicesViewModel : ObservableObject
{
    private readonly AppHost host;
    private bool suppressWrites;
    private DeviceOption? microphone;
    private DeviceOption? headset;
    private AppState state = new();

    /// <summary>
    /// Creates the view model.
    /// </summary>
    /// <param name="host">Application runtime.</param>
    /// <param name="report">Failure callback that keeps the visible step on one line.</param>
    public DevicesViewModel(AppHost host, Action<Exception> report)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(report);
        this.host = host;
        RefreshCommand = new RelayCommand(() =>
        {
            try { host.RefreshDevices(); } catch (Exception exception) { report(exception); }
        });
        Apply(host.State.Current);
    }

    /// <summary>
    /// Refresh-list command.
    /// </summary>
    public RelayCommand RefreshCommand { get; }

    /// <summary>
    /// Microphone choices.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DeviceOption> Microphones { get; } = [];

    /// <summary>
    /// Headset choices.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DeviceOption> Headsets { get; } = [];

    /// <summary>
    /// Specific substitutions made for the current selections.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> Substitutions { get; } = [];

    /// <summary>
    /// Current microphone preference.
    /// </summary>
    public DeviceOption? Microphone
    {
        get => microphone;
        set
        {
            if (Set(ref microphone, value) && !suppressWrites && value is not null)
            {
                // Both roles are saved together; the headset keeps its saved choice (null when none
                // was made), not the device it resolved to.
                Persist(value.Id, state.Settings.Roles.AgentHeadsetId);
            }
        }
    }

    /// <summary>
    /// Current headset preference.
    /// </summary>
    public DeviceOption? Headset
    {
        get => headset;
        set
        {
            if (Set(ref headset, value) && !suppressWrites && value is not null)
            {
                Persist(state.Settings.Roles.AgentMicId, value.Id);
            }
        }
    }

    /// <summary>
    /// Whether any specific substitution is being made this session.
    /// </summary>
    public bool HasSubstitutions => Substitutions.Count > 0;

    /// <summary>
    /// Whether there is anything to choose from for the agent's microphone.
    /// </summary>
    public bool HasMicrophones => Microphones.Count > 0;

    /// <summary>
    /// Whether there is anything to choose from for the agent's headset.
    /// </summary>
    public bool HasHeadsets => Headsets.Count > 0;

    /// <summary>
    /// Echo-cleanup line. States the documented default fallback plainly.
    /// </summary>
    public string AecText => state.Devices.AecReferenceControllable
        ? Loc.T("AecControlled") : Loc.T("AecDefaultFallback");

    /// <summary>Tone of the echo-cleanup line.</summary>
    public StatusTone AecTone => state.Devices.AecReferenceControllable
        ? StatusTone.Active : StatusTone.Warning;

    /// <summary>
    /// Whether the app runs in a remote session and sees at most one microphone, so
    /// devices may be hidden from it.
    /// </summary>
    public bool ShowRemoteSessionNotice => state.Devices.IsRemoteSession && Microphones.Count <= 1;

    /// <summary>The notice's own wording, so the page need not invent it.</summary>
    public string RemoteSessionTitle => Loc.T("RemoteSessionTitle");

    /// <summary>The body the notice carries.</summary>
    public string RemoteSessionBody => Loc.T("RemoteSessionBody");

    /// <summary>
    /// Applies a new state snapshot without writing settings back.
    /// </summary>
    public void Apply(AppState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        state = next;
        // Apply sets Microphone and Headset itself, and without this flag each setter would save
        // the incoming snapshot back as if the agent had chosen it.
        suppressWrites = true;
        try
        {
            // Rebuilding a collection can make a bound picker push a null selection; the null
            // guard in the setters keeps that from saving an empty role.
            Sync(Microphones, next.Devices.Captures);
            Sync(Headsets, next.Devices.Renders);
            // When the saved id is absent from the list this sets null, and the picker shows
            // nothing selected rather than a substitute.
            Microphone = Microphones.FirstOrDefault(d => d.Id == next.Devices.Roles.AgentMicId);
            Headset = Headsets.FirstOrDefault(d => d.Id == next.Devices.Roles.AgentHeadsetId);
        }
        finally
        {
            // Reset in finally so a throw during sync cannot leave later agent picks silently
            // unsaved.
            suppressWrites = false;
        }
        Substitutions.Clear();
        foreach (FallbackApplied fallback in next.Devices.Fallbacks)
        {
            // Missing names fall back to localized placeholders, so a substitution line always
            // appears even when the device names are unknown.
            Substitutions.Add(Loc.Format("DeviceSubstituted", fallback.MissingName ?? Loc.T("DeviceMissing"), fallback.AppliedName ?? Loc.T("DeviceNone")));
        }
        // These properties are computed from the collections and state, so they raise no change of
        // their own and must be announced after every snapshot.
        RaiseAll(nameof(HasSubstitutions), nameof(HasMicrophones), nameof(HasHeadsets), nameof(AecText), nameof(AecTone), nameof(ShowRemoteSessionNotice));
    }

    private static void Sync(System.Collections.ObjectModel.ObservableCollection<DeviceOption> target, IReadOnlyList<AudioDevice> source)
    {
        DeviceOption[] next = [.. source.Select(DeviceOption.From)];
        // An unchanged list is left alone so a steady snapshot does not clear and refill the
        // picker, which would momentarily drop its selection.
        if (target.Count == next.Length && target.SequenceEqual(next))
        {
            return;
        }
        target.Clear();
        foreach (DeviceOption option in next)
        {
            target.Add(option);
        }
    }

    private void Persist(string? micId, string? headsetId)
    {
        // Roles are written into the last applied snapshot's settings, so a write between
        // snapshots is based on possibly stale settings.
        host.SaveSettings(state.Settings with
        {
            Roles = new DeviceRoles { AgentMicId = micId, AgentHeadsetId = headsetId },
        });
    }
}
