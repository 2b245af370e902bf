using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// Downloads and installs one update, then returns.
///
/// <para>Owns the staging directory for its whole run: it is cleared before the download and
/// again on every failure.</para>
///
/// <para><b>The rollout is decided once.</b> The machine's rollout id plus the candidate version
/// is all <see cref="Updater.InRollout(string, string, int)"/> sees, so the answer for a machine
/// does not change by asking again.</para>
/// </summary>
public sealed class UpdateRunner
{
    /// <summary>
    /// One apply at a time. Without it two runs, on separate connections, could both pass the
    /// journal check and their MSIs would overlap.
    /// </summary>
    static int applying;

    /// <summary>How long to wait between looks at the app's window.</summary>
    internal static readonly TimeSpan AppExitPoll = TimeSpan.FromSeconds(1);

    /// <summary>How many times, not how long.</summary>
    internal const int AppExitPolls = 60;

    /// <summary>What the journal is left at when a restart is all that remains.</summary>
    const string RestartRequiredReason = "restart_required";

    /// <summary>What the journal is left at when the user took their answer back.</summary>
    internal const string WithdrawnReason = "withdrawn";

    readonly Func<string, Journal> readJournal;
    readonly Action<Journal> writeJournal;
    readonly string currentVersion;
    readonly Func<string?> installWindow;
    readonly Func<bool> hasDeviceNode;
    readonly Func<string, int> installDriver;
    readonly Func<string, string, int> installMsi;
    readonly Action clearStaging;
    readonly string requestedBy;
    readonly Func<TimeSpan, CancellationToken, Task> delay;
    readonly Func<string> installedVersion;

    /// <summary>
    /// Returns the manifest when work may proceed, or the refusal to answer with.
    /// <para><b>Default:</b> the manifest and its signature are fetched and judged in this
    /// process.</para>
    /// </summary>
    readonly Func<CancellationToken, Task<(UpdateManifest? Manifest, UpdateReply? Refusal)>> eligibility;

    /// <summary>The driver version this machine carries now.</summary>
    readonly Func<string> installedDriver;

    /// <summary>Hands the accepted offer to the caller; false when the caller is gone.</summary>
    readonly Func<UpdateReply, CancellationToken, Task<bool>> accept;

    /// <summary>
    /// Why this machine's update is not this service's to carry, or <c>null</c> when this
    /// service's own apply goes ahead.
    /// </summary>
    readonly Func<string?> elsewhere;

    /// <summary>How long the gate has to return an answer at all.</summary>
    readonly TimeSpan decisionBudget;

    /// <summary>Where this machine is in the fleet.</summary>
    readonly Func<string> rolloutId;

    /// <summary>Whether the user has taken their answer back.</summary>
    readonly Func<Task<bool>> withdrawn;

    /// <summary>
    /// What puts the app the user asked to update back on screen once the apply ends.
    /// <para><b>Default:</b> the app is reopened in the requesting user's session.</para>
    /// </summary>
    readonly Action<string> reopenApp;

    /// <summary>
    /// Whether this run closed the app — and therefore whether it is reopened when the run is
    /// done. See <see cref="ReopenTheAppItClosed"/>.
    /// </summary>
    bool appClosed;

    public UpdateRunner(
        string currentVersion,
        Func<string, Journal>? readJournal = null,
        Action<Journal>? writeJournal = null,
        Func<string?>? installWindow = null,
        Func<bool>? hasDeviceNode = null,
        Func<string, int>? installDriver = null,
        Func<string, string, int>? installMsi = null,
        Action? clearStaging = null,
        string requestedBy = "",
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string>? installedVersion = null,
        Func<CancellationToken, Task<(UpdateManifest? Manifest, UpdateReply? Refusal)>>? eligibility = null,
        Func<string>? installedDriver = null,
        Func<UpdateReply, CancellationToken, Task<bool>>? accept = null,
        Func<string?>? elsewhere = null,
        TimeSpan? decisionBudget = null,
        Func<string>? rolloutId = null,
        Func<Task<bool>>? withdrawn = null,
        Action<string>? reopenApp = null)
    {
        this.currentVersion = currentVersion;
        this.readJournal = readJournal ?? Journal.Read;
        this.writeJournal = writeJournal ?? (j => j.Write(ServicePaths.Journal));
        this.installWindow = installWindow ?? InstallWindow.Closed;
        this.hasDeviceNode = hasDeviceNode ?? DriverInstaller.HasDeviceNode;
        this.installDriver = installDriver ?? Installers.InstallDriver;
        this.installMsi = installMsi ?? Installers.InstallMsi;
        this.clearStaging = clearStaging ?? ServicePaths.ClearStaging;
        this.requestedBy = requestedBy;
        this.delay = delay ?? Task.Delay;
        this.installedVersion = installedVersion ?? InstalledVersion;
        this.eligibility = eligibility ?? EligibleAsync;
        this.installedDriver = installedDriver ?? DriverInstaller.MachineBoundVersion;
        this.accept = accept ?? ((_, _) => Task.FromResult(true));
        this.elsewhere = elsewhere ?? (() => null);
        this.decisionBudget = decisionBudget ?? UpdaterEndpoint.DecisionBudget;
        this.rolloutId = rolloutId ?? MachineRolloutId.Read;
        this.withdrawn = withdrawn ?? (() => Task.FromResult(false));
        this.reopenApp = reopenApp ?? (sid => AppReopener.Log(
            "after an apply that ended in the service", AppReopener.Reopen(sid)));
    }

