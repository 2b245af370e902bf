/*
 * Declares the vocabulary shared by the doctor checks: their string ids, the reason and status
 * enums, the contract each check implements, and the service probes a check may call.
 */
namespace Zenralix.Platform.Doctor;


public static class DoctorCheckIds
{
    public const string DriverEndpoints = "driver_endpoints";
    public const string DriverCable = "driver_cable";
    public const string DriverLevels = "driver_levels";
    public const string AgentDevices = "agent_devices";
    public const string RemoteSession = "remote_session";
    public const string AecReference = "aec_reference";
    public const string Connectivity = "connectivity";
    public const string Entitlement = "entitlement";
}


/// <summary>
/// Values are positional, so inserting a member renumbers every later one. DoctorFinding.ReasonCode
/// gives the snake-case string for each.
/// </summary>
public enum DoctorReason
{
    CheckFaulted,
    SkippedRemoteSession,
    DriverAllPresent,
    DriverNeedsUpdate,
    DriverPartial,
    DriverMissing,
    DriverInternalIsDefault,
    DriverAgentFacingIsDefault,
    CableOk,
    CableGlitching,
    CableNotReported,
    CableAppOutdated,
    CableNoDriver,
    CableNoAnswer,
    LevelsOk,
    LevelsReduced,
    LevelsMuted,
    LevelsNotRead,
    DevicesOk,
    DevicesNoMicrophone,
    DevicesNoHeadset,
    DevicesMicrophoneGone,
    DevicesHeadsetGone,
    SessionConsole,
    SessionRemote,
    AecControlled,
    AecUncontrollable,
    AecNotChecked,
    ServiceOk,
    ServiceSignedOut,
    ServiceUnreachable,
    ServiceRefused,
    EntitlementOk,
    EntitlementNoLimit,
    EntitlementLow,
    EntitlementExhausted,
    EntitlementSignedOut,
    EntitlementExpired,
    EntitlementUnknown,
    EntitlementIncludedUsed,
    ServiceOkNeedsUdp,
    /// <summary>Signed in on an access code only: there is no account whose minutes to read.</summary>
    AuthOnCodeOnly,
}


/// <summary>
/// Running is the zero value. The runner uses it for the placeholder it reports before each check,
/// and it prints as "RUNNING".
/// </summary>
public enum DoctorStatus
{
    Running,
    Pass,
    Warn,
    Fail,
    Skipped,
}


/// <summary>
/// DoctorRunner turns any exception from RunAsync into a Fail finding, except
/// OperationCanceledException.
/// </summary>
public interface IDoctorCheck
{
    string Id { get; }

    Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct);
}


/// <summary>
/// Optional for the runner, so a check may find no services object in its context.
/// </summary>
public interface IDoctorServices
{
    Task<DoctorServiceProbe> ProbeConnectivityAsync(CancellationToken ct);

    Task<DoctorAccountProbe> ProbeAccountAsync(CancellationToken ct);
}
