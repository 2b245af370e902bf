using System.Runtime.Versioning;
using System.ServiceProcess;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// The Windows service around <see cref="Program.RunAsync"/>: the service ends itself when the pipe
/// server does (idle, or the name taken), and a stop from the service manager ends the server.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdaterHost : ServiceBase
{
    readonly CancellationTokenSource stop = new();
    Task? run;

    public UpdaterHost()
    {
        ServiceName = UpdaterServiceClient.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        run = Task.Run(async () =>
        {
            try
            {
                await Program.RunAsync(stop.Token).ConfigureAwait(false);
            }
            finally
            {
                // Ended by itself (idle, the name taken, or a fault): the service ends with it.
                if (!stop.IsCancellationRequested)
                {
                    stop.Cancel();
                    Stop();
                }
            }
        });
    }

    protected override void OnStop() => End();

    protected override void OnShutdown() => End();

    /// <summary>Ends the server and gives an apply in hand a while to land.</summary>
    void End()
    {
        if (stop.IsCancellationRequested || run is null)
            return;
        stop.Cancel();
        Task.WaitAny([run], TimeSpan.FromSeconds(20));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            stop.Dispose();
        base.Dispose(disposing);
    }
}