    /// <summary>
    /// The version this machine's own <c>Version</c> value records, or <c>0.0.0</c> when it
    /// cannot be read.
    /// </summary>
    public static string InstalledVersion()
    {
        if (!OperatingSystem.IsWindows())
            return "0.0.0";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zenralix");
            return key?.GetValue("Version") as string ?? "0.0.0";
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException
            or IOException)
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Whether there is an update, as the same gate answers it - the manifest, its signature,
    /// and the eligibility guard - and without touching anything.
    /// </summary>
    public async Task<UpdateReply> CheckAsync(CancellationToken ct)
    {
        var (manifest, refusal) = await eligibility(ct).ConfigureAwait(false);
        if (refusal is not null)
            return refusal;

        return new UpdateReply
        {
            Phase = UpdatePhase.Idle,
            Version = manifest!.Version,
            CarriesDriver = DriverFor(manifest, hasDeviceNode()) is not null,
            Reason = "available",
        };
    }

    public async Task<UpdateReply> ApplyAsync(CancellationToken ct)
    {
        // Only the thread that moves the flag from 0 to 1 goes on. A second caller is refused at
        // once, before the journal is read or written.
        if (Interlocked.CompareExchange(ref applying, 1, 0) != 0)
            return UpdateReply.Refused("already_running");
        try
        {
            return await ApplyOnceAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The flag is released before the app is reopened, so a new apply started from the
            // reopened app is not turned away as already running.
            Volatile.Write(ref applying, 0);

            // This runs in the finally block so that every ending reopens the app. That includes
            // refusals, failures, exceptions and cancellation, but only if the window wait had
            // already reported it closed.
            ReopenTheAppItClosed();
        }
    }

