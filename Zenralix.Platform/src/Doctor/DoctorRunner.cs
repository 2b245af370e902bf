/*
 * Runs a fixed list of eight diagnostic checks against one shared context and collects one finding
 * per check, in list order. The audio device list is read once, before any check runs, from the
 * injected enumerator or a default one. A failure to read it is stored in the context as text
 * instead of being thrown. Before each check a Running placeholder goes to the progress sink, then
 * the real finding. An exception from a check becomes a Fail finding, except cancellation, which
 * ends the run.
 */
using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Platform.Doctor;







public sealed class DoctorRunner
{
    private readonly IAudioEndpointEnumerator? enumerator;

    private readonly IDoctorServices? services;

    private readonly IReadOnlyList<IDoctorCheck> checks;

    /// <summary>
    /// Both dependencies are optional. A null services object is passed to the checks as null, and
    /// a null enumerator means a default enumerator is created for each run.
    /// </summary>
    public DoctorRunner(IDoctorServices? services = null, IAudioEndpointEnumerator? enumerator = null)
    {
        this.services = services;
        this.enumerator = enumerator;
        checks =
        [
            new DriverEndpointsCheck(),
            new DriverCableCheck(),
            new DriverLevelsCheck(),
            new AgentDevicesCheck(),
            new RemoteSessionCheck(),
            new AecReferenceCheck(),
            new ConnectivityCheck(),
            new EntitlementCheck(),
        ];
    }


    /// <summary>
    /// Builds a new list on each read, in the same order the checks run.
    /// </summary>
    public IReadOnlyList<string> CheckIds =>
        [.. checks.Select(static c => c.Id)];


    public async Task<IReadOnlyList<DoctorFinding>> RunAsync(
        AppState state,
        IProgress<DoctorFinding>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Devices are read once per run and shared by every check through the context.
        var (devices, deviceReadError) = ReadDevices();
        var context = new DoctorContext
        {
            State = state,
            IsRemoteSession = RemoteSession.IsRemote(),
            Devices = devices,
            Services = services,
            DeviceReadError = deviceReadError,
        };

        List<DoctorFinding> findings = [];
        foreach (var check in checks)
        {

            // Cancellation is checked only between checks. A cancel propagates as an exception, so
            // the findings gathered so far are not returned.
            ct.ThrowIfCancellationRequested();
            // Reason is required, so the placeholder carries CheckFaulted; its Running status is
            // what marks it as a placeholder and not a result.
            progress?.Report(new DoctorFinding
            {
                CheckId = check.Id,
                Status = DoctorStatus.Running,
                Reason = DoctorReason.CheckFaulted,
            });
            // Checks are awaited one at a time, so they never run concurrently against the shared
            // context.
            var finding = await RunOneAsync(check, context, ct)
                .ConfigureAwait(false);
            findings.Add(finding);
            progress?.Report(finding);
        }

        return findings;
    }

    private static async Task<DoctorFinding> RunOneAsync(
        IDoctorCheck check,
        DoctorContext context,
        CancellationToken ct)
    {
        try
        {

            return await check.RunAsync(context, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {

            throw;
        }
        catch (Exception ex)
        {

            // Technical holds only the exception type name and message, e.g. "IOException:
            // <message>", with no stack trace.
            return new DoctorFinding
            {
                CheckId = check.Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.CheckFaulted,
                Technical = ex.GetType().Name + ": " + ex.Message,
            };
        }
    }


    private (IReadOnlyList<AudioDevice> Devices, string? Error) ReadDevices()
    {
        try
        {

            return enumerator is not null
                ? (enumerator.Enumerate(), null)
                : WithDefaultEnumerator();
        }
        catch (Exception ex)
        {


            // On failure the checks get an empty device list, and the error text is passed on as
            // DeviceReadError.
            return ([], ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The default enumerator is disposed by the using declaration once the list has been read.
    /// </summary>
    private static (IReadOnlyList<AudioDevice> Devices, string? Error) WithDefaultEnumerator()
    {
        using DeviceEnumerator defaultEnumerator = new(false);
        return (defaultEnumerator.Enumerate(), null);
    }
}

public sealed record DoctorFinding
{

    public required string CheckId { get; init; }


    public required DoctorStatus Status { get; init; }


    public required DoctorReason Reason { get; init; }


    /// <summary>
    /// Defaults to an empty list, so it is never null unless set to null.
    /// </summary>
    public IReadOnlyList<string> Args { get; init; } = [];


    public string? Technical { get; init; }


    /// <summary>
    /// Computed from Reason each time it is read.
    /// </summary>
    public string ReasonCode => Wire(Reason);

    /// <summary>
    /// Any reason without its own arm maps to "entitlement_unknown"; EntitlementUnknown is the one
    /// member handled only by the fallback.
    /// </summary>
    private static string Wire(DoctorReason reason) => reason switch
    {
        DoctorReason.CheckFaulted => "check_faulted",
        DoctorReason.SkippedRemoteSession => "skipped_remote_session",
        DoctorReason.DriverAllPresent => "driver_all_present",
        DoctorReason.DriverNeedsUpdate => "driver_needs_update",
        DoctorReason.DriverPartial => "driver_partial",
        DoctorReason.DriverMissing => "driver_missing",
        DoctorReason.DriverInternalIsDefault => "driver_internal_is_default",
        DoctorReason.DriverAgentFacingIsDefault => "driver_agent_facing_is_default",
        DoctorReason.CableOk => "cable_ok",
        DoctorReason.CableGlitching => "cable_glitching",
        DoctorReason.CableNotReported => "cable_not_reported",
        DoctorReason.CableAppOutdated => "cable_app_outdated",
        DoctorReason.CableNoDriver => "cable_no_driver",
        DoctorReason.CableNoAnswer => "cable_no_answer",
        DoctorReason.LevelsOk => "levels_ok",
        DoctorReason.LevelsReduced => "levels_reduced",
        DoctorReason.LevelsMuted => "levels_muted",
        DoctorReason.LevelsNotRead => "levels_not_read",
        DoctorReason.DevicesOk => "devices_ok",
        DoctorReason.DevicesNoMicrophone => "devices_no_microphone",
        DoctorReason.DevicesNoHeadset => "devices_no_headset",
        DoctorReason.DevicesMicrophoneGone => "devices_microphone_gone",
        DoctorReason.DevicesHeadsetGone => "devices_headset_gone",
        DoctorReason.SessionConsole => "session_console",
        DoctorReason.SessionRemote => "session_remote",
        DoctorReason.AecControlled => "aec_controlled",
        DoctorReason.AecUncontrollable => "aec_uncontrollable",
        DoctorReason.AecNotChecked => "aec_not_checked",
        DoctorReason.ServiceOk => "service_ok",
        DoctorReason.ServiceOkNeedsUdp => "service_ok_needs_udp",
        DoctorReason.ServiceSignedOut => "service_signed_out",
        DoctorReason.ServiceUnreachable => "service_unreachable",
        DoctorReason.ServiceRefused => "service_refused",
        DoctorReason.EntitlementOk => "entitlement_ok",
        DoctorReason.EntitlementNoLimit => "entitlement_no_limit",
        DoctorReason.EntitlementLow => "entitlement_low",
        DoctorReason.EntitlementExhausted => "entitlement_exhausted",
        DoctorReason.EntitlementSignedOut => "entitlement_signed_out",
        DoctorReason.EntitlementExpired => "entitlement_expired",
        DoctorReason.EntitlementIncludedUsed => "entitlement_included_used",
        DoctorReason.AuthOnCodeOnly => "auth_on_code_only",
        _ => "entitlement_unknown",
    };
}
