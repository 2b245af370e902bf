/*
 * Runs each doctor check on a DoctorContext built from hand-made device lists and AppState values,
 * comparing the status and reason, plus the first argument where one is shown. Driver lists the
 * four Zenralix endpoints and Physical adds a headset pair. Context fills in the defaults, and Run
 * blocks on RunAsync so most tests stay synchronous. Services feeds fixed connectivity and account
 * probes to the checks that read the service, and the runner test goes through DoctorRunner with
 * FixedDevices.
 */
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Platform.Doctor;

namespace Zenralix.Tests.Platform;

public sealed class DoctorCheckTests
{
    /// <summary>
    /// Whether a device counts as a Zenralix endpoint is decided from its name by
    /// Endpoints.IsZenralix. Id falls back to the name when none is given.
    /// </summary>
    private static AudioDevice Device(string name, bool capture, bool consoleDefault = false, string? id = null) =>
        new() { Id = id ?? name, Name = name, IsCapture = capture, IsConsoleDefault = consoleDefault, IsZenralixEndpoint = Endpoints.IsZenralix(name) };

    /// <summary>The four endpoints in the directions the audio graph opens them.</summary>
    private static List<AudioDevice> Driver(string? consoleDefault = null) =>
    [
        Device(Endpoints.MeetingSpeaker, false, consoleDefault == Endpoints.MeetingSpeaker),
        Device(Endpoints.SpeakerReturn, true, consoleDefault == Endpoints.SpeakerReturn),
        Device(Endpoints.MicFeed, false, consoleDefault == Endpoints.MicFeed),
        Device(Endpoints.MeetingMic, true, consoleDefault == Endpoints.MeetingMic),
    ];

    /// <summary>
    /// Given their own ids, so a setting naming another id, such as "unplugged", matches neither.
    /// </summary>
    private static List<AudioDevice> Physical() => [Device("Headset Mic", true, id: "mic"), Device("Headset", false, id: "hs")];

    /// <summary>
    /// The spread copies the devices into a new collection, so the Take and Concat sequences passed
    /// in are read once here.
    /// </summary>
    private static DoctorContext Context(IEnumerable<AudioDevice> devices, AppState? state = null, bool remote = false,
        IDoctorServices? services = null) =>
        new() { State = state ?? new AppState(), Devices = [.. devices], IsRemoteSession = remote, Services = services };

