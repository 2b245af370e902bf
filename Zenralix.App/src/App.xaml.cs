using System;
using Microsoft.UI.Xaml;
using Zenralix.App.ViewModels;

namespace Zenralix.App;

using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Zenralix.App.Localization;
using Zenralix.App.Services;
using Zenralix.App.Views;
using Zenralix.Core;
using Zenralix.Platform;
using Zenralix.Platform.Doctor;

/// <summary>Application lifecycle: composition, window, tray, logging, shutdown.</summary>
public partial class App : Application
{
    /// <summary>How long any teardown step may run before the process exits anyway.</summary>
    private static readonly TimeSpan TeardownBudget = TimeSpan.FromSeconds(5);

    private AppHost? host;
    private ShellViewModel? shell;
    private MainWindow? main;
    private TrayIcon? tray;
    private bool quitting;

    public App()
    {
        // The elevated driver helper arms neither the startup log nor the session log.
        if (!DriverInstaller.IsElevatedHelperInvocation(Environment.GetCommandLineArgs()))
        {
            // Record startup failures to disk before InitializeComponent can throw.
            StartupLog.Arm();
            if (!TelemetryPolicy.IsBlocked())
            {
                SessionLog.Open();
            }
        }

        InitializeComponent();
        // Hooked after InitializeComponent; a failure inside it is caught only by the startup log
        // armed above.
        UnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandled;
        TaskScheduler.UnobservedTaskException += OnUnobserved;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The elevated driver helper runs and the process exits with its code.
        if (DriverInstaller.TryRunElevatedHelper(Environment.GetCommandLineArgs(), out int helperExit))
        {
            // Environment.Exit does not return, so the helper never reaches single-instance or
            // window setup.
            Environment.Exit(helperExit);
        }

        // Second instance: hand over to the one already running, and quit.
        if (!SingleInstance.TryClaim())
        {
            SingleInstance.SummonExisting();
            // The second instance exits before the host is built, so it never touches the device
            // or the stored credentials.
            Environment.Exit(0);
        }

        host = new AppHost();
        DriverCableCheck.CaptureAppStart();
        Loc.UseLanguage(host.State.Current.Settings.UiLanguage, WindowsLanguages());

        try
        {
            // A failed restore leaves the user signed out for this run; only
            // CredentialStoreException is absorbed.
            host.Credentials.Restore();
        }
        catch (CredentialStoreException)
        {
            // No stored credential; the user signs in this run.
        }

        // Any probe failure is held, not thrown, so startup continues without a working driver.
        Exception? driverProbe = TryProbeDriver(host);

        DispatcherQueue dispatcher = DispatcherQueue.GetForCurrentThread();
        // The quit callback discards the task. QuitAsync returns early on a repeat request, so a
        // second call is harmless.
        shell = new ShellViewModel(host, dispatcher, () => _ = QuitAsync());
        MainWindow window = new(shell);
        window.Closed += OnMainClosed;
        main = window;
        // A later launch's summons arrives on a thread-pool thread; the window comes back on its own.
        SingleInstance.Summoned += () => dispatcher.TryEnqueue(() => WindowService.Restore(window));
        window.Activate();
        shell.Prime();

        tray = CreateTray(window);

        // Surface a probe failure only once the window is up, so the banner is visible.
        if (driverProbe is not null)
        {
            shell.Report(driverProbe);
        }

        if (!WindowsBuild.IsSupported)
        {
            shell.Report(new PlatformNotSupportedException(
                $"Zenralix needs Windows 11 or later. This machine is build {WindowsBuild.Current}, and the audio driver cannot be " +
                "installed on it — the install will report success and produce no devices."));
        }

        // Raised once a freshly installed driver is ready.
        host.DriverBecameReady += (_, _) => dispatcher.TryEnqueue(() => PowerUpAfterInstallAsync());

        // Power-up runs off the window-creation path, after refreshing the devices.
        dispatcher.TryEnqueue(async () =>
        {
            try
            {
                host!.RefreshDevices();
                await host.PowerOnAsync();
            }
            catch (Exception ex)
            {
                shell!.Report(ex);
            }
        });
        // The task is discarded; ResumeSessionAsync catches every exception itself, so none go
        // unobserved.
        _ = ResumeSessionAsync();

        // From here on, faults go through the unhandled-exception handlers instead of the startup
        // log.
        StartupLog.Disarm();
    }