    async Task<UpdateReply> ApplyOnceAsync(CancellationToken ct)
    {
        // The answer is bounded: a manifest that stopped answering would otherwise leave both
        // sides waiting out their read timeout. A refusal costs nothing but the retry.
        using var decision = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets the gate's own work see the deadline. WaitAsync still ends the
        // wait on time even if the gate ignores its token.
        decision.CancelAfter(decisionBudget);
        UpdateManifest? manifest;
        UpdateReply? refusal;
        try
        {
            (manifest, refusal) = await Task.Run(() => eligibility(decision.Token), CancellationToken.None)
                .WaitAsync(decisionBudget, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is TimeoutException
            || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Heard nothing within the budget: a refusal the user can act on.
            await decision.CancelAsync().ConfigureAwait(false);
            refusal = UpdateReply.Refused("manifest_unavailable");
            manifest = null;
        }
        // When the caller cancelled, the run throws rather than returning a refusal, and the
        // journal is left untouched.
        ct.ThrowIfCancellationRequested();

        // The journal is read after the decision, so it reflects any run that finished while the
        // gate was working.
        var journal = readJournal(ServicePaths.Journal);

        // An apply the journal shows in flight (an MSI or pnputil that outlived the service that
        // started it) is left to finish, whatever this caller was told.
        if (InFlight(journal.Phase))
            return UpdateReply.Refused("already_running");

        if (refusal is not null)
            return Refuse(journal, refusal.Reason);

        // This is checked only once the gate has accepted, so an unavailable manifest is reported
        // as such and not as the elsewhere reason.
        if (elsewhere() is { } elsewhereReason)
            return Refuse(journal, elsewhereReason);

        var driver = DriverFor(manifest!, hasDeviceNode());
        // WaitingForApp is journalled before the offer is handed over. If the caller is gone, a later
        // Settle reads the run as interrupted rather than never begun.
        Record(journal with { Phase = UpdatePhase.WaitingForApp, Version = manifest!.Version });

        var offer = UpdateReply.Accepted(manifest.Version, driver is not null);
        if (!await accept(offer, ct).ConfigureAwait(false))
            return Fail(journal, "caller_gone");

        // Did the user take their answer back while the window was about to close.
        var close = await WaitForWindowAsync(withdrawn(), ct).ConfigureAwait(false);
        if (close is not null)
            return Fail(journal, close);

        // The run marks the app closed only after the window reported closed. A run that stops
        // earlier does not reopen anything.
        appClosed = true;
        Record(journal with { Phase = UpdatePhase.Downloading, Version = manifest.Version });

        // The staging directory is this run's, cleared again on every failure from here on.
        clearStaging();

        using var fetcher = new ReleaseFetcher();

        string? driverInf = null;

        string appPath;
        try
        {
            // The app installer is downloaded first. Its hash is checked later, after the driver
            // work, under the Verifying phase.
            appPath = await fetcher.DownloadAsync(manifest.Url, manifest.SizeBytes, ct).ConfigureAwait(false);
            if (driver is not null)
            {
                var archive = await fetcher.DownloadAsync(driver.Url, driver.SizeBytes, ct).ConfigureAwait(false);
                // Before the archive is read at all.
                var failure = ArtifactVerifier.VerifyBytes(archive, driver.Sha256, driver.SizeBytes);
                if (failure is not null)
                    return Fail(journal, failure);

                var (inf, extractFailure) = Installers.ExtractDriver(archive, ServicePaths.Staging);
                if (inf is null)
                    return Fail(journal, extractFailure ?? "archive_unreadable");

                var catalog = Path.Combine(ServicePaths.Staging, "zenralix-audio.cat");
                var signature = ArtifactVerifier.VerifySigner(catalog,
                    "CN=Microsoft Windows Hardware Compatibility Publisher, O=Microsoft Corporation, L=Redmond, S=Washington, C=US");
                // A signer failure keeps the verifier's reason, prefixed so that it can be told
                // apart from an app-signature failure.
                if (signature is not null)
                    return Fail(journal, "driver_" + signature);

                var membership = DriverPackageCheck.Verify(inf, driver);
                if (membership is not null)
                    return Fail(journal, membership);

                driverInf = inf;
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException
            or TaskCanceledException)
        {
            return Fail(journal, "download_failed");
        }

        Record(journal with { Phase = UpdatePhase.Verifying, Version = manifest.Version });

        var failed = ArtifactVerifier.Verify(appPath, manifest.Sha256, manifest.SizeBytes);
        if (failed is not null)
            return Fail(journal, failed);

        // Checked last, right before the installers run.
        var running = installWindow();
        if (running is not null)
            return Fail(journal, running);

        return Install(journal, manifest, appPath, driverInf);
    }

    /// <summary>
    /// Reopens the app once an apply has shut it, however the apply ended.
    /// </summary>
    void ReopenTheAppItClosed()
    {
        if (!appClosed) return;
        appClosed = false;
        try { reopenApp(requestedBy); } catch (Exception) { }
    }

    /// <summary>
    /// Waits for the app's window to close, polling every <see cref="AppExitPoll"/> up to
    /// <see cref="AppExitPolls"/> times.
    ///
    /// <para>Counted by polls rather than measured: a wrong wall clock or a machine busy enough to
    /// stretch a one-second <c>Task.Delay</c> costs only how long this waits, never whether it
    /// stops.</para>
    ///
    /// <para>Returns <c>null</c> once the window is closed, <see cref="WithdrawnReason"/> when the
    /// user took their answer back, or the window's own reason when it is still open.</para>
    /// </summary>
    async Task<string?> WaitForWindowAsync(Task<bool> withdrawn, CancellationToken ct)
    {
        var closed = installWindow();
        // At most AppExitPolls delays are made, which is roughly 60 seconds at one second per
        // poll. A window that is already closed makes no delay at all.
        for (var poll = 0; closed is not null && poll < AppExitPolls && !Withdrew(withdrawn); poll++)
        {
            var tick = delay(AppExitPoll, ct);
            // Waiting on either task lets a withdrawal end the wait mid-tick instead of after the
            // full second.
            await Task.WhenAny(tick, withdrawn).ConfigureAwait(false);
            if (Withdrew(withdrawn))
                break;
            // The tick is awaited so that cancellation of the delay surfaces here as an exception.
            await tick.ConfigureAwait(false);
            closed = installWindow();
        }

        // A withdrawal takes precedence even when the window also closed on the final poll.
        return Withdrew(withdrawn) ? WithdrawnReason : closed;
    }

    /// <summary>
    /// <c>IsCompletedSuccessfully</c>, not <c>IsCompleted</c>.
    /// </summary>
    static bool Withdrew(Task<bool> withdrawn) => withdrawn.IsCompletedSuccessfully && withdrawn.Result;

    /// <summary>
    /// Runs the installers and lands the journal only when they did.
    ///
    /// <para>A success left at the installing phase would read to every later apply as a
    /// transaction still in progress, so <see cref="Settle"/> decides the final phase from the
    /// installed version once the MSI has returned.</para>
    /// </summary>
    internal UpdateReply Install(Journal journal, UpdateManifest manifest, string appPath, string? driverInf)
    {
        // Set only when the driver's own exit code asked for a reboot.
        var rebootRequested = false;

        if (driverInf is not null)
        {
            Record(journal with
            {
                Phase = UpdatePhase.InstallingDriver,
                Version = manifest.Version,
                DriverVersion = manifest.Driver!.Version,
            });

            var code = installDriver(driverInf);

            // 3010 asks for a reboot, and 259 is accepted without one. Any other code stops the
            // run before the MSI starts.
            switch (code)
            {
                case 0:
                    break;

                // Landed, with a reboot to finish it.
                case 3010:
                    break;

                case 259:
                    break;

                default:
                    return Fail(journal, "driver_install_failed");
            }

            rebootRequested = code == 3010;
        }

        var settling = journal with
        {
            Phase = UpdatePhase.InstallingApp,
            Version = manifest.Version,
            DriverVersion = driverInf is null ? string.Empty : manifest.Driver!.Version,
            Reason = rebootRequested ? RestartRequiredReason : string.Empty,
        };
        Record(settling);

        var msiLog = Path.Combine(ServicePaths.Root, "msi.log");
        var msi = installMsi(appPath, msiLog);

        // Both success codes count as the app being there: 3010 is the MSI's own
        // reboot-required answer.
        switch (msi)
        {
            case 0 or 3010:
                // An MSI reboot request is added to a driver reboot request. It never clears one.
                if (msi == 3010)
                    settling = settling with { Reason = RestartRequiredReason };

                // The phase here is always InstallingApp and the installer flag is false, so
                // Settle never returns null at this point.
                var landed = Settle(settling, installedVersion(), false)!;
                Record(landed);

                // Staging is cleared on success as well, so nothing from this run is left for the
                // next one.
                clearStaging();

                return new UpdateReply
                {
                    Phase = landed.Phase,
                    Version = manifest.Version,
                    CarriesDriver = driverInf is not null,
                    Reason = landed.Reason,
                };
        }

        return Fail(journal, "app_install_failed");
    }

    /// <summary>
    /// What the journal should say now that this run has finished, given the version that is
    /// installed and whether an installer still holds the lock.
    ///
    /// Null when it has not finished — or when it never began.
    /// </summary>
    public static Journal? Settle(Journal journal, string installedVersion, bool installerRunning)
    {
        ArgumentNullException.ThrowIfNull(journal);
        switch (journal.Phase)
        {
            case UpdatePhase.InstallingApp:
                if (installerRunning)
                    return null;
                // A non-zero or null comparison marks the run failed. This covers an installed
                // version that is lower, higher or unreadable, such as the 0.0.0 fallback.
                if (Updater.CompareVersions(installedVersion, journal.Version) != 0)
                    return journal with { Phase = UpdatePhase.Failed, Reason = "app_install_failed" };

                var restart = journal.Reason == RestartRequiredReason;
                return journal with
                {
                    Phase = restart ? UpdatePhase.PendingRestart : UpdatePhase.Succeeded,
                    Reason = restart ? RestartRequiredReason : "installed",
                    HighestSeen = Highest(journal.HighestSeen, journal.Version),
                };

            // Any phase before the MSI means a run ended partway through. InstallingApp is
            // excluded here because only that phase can still be confirmed by the installed
            // version.
            case UpdatePhase.Checking or UpdatePhase.WaitingForApp or UpdatePhase.Downloading
                or UpdatePhase.Verifying or UpdatePhase.InstallingDriver:
                return journal with { Phase = UpdatePhase.Failed, Reason = "interrupted" };

            // Phases that are already final, and unknown phases, are left as they are.
            default:
                return null;
        }
    }

    async Task<(UpdateManifest? Manifest, UpdateReply? Refusal)> EligibleAsync(CancellationToken ct)
    {
        // A managed install is refused before any network access.
        if (Updater.IsManagedInstall())
            return (null, UpdateReply.Refused("managed"));

        var manifestUrl = UpdateChannel.ManifestUrl;
        if (manifestUrl is null || !UpdateChannel.IsConfigured)
            return (null, UpdateReply.Refused("not_configured"));

        UpdateManifest manifest;
        try
        {
            using var fetcher = new ReleaseFetcher();
            manifest = Updater.ParseManifest(
                await fetcher.ManifestAsync(manifestUrl, ct).ConfigureAwait(false),
                manifestUrl, UpdateChannel.PublicKey);
        }
        catch (CryptographicException)
        {
            return (null, UpdateReply.Refused("bad_signature"));
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException
            or JsonException or TaskCanceledException)
        {
            return (null, UpdateReply.Refused("manifest_unavailable"));
        }

        var journal = readJournal(ServicePaths.Journal);
        // The journal is read fresh so that Decide sees HighestSeen as it is now.
        var reason = Decide(manifest, currentVersion, journal, rolloutId(), installedDriver());
        return reason is null ? (manifest, null) : (null, UpdateReply.Refused(reason));
    }

    /// <summary>
    /// Judges what is offered against what is running and what has ever been put in; null
    /// accepts the offer, anything else is the refusal reason.
    /// </summary>
    public static string? Decide(
        UpdateManifest manifest,
        string currentVersion,
        Journal journal,
        string rolloutId,
        string installedDriver)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(journal);

        // A rollback is followed whenever it names a different version than the running one.
        if (manifest.Rollback)
            return Updater.CompareVersions(manifest.Version, currentVersion) is null or 0
                ? "up_to_date"
                : DriverFloor(manifest, installedDriver);

        // An offer older than a version already put in is the downgrade this gate exists to stop.
        if (journal.HighestSeen.Length > 0 && Updater.IsNewer(manifest.Version, journal.HighestSeen))
            return "older_than_installed";

        if (!Updater.IsNewer(currentVersion, manifest.Version))
            return "up_to_date";

        // The share depends only on the rollout id and the version, so a deferred machine stays
        // deferred for this version.
        if (!Updater.InRollout(rolloutId, manifest.Version, manifest.Rollout))
            return "deferred";

        return DriverFloor(manifest, installedDriver);
    }

    /// <summary>
    /// <c>driver_too_old</c> when the installed driver is below the manifest's floor and the
    /// update does not carry one that meets it.
    /// </summary>
    static string? DriverFloor(UpdateManifest manifest, string installedDriver)
    {
        // The floor is met either by the driver already installed or by the one the manifest
        // carries. A missing carried driver passes a null to DriverMeets.
        if (!Updater.DriverTooOld(installedDriver, manifest.MinDriverVersion)
            || Updater.DriverMeets(manifest.Driver?.Version, manifest.MinDriverVersion))
            return null;
        return "driver_too_old";
    }

    /// <summary>The driver component this apply must carry, or <c>null</c> to leave it alone.</summary>
    public static UpdateDriverComponent? DriverFor(UpdateManifest manifest, bool deviceNodePresent)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Without the device node no driver is installed, even when the manifest lists one.
        if (!deviceNodePresent)
            return null;
        return manifest.Driver;
    }

