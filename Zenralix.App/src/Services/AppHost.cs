using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Zenralix.Api;
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Platform;
using Zenralix.Session;

namespace Zenralix.App.Services;

/// <summary>
/// Wires the framework-free libraries into a running process and exposes them observably.
/// Nothing here knows about XAML — the window binds to <see cref="State"/>.
/// </summary>
public sealed class AppHost : IAsyncDisposable
{
    private readonly SettingsFile settingsFile;
    private readonly ServiceProvider services;
    private readonly AuthCodeExchanger exchanger;
    private readonly ITokenRefresher refresher;
    private DeviceEnumerator? devices;
    private WasapiAudioHost? audio;
    private readonly FileTelemetrySink usageFile;
    private readonly UsageShare usageShare;
    private readonly SystemInterruptionWatcher interruptions;
    private PipelineSupervisor? supervisor;
    private Semaphore? workstationLock;
    private readonly CoalescingRunner deviceRefresh;
    private readonly CancellationTokenSource lifetime = new();
    private bool driverLogged;
    private bool disposed;

    private const int SettingsSaveDelayMs = 400;
    private System.Threading.Timer? settingsSaveTimer;
    private Settings? pendingSettings;
    private readonly object settingsSaveLock = new();

    /// <summary>
    /// Publishes the watcher's current reading. A material change is logged, and any change
    /// re-evaluates what the caller hears.
    /// </summary>
    private void PublishEndpointLevels(EndpointLevelWatcher watcher)
    {
        var next = watcher.Read();
        ZenralixEndpointLevels? before = null;
        // The previous value is captured inside the update so the comparison below uses the state
        // the update actually replaced, not a separate read.
        State.Update(s =>
        {
            before = s.EndpointLevels;
            return s.EndpointLevels == next ? s : s with { EndpointLevels = next };
        });
        // A null previous reading is the first publication. It is stored but neither logged nor
        // passed on to the session.
        if (before is null || before == next)
        {
            return;
        }
        if (next.DiffersMateriallyFrom(before))
        {
            SessionLog.Write("levels", "change " + next.Describe());
        }
        // Any difference, material or not, re-evaluates what the caller hears, because the
        // decision depends on the exact levels.
        Session?.RefreshCallerAudio();
    }

    public Task<RoutingReport?> VerifyRoutingAsync(CancellationToken ct = default)
    {
        var enumerator = devices;
        if (enumerator is null)
        {
            return Task.FromResult<RoutingReport?>(null);
        }

        // The routing check runs under the power gate and the device-change plan, so it cannot
        // overlap a power transition or run during a call.
        return ChangeDevicesAsync<RoutingReport?>(
            token => Task.Run<RoutingReport?>(() => RoutingVerifier.Verify(enumerator, token), token),
            () => RoutingReport.Refused(
                "call_active",
                "A call is in progress. The routing check puts a signal into the device the call app "
                    + "reads as its microphone, so it cannot run during a call."),
            ct);
    }

    private const int MaxFallbacks = 10;

    /// <summary>
    /// What keeps two agent apps from driving one pair of audio devices at once. Winning
    /// the lock is what turns the power on; losing it is a typed refusal the window shows as
    /// "Zenralix is already running", instead of a second engine ducking the first behind its back.
    /// Local rather than per-session: <c>Global\</c> needs a privilege a standard agent doesn't
    /// hold under UAC.
    /// </summary>
    private const string WorkstationLockName = "Local\\Zenralix.Desktop.AudioGraph.v1";

    private readonly System.Threading.Lock driverGate = new();

    /// <summary>What the driver probe tracks across readings, under <see cref="driverGate"/>.</summary>
    private readonly DriverStateTracker driverTracker = new();
    private Zenralix.Audio.EndpointLevelWatcher? endpointLevels;
    private IReadOnlyList<AudioDevice>? levelsAttach;
    private int levelsWork;
    private long powerOnAtMs;
    private readonly SemaphoreSlim powerGate = new(1, 1);

#pragma warning disable CS8618 // assigned at construction
    public StateStore State { get; }
    public TranscriptStore Transcripts { get; }
    public TranscriptWriter TranscriptFile { get; }
    public CredentialStore Credentials { get; }
    public IMiddlewareClient Middleware { get; }
    public DriverProbe Driver { get; }
    public DriverInstaller DriverInstaller { get; }
    public Updater Updater { get; }
    public Telemetry Telemetry { get; }
    public SessionOrchestrator? Session { get; private set; }
    public AudioLevels? Levels { get; private set; }
#pragma warning restore CS8618

    /// <summary>
    /// Builds everything below the window: the settings first, since the middleware's address
    /// and the usage consent are read from them on every use; the audio last, since the session
    /// it builds needs all the rest.
    /// </summary>
    public AppHost()
    {
        settingsFile = new SettingsFile();
        State = new StateStore(new AppState
        {
            Settings = settingsFile.Load(),
            AppVersion = ReadVersion(),
            Devices = new DeviceState { IsRemoteSession = RemoteSession.IsRemote() },
        });
        Transcripts = new TranscriptStore();
        TranscriptFile = new TranscriptWriter();
        services = new ServiceCollection().AddDesktopHttpClients().BuildServiceProvider();
        var http = services.GetRequiredService<IHttpClientFactory>();
        refresher = new TokenRefresher(http, MiddlewareBaseUri);
        exchanger = new AuthCodeExchanger(http, MiddlewareBaseUri, refresher);
        Credentials = new CredentialStore(refresher);
        Credentials.AuthChanged += OnAuthChanged;
        Middleware = new MiddlewareClient(http, new TokenProvider(Credentials), new Options(this));
        usageFile = new FileTelemetrySink(
            Path.Combine(Path.GetDirectoryName(settingsFile.Path)!, "usage.jsonl"), InstallId.Current);
        usageShare = new UsageShare(SharedUser, Share);
        Telemetry = new Telemetry(usageFile, RecordsUsage, TelemetryPolicy.IsBlocked(), usageShare);
        Driver = new DriverProbe();
        DriverInstaller = new DriverInstaller();
        Updater = new Updater(() => http.CreateClient(), Snapshot, ReadVersion());
        interruptions = new SystemInterruptionWatcher();
        interruptions.Interrupted += OnSystemInterruption;
        deviceRefresh = new CoalescingRunner(RefreshAfterDeviceChange);
        Telemetry.Emit(ZenralixEvent.AppStart());
        TryInitialiseAudio();
    }

    public string UsageDataPath => usageFile.Path;

    public string UsageDataId => InstallId.Current;