    private static DoctorFinding Run(IDoctorCheck check, DoctorContext context) =>
        check.RunAsync(context, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Each row gives the console default's name, how many of Driver's endpoints to keep from the
    /// front, and the expected status and reason. For example, 3 drops only MeetingMic and gives
    /// Warn, DriverPartial.
    /// </summary>
    public static TheoryData<string?, int, DoctorStatus, DoctorReason> EndpointCases => new()
    {
        { null, 4, DoctorStatus.Pass, DoctorReason.DriverAllPresent },
        { null, 0, DoctorStatus.Fail, DoctorReason.DriverMissing },
        { null, 3, DoctorStatus.Warn, DoctorReason.DriverPartial },
        // Zenralix's own wiring as the default breaks calls; the meeting's side only needs a look.
        { Endpoints.MicFeed, 4, DoctorStatus.Fail, DoctorReason.DriverInternalIsDefault },
        { Endpoints.MeetingSpeaker, 4, DoctorStatus.Warn, DoctorReason.DriverAgentFacingIsDefault },
    };

    [Theory]
    [MemberData(nameof(EndpointCases))]
    public void Driver_endpoints_are_judged_by_what_the_probe_finds(string? consoleDefault, int present,
        DoctorStatus status, DoctorReason reason)
    {
        var finding = Run(new DriverEndpointsCheck(), Context(Driver(consoleDefault).Take(present)));
        Assert.Equal((status, reason), (finding.Status, finding.Reason));
    }

    [Fact]
    public void An_outdated_driver_warns_and_a_remote_session_that_hides_endpoints_skips()
    {
        // All four endpoints are present, but installed 1.0.0 is older than bundled 1.2.0, so the
        // reason becomes DriverNeedsUpdate.
        var state = new AppState { Driver = new DriverState { InstalledVersion = "1.0.0", BundledVersion = "1.2.0" } };
        Assert.Equal(DoctorReason.DriverNeedsUpdate, Run(new DriverEndpointsCheck(), Context(Driver(), state)).Reason);
        // With only two endpoints in a remote session, the check skips rather than reporting a
        // partial driver.
        var remote = Run(new DriverEndpointsCheck(), Context(Driver().Take(2), remote: true));
        Assert.Equal((DoctorStatus.Skipped, DoctorReason.SkippedRemoteSession), (remote.Status, remote.Reason));
        // The `with` copy adds a device read error. The agent devices check reports Fail,
        // CheckFaulted, instead of judging the devices.
        var faulted = Run(new AgentDevicesCheck(), Context(Driver()) with { DeviceReadError = "COMException: gone" });
        Assert.Equal((DoctorStatus.Fail, DoctorReason.CheckFaulted), (faulted.Status, faulted.Reason));
    }

    [Fact]
    public void The_cable_check_counts_trouble_and_skips_a_machine_without_the_driver()
    {
        // One cable with 2 overruns and 1 underrun. The check adds them and reports "3" as its
        // first argument.
        var glitching = new CableDiagResult { Snapshot = new CableDiagSnapshot(0, [new CableState { Overruns = 2, Underruns = 1 }]) };
        var finding = Run(new DriverCableCheck(() => glitching, () => Task.FromResult<CableDiagSnapshot?>(null)), Context(Driver()));
        Assert.Equal((DoctorStatus.Warn, DoctorReason.CableGlitching, "3"), (finding.Status, finding.Reason, finding.Args[0]));
        // With no driver device the check skips. A DriverNewer failure is reported as the app
        // being outdated.
        var none = Run(new DriverCableCheck(() => new CableDiagResult { Failure = CableDiagFailure.NoDevice }), Context(Driver()));
        Assert.Equal((DoctorStatus.Skipped, DoctorReason.CableNoDriver), (none.Status, none.Reason));
        var newer = Run(new DriverCableCheck(() => new CableDiagResult { Failure = CableDiagFailure.DriverNewer }), Context(Driver()));
        Assert.Equal(DoctorReason.CableAppOutdated, newer.Reason);
    }

    [Fact]
    public void Levels_fail_on_a_muted_endpoint_warn_on_a_reduced_one_and_skip_when_unread()
    {
        static EndpointLevel Level(float scalar, float db, bool muted = false) => new() { Scalar = scalar, Decibels = db, Muted = muted };
        // MicFeed is muted while MeetingMic is only reduced. The muted one wins and is named as
        // the first argument.
        var muted = Run(new DriverLevelsCheck(_ => new ZenralixEndpointLevels { MicFeed = Level(1, 0, muted: true), MeetingMic = Level(0.4f, -8) }), Context(Driver()));
        Assert.Equal((DoctorStatus.Fail, DoctorReason.LevelsMuted, Endpoints.MicFeed), (muted.Status, muted.Reason, muted.Args[0]));
        // MeetingMic at scalar 0.4, or -8 dB, with nothing muted, gives Warn, LevelsReduced.
        var reduced = Run(new DriverLevelsCheck(_ => new ZenralixEndpointLevels { MeetingMic = Level(0.4f, -8) }), Context(Driver()));
        Assert.Equal((DoctorStatus.Warn, DoctorReason.LevelsReduced), (reduced.Status, reduced.Reason));
        // With no levels filled in, the check skips as not read.
        var unread = Run(new DriverLevelsCheck(_ => new ZenralixEndpointLevels()), Context(Driver()));
        Assert.Equal((DoctorStatus.Skipped, DoctorReason.LevelsNotRead), (unread.Status, unread.Reason));
    }

    [Fact]
    public void Agent_devices_need_a_real_microphone_and_headset_and_warn_when_a_chosen_one_is_gone()
    {
        // Driver alone holds only Zenralix endpoints, so no real microphone is found. Adding
        // Physical makes the devices pass.
        Assert.Equal(DoctorReason.DevicesNoMicrophone, Run(new AgentDevicesCheck(), Context(Driver())).Reason);
        Assert.Equal(DoctorReason.DevicesOk, Run(new AgentDevicesCheck(), Context(Driver().Concat(Physical()))).Reason);
        // The chosen headset id matches no listed device, so the check warns that it is gone.
        var state = new AppState { Settings = Settings.Defaults with { Roles = new DeviceRoles { AgentHeadsetId = "unplugged" } } };
        var gone = Run(new AgentDevicesCheck(), Context(Physical(), state));
        Assert.Equal((DoctorStatus.Warn, DoctorReason.DevicesHeadsetGone), (gone.Status, gone.Reason));
    }

    [Fact]
    public void Remote_session_and_echo_reference_verdicts()
    {
        // Outside a remote session the check reports a console session. With remote set it warns.
        Assert.Equal(DoctorReason.SessionConsole, Run(new RemoteSessionCheck(), Context(Driver())).Reason);
        Assert.Equal(DoctorStatus.Warn, Run(new RemoteSessionCheck(), Context(Driver(), remote: true)).Status);
        // With a default AppState, the echo reference is not checked.
        Assert.Equal(DoctorReason.AecNotChecked, Run(new AecReferenceCheck(), Context(Driver())).Reason);
        // A graph that is on with a warning is still running, so the reference is judged.
        var degraded = new AppState { Power = PowerState.OnWithWarning, Devices = new DeviceState { AecReferenceControllable = true } };
        Assert.Equal(DoctorReason.AecControlled, Run(new AecReferenceCheck(), Context(Driver(), degraded)).Reason);
    }

    [Fact]
    public async Task The_runner_runs_every_check_in_order_over_one_device_read()
    {
        // FixedDevices hands the runner a fixed list, so every check reads the same devices.
        var runner = new DoctorRunner(null, new FixedDevices([.. Driver(), .. Physical()]));
        var findings = await runner.RunAsync(new AppState());
        // One finding per check, in the runner's CheckIds order.
        Assert.Equal(runner.CheckIds, findings.Select(f => f.CheckId));
        // Off Windows the driver's own readers answer "nothing to read", never a faulted check.
        Assert.DoesNotContain(findings, f => f.Reason == DoctorReason.CheckFaulted);
    }

    /// <summary>
    /// Returns the same fixed probes on every call, so each check sees exactly the probe the test
    /// built.
    /// </summary>
    private sealed class Services(DoctorServiceProbe service, DoctorAccountProbe account) : IDoctorServices
    {
        public Task<DoctorServiceProbe> ProbeConnectivityAsync(CancellationToken ct) => Task.FromResult(service);
        public Task<DoctorAccountProbe> ProbeAccountAsync(CancellationToken ct) => Task.FromResult(account);
    }

    [Fact]
    public void Connectivity_and_entitlement_agree_on_who_is_signed_in()
    {
        var signedIn = new AppState { Auth = new AuthState { Kind = AuthKind.SignedIn } };
        // 12 minutes left gives Warn, EntitlementLow, with "12" as the first argument.
        var usage = new UsageSummary { MinutesBasis = "5 of 90", MinutesLeft = 12, StopsAtZero = true };
        var services = new Services(new DoctorServiceProbe { Reached = true, Started = true, Transport = "webrtc" },
            new DoctorAccountProbe { Kind = AuthKind.SignedIn, Reached = true, Usage = usage });
        // The service was reached and the session started over webrtc, which gives
        // ServiceOkNeedsUdp.
        Assert.Equal(DoctorReason.ServiceOkNeedsUdp, Run(new ConnectivityCheck(), Context([], signedIn, services: services)).Reason);
        var low = Run(new EntitlementCheck(), Context([], signedIn, services: services));
        Assert.Equal((DoctorStatus.Warn, DoctorReason.EntitlementLow, "12"), (low.Status, low.Reason, low.Args[0]));

        // With the default AppState instead of `signedIn`, connectivity skips and entitlement
        // reports signed out, although the account probe says SignedIn.
        Assert.Equal(DoctorStatus.Skipped, Run(new ConnectivityCheck(), Context([], services: services)).Status);
        Assert.Equal(DoctorReason.EntitlementSignedOut, Run(new EntitlementCheck(), Context([], services: services)).Reason);
        // The service answers with no_seat and 403. The account probe was not reached and has no
        // usage, so entitlement cannot be judged and reads as unknown.
        var refused = new Services(new DoctorServiceProbe { Reached = true, FailureCode = "no_seat", StatusCode = 403 }, new DoctorAccountProbe { Kind = AuthKind.SignedIn });
        Assert.Equal(DoctorReason.ServiceRefused, Run(new ConnectivityCheck(), Context([], signedIn, services: refused)).Reason);
        Assert.Equal(DoctorReason.EntitlementUnknown, Run(new EntitlementCheck(), Context([], signedIn, services: refused)).Reason);
    }
}
