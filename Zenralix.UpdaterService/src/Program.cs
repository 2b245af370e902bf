using System.Runtime.InteropServices;
using System.ServiceProcess;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// The updater service's entry point. Started by the service manager it runs as the Windows
/// service; started from a console (and always off Windows) it runs the same work in the
/// foreground until Ctrl+C or a kill.
/// </summary>
public static class Program
{
    public static int Main()
    {
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new UpdaterHost());
            return 0;
        }

        using var stop = new CancellationTokenSource();
        // Ctrl+C and a plain kill both end the server cleanly, which takes its pipe (off Windows a
        // socket file) away with it.
        void End(PosixSignalContext signal)
        {
            signal.Cancel = true;
            stop.Cancel();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, End);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, End);
        Console.WriteLine($"Zenralix updater service: serving pipe {UpdateRequest.PipeName}; Ctrl+C stops it.");
        var exit = RunAsync(stop.Token).GetAwaiter().GetResult();
        Console.WriteLine($"Zenralix updater service: {exit}.");
        return exit == PipeServerExit.NameTaken ? 1 : 0;
    }

    /// <summary>
    /// One run of the service: the start chores, then the pipe server until it ends.
    /// </summary>
    public static async Task<PipeServerExit> RunAsync(CancellationToken stop)
    {
        ServicePaths.Ensure();
        ServicePaths.ClearStaging();
        SettleJournal();
        // Made here, where the rights to write it are, so the app reads the same id the service
        // judges rollouts by.
        MachineRolloutId.Ensure();
        return await new UpdaterEndpoint().RunAsync(stop).ConfigureAwait(false);
    }

    /// <summary>
    /// Lands a run the last service process did not finish. When that run was the MSI replacing
    /// this service, the app it closed is reopened for the user who asked.
    /// </summary>
    static void SettleJournal()
    {
        var journal = Journal.Read(ServicePaths.Journal);
        if (UpdateRunner.Settle(journal, UpdateRunner.InstalledVersion(), Installers.MsiRunning()) is not { } settled)
            return;
        try
        {
            settled.Write(ServicePaths.Journal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        if (journal.Phase == UpdatePhase.InstallingApp)
            AppReopener.Log("after an install that restarted the service", AppReopener.Reopen(journal.RequestedBy));
    }
}