    public string? UsageDataError => usageFile.LastError;

    public void OpenUsageDataFolder()
    {
        var folder = Path.GetDirectoryName(usageFile.Path);
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
    }

    public void ResetUsageDataId() => usageFile.Reset(InstallId.Reset());

    public string? AudioUnavailable { get; private set; }

    private AudioNoticeEntry? audioNotice;
    private long audioNoticeSequence;

    /// <remarks>
    /// <b>May be stale by one state transition.</b> Interruption notices are written from the
    /// system's notification thread without crossing the dispatcher. Callers that apply a
    /// change to audio must hop to the dispatcher first.
    /// </remarks>
    public string? AudioNotice => Volatile.Read(ref audioNotice)?.Text;

    /// <summary>Strictly increasing with every notice, so one reaching the UI thread late can
    /// never overwrite a newer one or clear a tip for an event it never announced.</summary>
    public long AudioNoticeSequence => Volatile.Read(ref audioNotice)?.Sequence ?? 0;

    /// <inheritdoc cref="AudioNotice"/>
    public AudioNoticeEntry? CurrentAudioNotice => Volatile.Read(ref audioNotice);

    /// <remarks>
    /// <b>May be stale by one state transition</b> — the streaming counters it reads
    /// can point at a stream that has since closed. Hop to the dispatcher before renegotiating.
    /// </remarks>
    public AudioHealth? Health => audio?.Health;

    public PipelineStatus? Pipeline => supervisor?.Status;