    static string Highest(string seen, string candidate) =>
        seen.Length != 0 && !Updater.IsNewer(seen, candidate) ? seen : candidate;

    /// <summary>Records what this run has reached. Best-effort; the result is not hostage to it.</summary>
    void Record(Journal journal)
    {
        try
        {
            // Every write carries the requesting user, so whatever reads the journal can tell
            // whose run each phase belongs to.
            writeJournal(journal with { RequestedBy = requestedBy });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    UpdateReply Refuse(Journal journal, string reason)
    {
        // A refusal must not fold the journal out from under work in flight.
        if (!InFlight(journal.Phase))
            Record(journal with { Phase = UpdatePhase.Failed, Reason = reason });

        return UpdateReply.Refused(reason);
    }

    static bool InFlight(UpdatePhase phase) => phase is
        UpdatePhase.Checking or UpdatePhase.WaitingForApp or UpdatePhase.Downloading or UpdatePhase.Verifying
        or UpdatePhase.InstallingApp or UpdatePhase.InstallingDriver;

    UpdateReply Fail(Journal journal, string reason)
    {
        Record(journal with { Phase = UpdatePhase.Failed, Reason = reason });
        // Clearing happens on every failure, including those before the download, so staging never
        // outlives a failed run.
        clearStaging();
        return UpdateReply.Refused(reason);
    }
}