    /// <summary>
    /// Confirms a restored user-token session at launch by refreshing the account from the service.
    /// </summary>
    private async Task ResumeSessionAsync()
    {
        if (host is null || host.Credentials.Auth.Kind != AuthKind.SignedIn)
        {
            return;
        }

        try
        {
            await host.RefreshAccountAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // Offline, rejected or closing: the session stays as it was.
        }
    }

    /// <summary>Checks the driver once at startup; the return is the failure, if any.</summary>
    private static Exception? TryProbeDriver(AppHost host)
    {
        try
        {
            host.RefreshDriver();
            return null;
        }
        catch (Exception ex)
        {
            StartupLog.Write("driver-probe", ex);
            return ex;
        }
    }

    private TrayIcon? CreateTray(MainWindow window)
    {
        try
        {
            // Tray faults are reported through the shell. The null-conditional keeps a report from
            // failing when the shell is already gone.
            TrayIcon icon = new(ex => shell?.Report(ex));
            icon.OpenRequested += () => WindowService.Restore(window);
            icon.ControlsRequested += OnTrayControls;
            icon.TranscriptRequested += OnTrayTranscript;
            icon.QuitRequested += () => _ = QuitAsync();
            icon.Show();
            // The icon takes the current status once here; OnSessionChanged keeps it in step
            // afterwards.
            icon.SetState(shell!.Session.StatusTone, shell.Session.StatusText);
            shell.Session.PropertyChanged += OnSessionChanged;
            return icon;
        }
        catch (Exception ex)
        {
            // No tray icon means hiding on close would strand the only way back.
            window.CloseToTray = false;
            StartupLog.Write("tray", ex);
            shell?.Report(ex);
            return null;
        }
    }

    private void OnTrayControls()
    {
        if (shell is not null)
        {
            WindowService.ShowControls(shell);
        }
    }

    private void OnTrayTranscript()
    {
        if (shell is not null)
        {
            WindowService.ShowTranscript(shell);
        }
    }

    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property may have changed, so it also refreshes the
        // tray.
        if (e.PropertyName is not (null or "StatusText" or "StatusTone"))
        {
            return;
        }