    public Uri PortalUri
    {
        get
        {
            // A loopback middleware is a local dev server (AllowedHost lets only those through on
            // http), and it serves its own portal.
            if (Uri.TryCreate(State.Current.Settings.MiddlewareBaseUrl, UriKind.Absolute, out var local) && local.IsLoopback)
            {
                return new UriBuilder(local.Scheme, local.Host, local.Port).Uri;
            }
            if (Uri.TryCreate(State.Current.Settings.MiddlewareBaseUrl, UriKind.Absolute, out var api)
                && api.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase))
            {
                var portal = "https://app." + api.Host.Substring(4) + "/";
                if (AllowedHost.IsZenralixUrl(portal))
                {
                    return new Uri(portal);
                }
            }
            // Any base URL that is malformed, lacks the "api." prefix or derives a host outside
            // the allow-list falls back to this fixed portal.
            return new Uri("https://app.zenralix.example/");
        }
    }

    public string SettingsPath => settingsFile.Path;

    public string? SettingsLoadError => settingsFile.LastLoadError;

    public async Task PowerOnAsync(CancellationToken ct = default)
    {
        // One gate serialises power on, power off and device changes, so two transitions never
        // open or close the audio at once.
        await powerGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PowerOnCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            powerGate.Release();
        }
    }

    private async Task PowerOnCoreAsync(CancellationToken ct)
    {
        // Calling this while already On does nothing, so a repeated click or a restore after a
        // device change cannot open the audio twice.
        if (disposed || State.Current.Power is PowerState.On or PowerState.OnWithWarning)
        {
            return;
        }
        // The purge is queued to the pool and does not delay power-on.
        PurgeExpiredTranscripts(State.Current.Settings);
        TryRefreshDriver();
        // Taken before the workstation claim and open, so the reported duration covers the whole
        // attempt, including failures.
        var startedMs = Environment.TickCount64;

        if (audio is null)
        {
            Telemetry.Emit(ZenralixEvent.PowerOn(false, 0, "no_audio_graph"));
            State.Update(s => s with { Power = PowerState.Error });
            return;
        }
        if (!TryClaimWorkstation())
        {
            // Error rather than Off: Off hides the UI's Retry button, and the refusal says
            // "try again", so a contended boot must still leave a retry.
            State.Update(s => s with
            {
                Power = PowerState.Error,
                Refusal = new CallRefusal { Code = "workstation_busy", At = DateTimeOffset.UtcNow },
            });
            Telemetry.Emit(ZenralixEvent.PowerOn(false, 0, "workstation_busy"));
            return;
        }

        // The refusal is cleared only after the claim has succeeded, so a contended attempt keeps
        // its workstation_busy notice.
        State.Update(s => s with { Power = PowerState.Starting, Refusal = null });

        try
        {
            // Any supervisor left from an earlier attempt is detached before the audio opens, so
            // its handlers never see the new graph.
            await DetachSupervisorAsync().ConfigureAwait(false);

            var enumerated = RefreshDevices();
            await audio.OpenAsync(enumerated.Roles, ct).ConfigureAwait(false);

            if (devices is not null)
            {
                supervisor = new PipelineSupervisor(
                    devices,
                    audio,
                    // Reread on every repair, not captured: a settings change between two repairs
                    // must take effect at the next one.
                    () => State.Current.Settings.Roles,
                    () => IsCallActive,
                    interruptions);
                supervisor.Substituted += OnSubstituted;
                supervisor.StatusChanged += OnPipelineStatus;
                await supervisor.StartAsync(ct).ConfigureAwait(false);
            }

            ApplyAudioSettings(State.Current.Settings);

            var status = supervisor?.Status;
            // With no enumerator there is no supervisor and the host counts as On. An unmapped
            // pipeline state counts as Error.
            var power = status is null
                ? PowerState.On
                : PipelineSupervisor.PowerFor(status.State) ?? PowerState.Error;
            State.Update(s => s with
            {
                Power = power,
                Devices = s.Devices with
                {
                    AecReferenceControllable = status?.AecReferenceControllable is true,
                    AecReferenceHr = status?.AecReferenceHr ?? 0,
                },
            });

            // The whole transition happens inside the power gate, so this and the captured
            // timestamp are written by the thread that just opened the audio.
            Session?.RefreshCallerAudio();
            // Zero means not powered on, and RecordPowerOff relies on that. TickCount64 is well
            // above zero after boot, so a real stamp is never zero.
            powerOnAtMs = Environment.TickCount64;
            Telemetry.Emit(ZenralixEvent.PowerOn(
                true,
                (int)(Environment.TickCount64 - startedMs),
                power == PowerState.On ? "ok" : "degraded"));
        }
        catch
        {
            // Rollback runs in the reverse order of setup: supervisor first, then the audio, then
            // state, then the lock, so another instance can claim the workstation only once this
            // one has stopped driving the devices.
            await DetachSupervisorAsync().ConfigureAwait(false);
            await audio.CloseAsync().ConfigureAwait(false);
            State.Update(s => s with { Power = PowerState.Error });
            ReleaseWorkstation();
            Session?.RefreshCallerAudio();
            Telemetry.Emit(ZenralixEvent.PowerOn(false, (int)(Environment.TickCount64 - startedMs), "failed"));
            // The caller still sees the original exception after the state has been rolled back.
            throw;
        }
    }

    public async Task PowerOffAsync()
    {
        await powerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await PowerOffCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            powerGate.Release();
        }
    }

    private async Task PowerOffCoreAsync()
    {
        if (disposed)
        {
            return;
        }
        if (Session is not null)
        {
            // The call ends before the audio closes, so the session never writes into a closed
            // graph.
            await Session.StopAsync("client_end").ConfigureAwait(false);
        }
        if (audio is not null)
        {
            await DetachSupervisorAsync().ConfigureAwait(false);
            await audio.CloseAsync().ConfigureAwait(false);
        }
        // Released even when audio never opened, so a claim taken by a failed power-on is not
        // held.
        ReleaseWorkstation();
        State.Update(s => s with { Power = PowerState.Off });
        // Now that nothing plays, a surviving decision must not keep claiming a pause.
        Session?.RefreshCallerAudio();
        RecordPowerOff();
    }

    private void RecordPowerOff()
    {
        // The swap to zero makes shutdown and a normal power-off report at most once between them.
        // A zero stamp reports 0.
        var since = Interlocked.Exchange(ref powerOnAtMs, 0);
        // This is elapsed milliseconds; for example, 90000 ticks reports 90000.
        // The int cast wraps after about 24 days.
        var durationMs = since == 0 ? 0 : (int)(Environment.TickCount64 - since);
        Telemetry.Emit(ZenralixEvent.PowerOff(durationMs));
    }

    /// <summary>Unsubscribes before stopping, so a device-change notification landing mid-switch
    /// cannot substitute a device into a pipeline that is being torn down.</summary>
    private async Task DetachSupervisorAsync()
    {
        var current = supervisor;
        if (current is null)
        {
            return;
        }
        // Cleared before the awaits, so a concurrent reader sees no supervisor rather than one
        // that is stopping.
        supervisor = null;
        current.Substituted -= OnSubstituted;
        current.StatusChanged -= OnPipelineStatus;
        await current.StopAsync().ConfigureAwait(false);
        await current.DisposeAsync().ConfigureAwait(false);
    }

    private bool TryClaimWorkstation()
    {
        // The lock is held until ReleaseWorkstation, so repeated power-ons by this process reuse
        // the claim and do not block themselves.
        if (workstationLock is not null)
        {
            return true;
        }
        try
        {
            // A named semaphore with count 1 is used rather than a Mutex because a Mutex is owned
            // by a thread, and the release here may run on a different pool thread after an await.
            var semaphore = new Semaphore(initialCount: 1, maximumCount: 1, WorkstationLockName);
            // A zero wait means a held lock is refused at once instead of blocking the power gate.
            if (!semaphore.WaitOne(TimeSpan.Zero))
            {
                // Losing the lock disposes only this handle; the other process's claim stays in
                // place.
                semaphore.Dispose();
                return false;
            }
            workstationLock = semaphore;
            return true;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
                or IOException
                or WaitHandleCannotBeOpenedException
                or NotSupportedException)
        {
            // The lock could not be created or opened: power-on goes ahead without it.
            return true;
        }
    }

    private void ReleaseWorkstation()
    {
        var semaphore = workstationLock;
        workstationLock = null;
        if (semaphore is null)
        {
            return;
        }
        try
        {
            // Releasing gives the count back, so another instance can claim the workstation.
            semaphore.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already released. The handle is disposed below either way.
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    public DeviceState RefreshDevices()
    {
        if (audio is null)
        {
            // Without audio there is nothing to enumerate; only whether this is a remote
            // session is kept current.
            var remote = RemoteSession.IsRemote();
            return State.Update(s =>
            {
                return s.Devices.IsRemoteSession == remote
                    ? s
                    : s with
                    {
                        Devices = s.Devices with { IsRemoteSession = remote },
                    };
            }).Devices;
        }

        var endpoints = audio.Enumerate();
        var settings = State.Current.Settings;
        // Zenralix's own virtual endpoints are excluded, so they are never offered or chosen as
        // the agent's mic or headset.
        var captures = endpoints.Where(d => d.IsCapture && !d.IsZenralixEndpoint).ToArray();
        var renders = endpoints.Where(d => !d.IsCapture && !d.IsZenralixEndpoint).ToArray();

        var fallbacks = new List<FallbackApplied>();
        var mic = Resolve(
            settings.Roles.AgentMicId,
            captures,
            devices?.DefaultId(true),
            "microphone",
            State.Current.Devices.Captures,
            fallbacks);
        var headset = Resolve(
            settings.Roles.AgentHeadsetId,
            renders,
            devices?.DefaultId(false),
            "headset",
            State.Current.Devices.Renders,
            fallbacks);

        // New fallbacks are merged into the ones already recorded; an identical repeat leaves the
        // list unchanged.
        var priorFallbacks = State.Current.Devices.Fallbacks;
        foreach (var fallback in fallbacks)
        {
            priorFallbacks = WithFallback(priorFallbacks, fallback);
        }

        SessionLog.Write(
            "devices",
            $"captures={captures.Length} renders={renders.Length} " +
            $"mic={NameOfDevice(captures, mic)} headset={NameOfDevice(renders, headset)}");

        // The AEC fields come from state because the pipeline, not enumeration, reports them;
        // rebuilding the device state would otherwise reset them.
        var next = new DeviceState
        {
            Captures = captures,
            Renders = renders,
            Roles = new DeviceRoles { AgentMicId = mic, AgentHeadsetId = headset },
            Fallbacks = priorFallbacks,
            AecReferenceControllable = State.Current.Devices.AecReferenceControllable,
            AecReferenceHr = State.Current.Devices.AecReferenceHr,
            IsRemoteSession = RemoteSession.IsRemote(),
        };

        State.Update(s => s with { Devices = next });
        // The raw list, Zenralix endpoints included, goes to the level watcher, which also
        // measures the virtual endpoints.
        QueueEndpointLevels(endpoints);
        return next;
    }

    private static string NameOfDevice(IReadOnlyList<AudioDevice> devices, string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "<none chosen>";
        }
        foreach (var device in devices)
        {
            if (string.Equals(device.Id, id, StringComparison.Ordinal))
            {
                return device.Name;
            }
        }
        return "<chosen but absent>";
    }

    /// <summary>
    /// Fires once, on the change from "the driver did not work" to "it does".
    /// </summary>
    public event EventHandler? DriverBecameReady;

    public DriverState RefreshDriver(bool? restartRequired = null)
    {
        DriverState state;
        bool becameReady;
        // The probe, the tracker step and the state write happen under one lock, so concurrent
        // refreshes cannot apply tracker steps out of order or fire the ready event twice.
        lock (driverGate)
        {
            var record = DriverInstaller.ReadRecord();
            var probed = Driver.Probe(
                DriverInstaller.ReadBoundVersion(),
                DriverInstaller.BundledVersion,
                record?.PlaybackName,
                record?.RecordingName);
            (state, becameReady) = driverTracker.Next(probed, restartRequired);

            var changed = State.Current.Driver != state;
            // The first probe is always logged, even if it matches the initial state, so every
            // session log starts with the driver status.
            if (changed || !driverLogged)
            {
                driverLogged = true;
                SessionLog.Write(
                    "driver",
                    $"status={state.Status} meetingSpeaker={state.MeetingSpeakerPresent} " +
                    $"speakerReturn={state.SpeakerReturnPresent} " +
                    $"micFeed={state.MicFeedPresent} " +
                    $"meetingMic={state.MeetingMicPresent} " +
                    $"reboot={state.RebootLikelyRequired} " +
                    $"default={state.DefaultEndpoint ?? "none"} " +
                    $"installed={state.InstalledVersion ?? "unknown"}");
            }
            if (changed)
            {
                // Rechecked inside the update because another writer may have set the same value
                // after the comparison above.
                State.Update(s => s.Driver == state ? s : s with { Driver = state });
            }
        }
        // Outside the lock: the subscriber re-enters this class.
        if (becameReady)
        {
            DriverBecameReady?.Invoke(this, EventArgs.Empty);
        }
        return state;
    }

    /// <summary>Best-effort: never lets a shell or WMI failure terminate the process.</summary>
    private void TryRefreshDriver()
    {
        try
        {
            RefreshDriver();
        }
        catch (Exception exception)
        {
            SessionLog.Write("driver", "probe failed: " + exception.GetType().Name);
        }
    }

    public Task<DriverInstallResult> InstallDriverAsync(CancellationToken ct = default)
    {
        return ChangeDevicesAsync(
            async token =>
            {
                // Anchor the stop/restore targets on the endpoints the user had, so a later
                // rollback points them back at a device that exists rather than at our own feed.
                DriverInstaller.RecordDevices(
                    DefaultDeviceName(isCapture: false),
                    DefaultDeviceName(isCapture: true));
                var result = await DriverInstaller.InstallAsync(token).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    DriverInstaller.RecordInstalledVersion(DriverInstaller.BundledVersion);
                }
                RecordDriverOutcome(result);
                // The restart flag is passed only on success; null leaves the tracker's own
                // reading of it in place.
                RefreshDriver(result.Succeeded ? result.RestartRequired : null);
                return result;
            },
            () =>
            {
                var refused = new DriverInstallResult { Outcome = DriverInstallOutcome.Busy };
                RecordDriverOutcome(refused);
                return refused;
            },
            ct);
    }

    /// <summary>Reports the install outcome; a cancelled UAC prompt reads apart from a failure.</summary>
    private void RecordDriverOutcome(DriverInstallResult result)
    {
        var outcome = result.Outcome switch
        {
            DriverInstallOutcome.Installed => "done",
            DriverInstallOutcome.RestartRequired => "restart_required",
            DriverInstallOutcome.NotBundled => "not_bundled",
            DriverInstallOutcome.NotSigned => "not_signed",
            DriverInstallOutcome.Cancelled => "cancelled",
            DriverInstallOutcome.Busy => "busy",
            DriverInstallOutcome.HelperOutstanding => "helper_outstanding",
            _ => "failed",
        };
        Telemetry.Emit(ZenralixEvent.DriverInstall(outcome, result.Code));
    }

    /// <summary>
    /// Removes what the agent added to this machine, per <paramref name="scope"/>.
    /// </summary>
    public Task<UninstallReport> UninstallAsync(RemovalScope scope, CancellationToken ct = default)
    {
        // Without AudioDevices the app keeps running its devices, so no audio suspension or power gate
        // is needed.
        if (!scope.HasFlag(RemovalScope.AudioDevices))
        {
            // Forgetting every agent's sign-in is refused during a call, as a sign-out is.
            RefuseDuringCall();
            return RunUninstallerAsync(scope, ct);
        }

        return ChangeDevicesAsync(
            token => RunUninstallerAsync(scope, token),
            () => new UninstallReport
            {
                Scope = scope,
                Devices = new DriverInstallResult { Outcome = DriverInstallOutcome.Busy },
            },
            ct);
    }

    private async Task<UninstallReport> RunUninstallerAsync(RemovalScope scope, CancellationToken ct)
    {
        var machine = new WindowsUninstallMachine(DriverInstaller, Driver);
        if (scope.HasFlag(RemovalScope.AppData))
        {
            // The usage file and its install id are reset together.
            ResetUsageDataId();
        }

        var report = await new Uninstaller(
            DriverInstaller,
            machine,
            new AppFootprint(
                async removalCt => await Credentials.ForgetAllAgentsAsync(
                    (token, tokenCt) => refresher.RevokeAsync(token, tokenCt),
                    removalCt).ConfigureAwait(false)))
            .RunAsync(scope, ct)
            .ConfigureAwait(false);

        if (scope.HasFlag(RemovalScope.AppData))
        {
            await ForgetKeptTranscriptAsync().ConfigureAwait(false);
        }

        RefreshDriver(report.Devices?.Succeeded is true ? report.RestartRequired : null);
        return report;
    }

    /// <summary>
    /// Keeps whatever is playing on the devices being touched from suddenly dumping onto the
    /// speakers: audio is suspended when the plan asks for it and restored afterwards.
    /// </summary>
    private async Task<T> ChangeDevicesAsync<T>(
        Func<CancellationToken, Task<T>> change,
        Func<T> refused,
        CancellationToken ct)
    {
        await powerGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The second argument reports whether audio is live, either through a supervisor or an
            // open host, which decides whether the change must suspend it.
            var plan = DeviceChange.Plan(State.Current, supervisor is not null || audio?.IsOpen is true);
            if (plan == DeviceChangePlan.Refuse)
            {
                return refused();
            }

            var powerWasOn = false;
            if (plan == DeviceChangePlan.TakeGraphDown)
            {
                await PowerOffCoreAsync().ConfigureAwait(false);
                // Set only when this method powered the audio off, so power is restored only if
                // this change took it away.
                powerWasOn = true;
            }

            Exception? failure = null;
            T result;
            try
            {
                result = await change(ct).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failure = exception;
                // The failure is held back so power is restored before the exception is rethrown.
                result = default!;
            }

            if (DeviceChange.RestorePower(powerWasOn, State.Current))
            {
                try
                {
                    // Called directly rather than through PowerOnAsync because this method already
                    // holds the non-reentrant gate; taking it again would deadlock.
                    await PowerOnCoreAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // The original operation may already have succeeded. Do not replace it.
                    StartupLog.Write("device-change-power", exception);
                }
            }

            if (failure is not null)
            {
                // Rethrown with its original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
            return result;
        }
        finally
        {
            powerGate.Release();
        }
    }

    /// <summary>The current console default endpoint, for the driver's stop/restore anchor.</summary>
    private string? DefaultDeviceName(bool isCapture)
    {
        if (devices is null)
        {
            return null;
        }
        try
        {
            var wantedId = devices.ConsoleDefaultId(isCapture);
            if (wantedId is null)
            {
                return null;
            }
            foreach (var device in devices.Enumerate())
            {
                if (device.Id == wantedId)
                {
                    // A Zenralix endpoint as default gives no anchor, so a rollback never restores
                    // to the app's own feed.
                    return device.IsZenralixEndpoint ? null : device.Name;
                }
            }
        }
        catch (Exception exception) when (
            exception is AudioHostException or System.Runtime.InteropServices.COMException)
        {
            // The name is best-effort; do not block an install on it.
        }
        return null;
    }

    /// <summary>
    /// Records a refusal for the current language pair. Cleared when either language changes.
    /// </summary>
    public void RefuseLanguagePair()
    {
        State.Update(s => s with
        {
            Refusal = new CallRefusal { Code = "same_language_pair", At = DateTimeOffset.UtcNow },
        });
    }

    /// <summary>
    /// Saves settings and applies the parts that take effect immediately.
    /// </summary>
    public void SaveSettings(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var validated = SettingsFile.Validate(settings);

        var before = State.Current.Settings;
        // An unchanged save skips the state update, the audio apply and the disk write.
        if (validated == before)
        {
            return;
        }

        // Only an actual language change is evidence the user dealt with the problem, and only
        // then does the notice come down. Pointlessly rewriting either value leaves it up.
        var languagesChanged =
            !string.Equals(validated.AgentLanguage, before.AgentLanguage, StringComparison.Ordinal)
            || !string.Equals(validated.CustomerLanguage, before.CustomerLanguage, StringComparison.Ordinal);

        State.Update(s => s.Settings == validated
            ? s
            : s with
            {
                Settings = validated,
                Refusal = languagesChanged
                    && s.Refusal?.Code is "same_language" or "same_language_pair"
                    ? null
                    : s.Refusal,
            });
        ApplyAudioSettings(validated);
        ScheduleSettingsSave(validated);
        if (validated.Roles != before.Roles)
        {
            // A device choice takes at once: the pickers show the roles resolved again, and an
            // open graph moves to them.
            RefreshDevicesQuietly();
            supervisor?.RequestRepair();
        }

        if (validated.CallerHearsUntranslated != before.CallerHearsUntranslated)
        {
            Session?.RefreshCallerAudio();
        }
        if (validated.TranscriptRetentionDays != before.TranscriptRetentionDays)
        {
            // Off the UI thread: a locked year directory should not freeze Settings.
            PurgeExpiredTranscripts(validated);
        }
    }

    /// <summary>Writes the latest settings after a short quiet period, so a burst of changes
    /// costs one write.</summary>
    private void ScheduleSettingsSave(Settings settings)
    {
        // Only the latest settings are kept, so a burst of saves writes the final value once.
        Volatile.Write(ref pendingSettings, settings);
        settingsSaveTimer ??= new System.Threading.Timer(
            _ => FlushPendingSettings(),
            null,
            Timeout.Infinite,
            Timeout.Infinite);
        // Each save pushes the one-shot timer out by 400 ms. Five saves 100 ms apart give a single
        // write about 400 ms after the last.
        settingsSaveTimer.Change(SettingsSaveDelayMs, Timeout.Infinite);
    }

    private void FlushPendingSettings()
    {
        // The lock keeps a timer callback and an explicit flush, at shutdown or dispose, from
        // writing the file at the same time.
        lock (settingsSaveLock)
        {
            // Taking the pending value clears it, so a second flush finds null and does not write
            // twice.
            var pending = Interlocked.Exchange(ref pendingSettings, null);
            if (pending is null)
            {
                return;
            }
            try
            {
                settingsFile.Save(pending);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                Telemetry.Emit(ZenralixEvent.SettingsSaveFailed(exception.GetType().Name));
            }
        }
    }

    private void PurgeExpiredTranscripts(Settings settings)
    {
        var writer = TranscriptFile;
        var days = settings.TranscriptRetentionDays;
        // The state tuple is passed in so the static lambda captures nothing. A retention change
        // made later still uses the days captured here.
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            var (transcriptWriter, retentionDays) = ((TranscriptWriter, int))state!;
            transcriptWriter.PurgeExpired(retentionDays);
        }, (writer, days));
    }

    /// <summary>
    /// Coalesces callback bursts. The work queue's own pending request stays open while the body
    /// runs, so a storm collapses into one extra pass instead of queueing a pass per callback.
    /// CAS-guarded: device callbacks drain on the pool while settings and dispose arrive on the
    /// UI thread.
    /// </summary>
    private void QueueEndpointLevels(IReadOnlyList<AudioDevice>? attach)
    {
        if (endpointLevels is null)
        {
            return;
        }
        // Whatever enumeration produced wins: the level callback has nothing to attach.
        if (attach is not null)
        {
            Volatile.Write(ref levelsAttach, attach);
        }
        int prev;
        do
        {
            prev = Volatile.Read(ref levelsWork);
            // A queued pass is already guaranteed to read the newest attach and levels, so a third
            // caller adds nothing and leaves the count at its ceiling.
            if (prev == Guarding)
            {
                return; // a further pass is already queued
            }
        }
        while (Interlocked.CompareExchange(ref levelsWork, prev + 1, prev) != prev);
        // Only the caller that moved the count off Idle queues the worker, so at most one
        // RunEndpointLevels runs at a time.
        if (prev == Idle)
        {
            ThreadPool.UnsafeQueueUserWorkItem(static h => ((AppHost)h!).RunEndpointLevels(), this);
        }
    }

    /// <summary>
    /// Whatever failed on the way is swallowed, and the loop still says "ask again". Retiring on
    /// an exception would strand the watcher's last answer, and that answer is what the UI reads
    /// — one flaky query must not freeze the meters for the whole session.
    /// </summary>
    private void RunEndpointLevels()
    {
        while (true)
        {
            try
            {
                // The disposed check stops a pass queued just before disposal from reading a
                // watcher that is being torn down.
                if (endpointLevels is { } watch && !Volatile.Read(ref disposed))
                {
                    // The attach list is taken and cleared in one step, so each enumeration is
                    // attached once even when passes overlap.
                    if (Interlocked.Exchange(ref levelsAttach, null) is { } attach)
                    {
                        watch.Attach(attach);
                    }
                    PublishEndpointLevels(watch);
                }
            }
            catch (Exception)
            {
                // Transient enumeration failure: retry the next round, do not retire.
            }
            // Working back to Idle means no request arrived during this pass, so the worker
            // retires. Any other value means a request did arrive.
            if (Interlocked.CompareExchange(ref levelsWork, Idle, Working) == Working)
            {
                return;
            }
            // Guarding drops back to Working before the next pass, so a request during that pass
            // can raise it to Guarding again and be seen.
            Volatile.Write(ref levelsWork, Working);
        }
    }

    // Vocabulary of levelsWork, named rather than left as 0/1/2.
    private const int Idle = 0;
    private const int Working = 1;
    private const int Guarding = 2;

    public async Task SignInAsync(CancellationToken ct = default)
    {
        RefuseDuringCall();
        try
        {
            var flow = new DesktopAuthFlow(PortalUri);
            var code = await flow.SignInAsync(ct).ConfigureAwait(false);
            var tokens = await exchanger.ExchangeAsync(code, ct).ConfigureAwait(false);
            Credentials.SignIn(tokens);
            // A new agent starts from an empty transcript.
            await ForgetKeptTranscriptAsync().ConfigureAwait(false);
            await RefreshAccountAsync(ct).ConfigureAwait(false);
            Telemetry.Emit(ZenralixEvent.SignIn(true));
        }
        catch (OperationCanceledException)
        {
            Telemetry.Emit(ZenralixEvent.SignIn(false, "cancelled"));
            throw;
        }
        catch (MiddlewareException exception)
        {
            Telemetry.Emit(ZenralixEvent.SignIn(false, exception.Code));
            throw;
        }
        catch (Exception exception)
        {
            Telemetry.Emit(ZenralixEvent.SignIn(false, exception.GetType().Name));
            throw;
        }
    }

    /// <summary>
    /// Pulls the agent identity and the voice-capability envelope.
    ///
    /// Capabilities are best-effort: a desktop too old to know `capabilities` must
    /// keep signing in, so a failure here degrades to "no catalogue" rather than failing
    /// the whole sign-in. The account itself still fails loudly — without it there is no
    /// agent to act for.
    /// </summary>
    public async Task RefreshAccountAsync(CancellationToken ct = default)
    {
        var account = await Middleware.MeAsync(ct).ConfigureAwait(false);

        VoiceCapabilitiesView capabilities = new();
        try
        {
            capabilities = await Middleware.VoiceCapabilitiesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A desktop from before this endpoint existed — or one speaking to a
            // middleware that has not shipped it yet — must keep working. Defaulting
            // to "no capability" is the safe direction: nothing is enabled on a guess.
        }

        // Best-effort for the same reason as capabilities: an older middleware simply has
        // no endpoint here.
        TerminologyState? terminology = null;
        var terminologyResolved = false;
        try
        {
            terminology = await Middleware.WorkspaceTerminologyAsync(ct).ConfigureAwait(false);
            terminologyResolved = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Offline or an older middleware: keep the terms already held and sign in anyway.
        }

        State.Update(s =>
        {
            var applied = account.ApplyTo(s, capabilities, DateTimeOffset.UtcNow);
            // When terminology could not be fetched, the terms already in state are kept, not
            // cleared.
            if (!terminologyResolved)
            {
                return applied;
            }
            return applied with
            {
                Terminology = terminology is null
                    ? null
                    : terminology with { ForUserId = applied.Auth.UserId ?? "" },
            };
        });
    }

    /// <summary>
    /// Local agent identities that can be switched to without another code exchange.
    /// </summary>
    public IReadOnlyList<KnownAgent> KnownAgents() => Credentials.KnownAgents();

    public bool IsCallActive => State.Current.IsCallActive;

    /// <summary>
    /// The per-user multi-account switch.
    ///
    /// This is a read-and-swap of locally held state: it must never invoke the
    /// sign-in flow — that would open the portal page for what is supposed to be
    /// an instant switch. The token set being switched to may already be expired;
    /// the next middleware call performs the refresh.
    /// </summary>
    public async Task SwitchAgentAsync(string userId, CancellationToken ct = default)
    {
        // Checked before the call check, so a blank id fails as an argument error.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        RefuseDuringCall();

        // Only local credentials are swapped; no sign-in flow runs, and any refresh happens on the
        // next middleware call.
        State.Update(s => s with { Auth = Credentials.SwitchTo(userId) });
        await ForgetKeptTranscriptAsync().ConfigureAwait(false);
        await RefreshAccountAsync(ct).ConfigureAwait(false);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        RefuseDuringCall();
        try
        {
            // Clear only this agent's credentials. Other local agents remain available.
            await Credentials.SignOutAsync(
                (token, tokenCt) => refresher.LogoutAsync(token, tokenCt),
                ct).ConfigureAwait(false);
        }
        finally
        {
            // The kept transcript belongs to the agent who signed out, so it goes whether or
            // not the sign-out itself succeeded.
            await ForgetKeptTranscriptAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Through the session when one exists: an active call is finished first and
    /// its retained transcript goes with the account it belonged to.</summary>
    private Task ForgetKeptTranscriptAsync()
    {
        if (Session is not null)
        {
            return Session.ForgetKeptTranscriptAsync();
        }
        Transcripts.Purge();
        return Task.CompletedTask;
    }

    private void RefuseDuringCall()
    {
        // Switching or dropping the credentials under an active call would leave an agent
        // identity the window no longer shows.
        if (IsCallActive)
        {
            throw new InvalidOperationException(Localization.Loc.T("AgentSwitchBlockedByCall"));
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        // Set first so a second dispose, or a power transition running alongside, returns early.
        disposed = true;

        // The timer is stopped before the final flush, so no timer callback can write after
        // disposal.
        settingsSaveTimer?.Dispose();
        settingsSaveTimer = null;
        FlushPendingSettings();

        // Cancelled before handlers are removed, so work that watches the lifetime stops before
        // the objects it uses go away.
        await lifetime.CancelAsync().ConfigureAwait(false);
        Credentials.AuthChanged -= OnAuthChanged;
        usageShare.Dispose();
        if (devices is not null)
        {
            devices.DevicesChanged -= OnDevicesChanged;
        }
        if (endpointLevels is { } watcher)
        {
            // Unsubscribed before dispose, so a late change callback cannot queue a pass against a
            // disposed watcher.
            watcher.Changed -= OnEndpointLevelsChanged;
            watcher.Dispose();
        }
        interruptions.Interrupted -= OnSystemInterruption;
        interruptions.Dispose();
        if (Session is not null)
        {
            // The session stops before the supervisor and the audio it drives are disposed.
            await Session.DisposeAsync().ConfigureAwait(false);
        }
        await DetachSupervisorAsync().ConfigureAwait(false);
        Levels?.Dispose();
        if (audio is not null)
        {
            await audio.DisposeAsync().ConfigureAwait(false);
        }
        devices?.Dispose();
        Credentials.Dispose();
        // Released after the audio is disposed, so another instance never claims devices this one
        // still holds.
        ReleaseWorkstation();
        lifetime.Dispose();
        await services.DisposeAsync().ConfigureAwait(false);
    }

    private void TryInitialiseAudio()
    {
        try
        {
            // COM-unavailable enumerators are rejected at construction rather than leaking into
            // an audio graph that could never start.
            devices = new DeviceEnumerator(true);
            audio = new WasapiAudioHost(devices);
            Levels = new AudioLevels(audio);
            Session = new SessionOrchestrator(
                State,
                Transcripts,
                audio,
                Middleware,
                sink: TranscriptFile,
                telemetry: Telemetry,
                interruptions: interruptions);
            devices.DevicesChanged += OnDevicesChanged;
        }
        catch (Exception exception)
        {
            // Any construction failure leaves the host running without audio. The message is kept
            // for the window, and power-on reports no_audio_graph.
            AudioUnavailable = exception.Message;
            audio = null;
            Session = null;
            Levels = null;
            return;
        }

        // A shortfall here costs the level readings, not audio.
        if (devices is not null)
        {
            try
            {
                // Built after the audio succeeds; its own failure only costs the meters.
                endpointLevels = new Zenralix.Audio.EndpointLevelWatcher(devices);
                endpointLevels.Changed += OnEndpointLevelsChanged;
            }
            catch (Exception)
            {
                endpointLevels = null;
            }
        }
    }

    /// <summary>
    /// A console default or volume moved; the levels are measured off the callback thread.
    /// </summary>
    private void OnEndpointLevelsChanged()
    {
        QueueEndpointLevels(null);
    }

    private void OnDevicesChanged()
    {
        deviceRefresh.Request();
    }

    /// <summary>
    /// Re-enumerates endpoints and refreshes the driver probe.
    /// </summary>
    private void RefreshAfterDeviceChange()
    {
        RefreshDevicesQuietly();

        // Install and uninstall announce themselves as an endpoint change.
        TryRefreshDriver();
    }

    /// <summary>Refreshes transient endpoint display state; never leaves a device thread on a
    /// native enumeration failure.</summary>
    private void RefreshDevicesQuietly()
    {
        try
        {
            RefreshDevices();
        }
        catch (Exception exception) when (
            exception is AudioHostException or System.Runtime.InteropServices.COMException)
        {
            // Transient: the next device notification recalculates.
        }
        catch (Exception exception)
        {
            StartupLog.Write("devices-refresh", exception);
        }
    }

    /// <summary>
    /// Publishes a notice for the interruption and re-checks the devices rather than trusting
    /// an audio device handle across the event.
    /// </summary>
    private void OnSystemInterruption(SystemInterruption interruption)
    {
        if (interruption == SystemInterruption.SessionEnding)
        {
            // Shutdown leaves little time: write the settings that finished a change and
            // stamp the power-off now, ahead of the power loss to come.
            FlushPendingSettings();
            // Skips the power-off record when the audio was never on or has already been powered
            // off.
            if (Interlocked.Read(ref powerOnAtMs) != 0)
            {
                RecordPowerOff();
            }
            return;
        }

        // The sequence increments atomically, so each notice has a unique, higher number even when
        // notices arrive on different threads.
        Volatile.Write(
            ref audioNotice,
            new AudioNoticeEntry(
                Describe(interruption),
                Interlocked.Increment(ref audioNoticeSequence),
                KeyFor(interruption)));
        deviceRefresh.Request();
    }

    /// <summary>The localisation key for each interruption notice.</summary>
    private static string KeyFor(SystemInterruption interruption) => interruption switch
    {
        SystemInterruption.Suspended => "NoticeSuspended",
        SystemInterruption.Resumed => "NoticeResumed",
        SystemInterruption.SessionLocked => "NoticeSessionLocked",
        SystemInterruption.SessionUnlocked => "NoticeSessionUnlocked",
        SystemInterruption.SessionDetached => "NoticeSessionDetached",
        _ => "NoticeSessionAttached",
    };

    private static string Describe(SystemInterruption interruption) => interruption switch
    {
        SystemInterruption.Suspended =>
            "This computer went to sleep. Audio devices are reopened when it wakes.",
        SystemInterruption.Resumed =>
            "This computer resumed. Audio devices are being reopened.",
        SystemInterruption.SessionLocked =>
            "This workstation was locked. Audio kept running.",
        SystemInterruption.SessionUnlocked =>
            "This workstation was unlocked. Audio devices were rechecked.",
        SystemInterruption.SessionDetached =>
            "Another Windows session took this workstation, so the audio devices belong to it. "
                + "Audio is reopened when you get it back.",
        _ => "This Windows session was reconnected. Audio devices are being reopened.",
    };

    private void OnSubstituted(FallbackApplied fallback)
    {
        State.Update(s =>
        {
            var current = WithFallback(s.Devices.Fallbacks, fallback);
            return current == s.Devices.Fallbacks
                ? s
                : s with { Devices = s.Devices with { Fallbacks = current } };
        });
    }

    /// <summary>
    /// Mirrors healthy and degraded pipeline states into <see cref="AppState.Power"/>. It never
    /// claims the workstation and never revives a powered-off host.
    /// </summary>
    private void OnPipelineStatus(PipelineStatus status)
    {
        var power = PipelineSupervisor.PowerFor(status.State);
        State.Update(s =>
        {
            var d = s.Devices;
            if (d.AecReferenceControllable != status.AecReferenceControllable
                || d.AecReferenceHr != status.AecReferenceHr)
            {
                d = s.Devices with
                {
                    AecReferenceControllable = status.AecReferenceControllable,
                    AecReferenceHr = status.AecReferenceHr,
                };
            }
            // A powered-off host stays Off; pipeline statuses update Power only while it is on or
            // transitioning.
            if (power.HasValue && s.Power is not PowerState.Off && s.Power != power)
            {
                return s with { Devices = d, Power = power.Value };
            }
            // When nothing changed the same state instance is returned, so no change is published.
            return d == s.Devices ? s : s with { Devices = d };
        });
        if (power.HasValue)
        {
            Session?.RefreshCallerAudio();
        }
    }

    private static IReadOnlyList<FallbackApplied> WithFallback(
        IReadOnlyList<FallbackApplied> existing, FallbackApplied entry)
    {
        // Compared against the newest entry of the same role: re-logging an already-logged
        // failure must change nothing.
        for (var i = existing.Count - 1; i >= 0; i--)
        {
            if (existing[i].Role != entry.Role)
            {
                continue;
            }
            if (existing[i].MissingName == entry.MissingName
                && existing[i].AppliedName == entry.AppliedName)
            {
                return existing;
            }
            // A different substitution of the same role is the change to record.
            return [.. existing.Append(entry).TakeLast(MaxFallbacks)];
        }
        return [.. existing.Append(entry).TakeLast(MaxFallbacks)];
    }

    /// <summary>
    /// Records that the usage-sharing notice for the window on screen was seen.
    /// </summary>
    public void AcknowledgeUsageSharing()
    {
        var state = State.Current;
        // Record the window that is on screen, not a second reading of the clock: the two
        // reads are not the same instant, so re-reading here can stamp an interval the
        // controls have never shown and write settings when there is nothing to say.
        if (state.UsageSharingUntil(DateTimeOffset.UtcNow) is not { } window)
        {
            return;
        }
        SaveSettings(state.Settings with
        {
            UsageSharingNoticeSeen = UsageSharing.NoticeMark(state.Auth.UserId, window),
        });
    }

    private Uri MiddlewareBaseUri() => AllowedHost.AssertAllowedBase(
        State.Current.Settings.MiddlewareBaseUrl,
        "middleware");

    private sealed class Options(AppHost host) : IMiddlewareOptions
    {
        public string BaseUrl => host.State.Current.Settings.MiddlewareBaseUrl;

        public string DesktopVersion => host.State.Current.AppVersion;
    }

    private AppState Snapshot() => State.Current;

    /// <summary>
    /// The user the batched counters are attributed to, or null when sharing is not allowed.
    /// </summary>
    private string? SharedUser()
    {
        var state = State.Current;
        return state.UsageShareAllowed(DateTimeOffset.UtcNow) ? state.Auth.UserId : null;
    }

    private Task Share(UsageShareBatch batch, CancellationToken ct) =>
        Middleware.ShareUsageAsync(batch, State.Current.Driver.InstalledVersion, ct);

    private bool RecordsUsage() => State.Current.RecordsUsage(DateTimeOffset.UtcNow);

    private void OnAuthChanged(object? sender, AuthState auth)
    {
        var before = State.Current.Auth;
        // The counters are purged on sign-out or when the user changes; a token refresh for the
        // same user keeps them.
        if (auth.Kind != AuthKind.SignedIn
            || !string.Equals(auth.UserId, before.UserId, StringComparison.Ordinal))
        {
            // Unsent counters would otherwise cross the boundary: the middleware authenticates
            // with the token it can read at the time of the call, so they would post as the
            // account that signs in next rather than the one that earned them.
            usageShare.Purge();
        }
        // Account facts carry over from the prior state, since the credential event holds only
        // identity.
        State.Update(s => s with { Auth = auth.CarryAccountFactsFrom(s.Auth) });
        // The retained player follows the account.
        Session?.RefreshCallerAudio();
    }

    private void ApplyAudioSettings(Settings settings)
    {
        if (audio is null)
        {
            return;
        }
        audio.SetGain(Direction.Incoming, settings.TranslationGain);
        audio.SetGain(Direction.Outgoing, settings.TranslationGain);
        audio.SetOriginalGain(Direction.Incoming, settings.OriginalGainIncoming);
        audio.SetOriginalGain(Direction.Outgoing, settings.OriginalGainOutgoing);
        audio.SetBargeIn(settings.BargeInEnabled, settings.OutboundBargeInEnabled);
        audio.SetCallerHearsUntranslated(settings.CallerHearsUntranslated);
    }

    /// <summary>
    /// Chooses the endpoint a role reports, and records fallbacks only for an explicit choice
    /// that has gone — never for a system default that has moved.
    /// </summary>
    private static string? Resolve(
        string? configured,
        IReadOnlyList<AudioDevice> available,
        string? systemDefaultId,
        string role,
        IReadOnlyList<AudioDevice> previous,
        List<FallbackApplied> fallbacks)
    {
        if (available.Count == 0)
        {
            return null;
        }
        // A configured device is used only if it is present now; otherwise the choice falls back
        // to the console default, then any marked default, then the first entry.
        if (!string.IsNullOrEmpty(configured) && available.Any(d => d.Id == configured))
        {
            return configured;
        }

        // Follow the console default the user themselves set.
        var chosen = available.FirstOrDefault(d => d.Id == systemDefaultId)
            ?? available.FirstOrDefault(d => d.IsDefault)
            ?? available[0];

        // Only an *explicit* choice that has gone is worth recording: a system default
        // moving is not a fallback.
        if (!string.IsNullOrEmpty(configured))
        {
            // The name comes from the previous enumeration, because the missing device no longer
            // appears in the current list; it is null if it was never seen.
            var remembered = previous.FirstOrDefault(d => d.Id == configured)?.Name;
            fallbacks.Add(new FallbackApplied
            {
                Role = role,
                MissingName = remembered,
                AppliedName = chosen.Name,
                At = DateTimeOffset.UtcNow,
            });
        }
        return chosen.Id;
    }

    private static string ReadVersion()
    {
        var informational = typeof(AppHost).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Drops build metadata after '+'. For example, 1.4.2+abc gives 1.4.2.
        return informational?.Split('+')[0] ?? "0.0.0";
    }
}
