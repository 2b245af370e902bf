using Zenralix.Core;

namespace Zenralix.Platform;

/// <summary>What the <c>--uninstall</c> console mode produced.</summary>
public sealed record UninstallReport
{
    /// <summary>What was asked for.</summary>
    public RemovalScope Scope { get; init; }

    /// <summary>
    /// What the audio-device removal reported. Null when <c>Scope</c> was <c>AppData</c> alone:
    /// the devices were not touched, so this report must not claim they were removed. Callers
    /// read it as <c>Devices?.Succeeded == true</c>.
    /// </summary>
    public DriverInstallResult? Devices { get; init; }

    /// <summary>Null when the run was <c>AudioDevices</c> alone, so nothing was removed this way.</summary>
    public FootprintRemovalReport? AppData { get; init; }

    /// <summary>
    /// How many of the home's four endpoints the probe still count. 0 when the probe did not run,
    /// which is what callers should treat it as anyway — they check <c>Succeeded</c>, which is
    /// false then too.
    /// </summary>
    public int EndpointsRemaining { get; init; }

    /// <summary>
    /// The playback device name from the install record. Null when the record is missing or
    /// does not name one.
    /// </summary>
    public string? PreviousPlaybackName { get; init; }

    /// <summary>The recording counterpart. Same semantics as <see cref="PreviousPlaybackName"/>.</summary>
    public string? PreviousRecordingName { get; init; }

    /// <summary>
    /// Whether Call App may need tending after these devices went: the devices were asked to go
    /// and their removal succeeded this run.
    /// </summary>
    public bool CallAppNeedsAttention =>
        Scope.HasFlag(RemovalScope.AudioDevices) &&
        Devices is { Succeeded: true };

    /// <summary>
    /// The removal ran to the end, yet the probe still found some of the endpoints. Everything
    /// reports success; the window still has to name what it left.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="Succeeded"/>: nothing that was asked for was refused.
    /// </remarks>
    public bool PartlyRemoved =>
        Devices is { Succeeded: true } && EndpointsRemaining > 0;

    /// <summary>
    /// Restart the machine: the device removal asked for it, or <see cref="PartlyRemoved"/> is true.
    /// </summary>
    public bool RestartRequired => Devices?.RestartRequired == true || PartlyRemoved;

    /// <summary>
    /// True only when every requested scope completed. A failed device removal makes a
    /// successful data wipe read as "partially removed", and vice versa.
    /// </summary>
    public bool Succeeded =>
        (!Scope.HasFlag(RemovalScope.AudioDevices) || (Devices?.Succeeded == true && EndpointsRemaining == 0))
        && (!Scope.HasFlag(RemovalScope.AppData) || AppData?.Succeeded == true);
}

/// <summary>
/// What <c>--uninstall</c> does: removes the audio devices, removes what the app leaves behind,
/// and reports what was and was not removed so the caller can say which and why.
/// </summary>
/// <remarks>
/// The two halves can succeed independently.
/// </remarks>
public sealed class Uninstaller
{
    private readonly DriverInstaller installer;
    private readonly IUninstallMachine machine;
    private readonly AppFootprint footprint;

    public Uninstaller(DriverInstaller installer, IUninstallMachine machine, AppFootprint? footprint = null)
    {
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(machine);
        this.installer = installer;
        this.machine = machine;
        this.footprint = footprint ?? new AppFootprint();
    }

    public async Task<UninstallReport> RunAsync(RemovalScope scope, CancellationToken ct = default)
    {
        // Read before any removal, so the data folder, startup command and device names still come
        // from the record as it was at the start.
        var record = installer.ReadRecord();
        DriverInstallResult? devices = null;
        var remaining = 0;
        if (scope.HasFlag(RemovalScope.AudioDevices))
        {
            devices = await machine.RemoveAudioDevicesAsync(ct).ConfigureAwait(false);
            // Do not take the removal's word for it: ask the probe, and forget the driver only
            // when the endpoints are really gone.
            if (devices.Succeeded)
            {
                // A removal that reports failure skips the probe, so remaining stays 0 and
                // Succeeded is false through Devices instead.
                remaining = CountEndpoints(machine.ProbeDevices());
                // Clearing the installed version only when the probe counts 0 keeps the driver
                // known while any endpoint is left.
                if (remaining == 0) installer.RecordInstalledVersion(null);
            }
        }

        FootprintRemovalReport? data = null;
        if (scope.HasFlag(RemovalScope.AppData))
        {
            // Gone means the removal succeeded and the probe counted nothing; a run without
            // AudioDevices is never gone.
            var devicesGone = devices is { Succeeded: true } && remaining == 0;
            data = await footprint.RemoveAsync(
                record?.DataDirectory ?? Path.GetDirectoryName(installer.RecordPath),
                record,
                keepDriverRecord: !devicesGone && record is { } recorded
                                   && (!string.IsNullOrEmpty(recorded.InstalledVersion)
                                       || !string.IsNullOrEmpty(recorded.PlaybackName)
                                       || !string.IsNullOrEmpty(recorded.RecordingName)),
                ct).ConfigureAwait(false);
            // The record outlives this run, so it must not still point at a Run entry just
            // deleted; when the devices are gone the record was already removed along with the
            // rest.
            if (!devicesGone && data.Startup == StartupEntryDecision.Ours) installer.RecordStartupCommand(null);
        }

        return new UninstallReport
        {
            Scope = scope,
            Devices = devices,
            AppData = data,
            EndpointsRemaining = remaining,
            PreviousPlaybackName = record?.PlaybackName,
            PreviousRecordingName = record?.RecordingName,
        };
    }

    /// <summary>How many of the home's four endpoints are still there.</summary>
    private static int CountEndpoints(DriverState state) =>
        (state.MeetingSpeakerPresent != false ? 1 : 0) + (state.SpeakerReturnPresent != false ? 1 : 0)
        + (state.MicFeedPresent != false ? 1 : 0) + (state.MeetingMicPresent != false ? 1 : 0);

    /// <summary>
    /// The <c>--uninstall</c> console mode, started through
    /// <see cref="DriverInstaller.TryRunElevatedHelper"/>: removes the audio devices and the app's
    /// data, writes what was and was not removed, and returns the exit code (0, 3010 when Windows
    /// must restart, 1 when something stayed). The saved sign-ins are forgotten on this machine
    /// only: without the app's settings there is no service address to revoke them at, so they
    /// lapse there on their own.
    /// </summary>
    internal static async Task<int> RunConsoleAsync(TextWriter output)
    {
        var installer = new DriverInstaller();
        using var credentials = new CredentialStore();
        var report = await new Uninstaller(installer, new WindowsUninstallMachine(installer),
                new AppFootprint(ct => credentials.ForgetAllAgentsAsync((_, _) => Task.CompletedTask, ct)))
            .RunAsync(RemovalScope.AudioDevices | RemovalScope.AppData).ConfigureAwait(false);
        var devices = report.Devices is { Succeeded: true } ? "Removed" : report.Devices?.Outcome.ToString();
        output.WriteLine($"audio devices: {devices} ({report.EndpointsRemaining} still present)");
        foreach (var removed in report.AppData?.Removed ?? []) output.WriteLine("removed: " + removed);
        foreach (var failed in report.AppData?.Failed ?? []) output.WriteLine("not removed: " + failed);
        return !report.Succeeded ? 1 : report.RestartRequired ? DriverInstaller.RestartCode : 0;
    }
}