        SessionViewModel? session = shell?.Session;
        if (session is not null)
        {
            tray?.SetState(session.StatusTone, session.StatusText);
        }
    }

    /// <summary>
    /// The driver arrives mid-run: power the line up if it is off. Queued from the readiness
    /// event, and skipped while a call is active.
    /// </summary>
    private async void PowerUpAfterInstallAsync()
    {
        try
        {
            // The host is read once into a local, because shutdown can null the field while this
            // awaits.
            AppHost? running = host;
            if (running is null)
            {
                return;
            }

            // This only powers up from Off with no call active, so a ready event during a
            // call or after manual power-on changes nothing.
            if (running.State.Current.Power == PowerState.Off && !running.IsCallActive)
            {
                await running.PowerOnAsync();
            }
        }
        catch (Exception ex)
        {
            shell?.Report(ex);
        }
    }

    /// <summary>
    /// Ends the app: releases the tray icon and shuts the host down before closing the window and exiting.
    /// </summary>
    private async Task QuitAsync()
    {
        // Both the tray and the shell's quit callback reach here; the flag makes later calls
        // return at once. It is set before the first await, so a second request during teardown
        // does not start another.
        if (quitting)
        {
            return;
        }

        quitting = true;
        tray?.Dispose();
        tray = null;
        await ShutdownAsync();
        if (main is not null)
        {
            // Clearing CloseToTray first makes Close really close the window rather than hide it,
            // so OnMainClosed runs its teardown.
            main.CloseToTray = false;
            main.Close();
        }

        Exit();
    }

    /// <summary>
    /// Powers the line down before the host is disposed, so the session ends and the
    /// device is released rather than the app merely exiting around a live call.
    /// </summary>
    private async Task ShutdownAsync()
    {
        AppHost? closing = host;
        // The field is cleared before any await, so a second caller, and the handlers that read
        // host, see no host and skip teardown instead of running it twice.
        host = null;
        if (closing is null)
        {
            return;
        }

        // Each step has its own budget. Sharing one would let a stalled call-end consume
        // the time the subscription teardown needs, leaving the app running after its
        // window has closed.
        try
        {
            // Power-off runs before dispose so a live session is ended and the device released,
            // rather than disposed around an open call. Timeouts and failures are only logged, so
            // teardown always moves on to the next step.
            await closing.PowerOffAsync().WaitAsync(TeardownBudget);
        }
        catch (Exception ex)
        {
            StartupLog.Write("shutdown-power", ex);
        }

        try
        {
            await closing.DisposeAsync().AsTask().WaitAsync(TeardownBudget);
        }
        catch (Exception ex)
        {
            StartupLog.Write("shutdown-dispose", ex);
        }
    }

    /// <summary>
    /// Closing the main window closes the other windows and tears down the shell, the tray
    /// icon and the host.
    /// </summary>
    private void OnMainClosed(object sender, WindowEventArgs args)
    {
        WindowService.CloseAll();
        if (shell is not null)
        {
            // The handler is detached before the shell is disposed, so late status changes no
            // longer reach the tray icon being released below.
            shell.Session.PropertyChanged -= OnSessionChanged;
            shell.Dispose();
        }

        tray?.Dispose();
        tray = null;
        AppHost? closing = host;
        host = null;

        if (closing is not null)
        {
            // This handler is synchronous, so each step blocks for at most the budget. When
            // QuitAsync got here first, host is already null and nothing is disposed twice. As
            // there, power-off runs first so a live call is ended and the devices released.
            try
            {
                closing.PowerOffAsync().Wait(TeardownBudget);
            }
            catch (Exception ex)
            {
                StartupLog.Write("shutdown-power", ex);
            }
            closing.DisposeAsync().AsTask().Wait(TeardownBudget);
        }
    }

    private void OnUnhandled(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Once the main window is up, keep running so the user can read the error and
        // reconnect. Otherwise let the runtime unwind.
        e.Handled = main is not null;
        StartupLog.Write("ui-unhandled", e.Exception);
        host?.Telemetry.Emit(ZenralixEvent.Crash(e.Exception, false));

        shell?.Report(e.Exception);

        // A realtime call must not survive a fault on this thread — it is the only
        // component still acting on the user's behalf once the UI stops.
        if (host?.Session is { } session)
        {
            // The stop is not awaited inside the handler; any fault it raises is routed to the log
            // and telemetry.
            DetachedFaults.WatchAsync(session.StopAsync("client_end"),
                "ui-unhandled-stop", host?.Telemetry);
        }
    }

    private void OnDomainUnhandled(object sender, System.UnhandledExceptionEventArgs e)
    {
        StartupLog.Write("domain-unhandled", e.ExceptionObject as Exception);
        host?.Telemetry.Emit(ZenralixEvent.Crash(e.ExceptionObject as Exception, true));
    }

    private void OnUnobserved(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Runs on the finalizer thread, so the fault goes to the log and telemetry
        // rather than the banner (which the shell binds to the UI thread).
        DetachedFaults.Observe(e, host?.Telemetry);
    }

    /// <summary>Every language Windows knows, most preferred first.</summary>
    private static List<string> WindowsLanguages()
    {
        List<string> languages = [];
        try
        {
            // These come first, so Windows preferences outrank the UI culture.
            IReadOnlyList<string> rank = Windows.System.UserProfile.GlobalizationPreferences.Languages;
            languages.AddRange(rank);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The preferred-language list is unavailable; fall back to the UI culture.
        }

        // Always appended, so the list is never empty, even when the preference lookup fails.
        languages.Add(CultureInfo.CurrentUICulture.Name);
        return languages;
    }
}
