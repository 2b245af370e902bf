using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;

namespace Zenralix.Platform;

/// <summary>
/// The app's end of the updater service's pipe (see <see cref="UpdateRequest"/> for the protocol).
/// Never throws for a service that is missing, slow or not what it claims: those come back as
/// <see cref="ServiceRequestOutcome.Unavailable"/> or <see cref="ServiceRequestOutcome.NotVerified"/>.
/// </summary>
public sealed class UpdaterServiceClient : IUpdaterService
{
    /// <summary>The Windows service's name, as the installer registers it.</summary>
    public const string ServiceName = "ZenralixUpdater";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private readonly string pipeName;

    public UpdaterServiceClient() : this(UpdateRequest.PipeName)
    {
    }

    internal UpdaterServiceClient(string pipeName) => this.pipeName = pipeName;

    public async Task<ServiceRequestResult> RequestApplyAsync(CancellationToken ct)
    {
        NamedPipeClientStream? pipe = null;
        try
        {
            // The service is started on demand, so a stopped one is started before the connect.
            await EnsureRunningAsync(ct).ConfigureAwait(false);
            // On Windows the service's identity is checked below; elsewhere CurrentUserOnly makes
            // the connect itself refuse a server run by anyone else.
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | (OperatingSystem.IsWindows() ? PipeOptions.None : PipeOptions.CurrentUserOnly));
            await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
            if (OperatingSystem.IsWindows() && !RunsAsLocalSystem(pipe))
                return new ServiceRequestResult(ServiceRequestOutcome.NotVerified,
                    Detail: "The updater pipe is not owned by the Zenralix updater service.");
            var reply = await AskAsync(pipe, UpdateVerb.ApplyApprovedRelease, ct).ConfigureAwait(false);
            if (reply is null)
                return new ServiceRequestResult(ServiceRequestOutcome.Unavailable,
                    Detail: "The Zenralix updater service gave no answer Zenralix can read.");
            if (!reply.IsAcceptance) return new ServiceRequestResult(ServiceRequestOutcome.Answered, reply);
            // The acceptance owns the connection from here: closing it is the "go ahead".
            var acceptance = new PipeAcceptance(pipe);
            pipe = null;
            return new ServiceRequestResult(ServiceRequestOutcome.Accepted, reply) { Acceptance = acceptance };
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            return new ServiceRequestResult(ServiceRequestOutcome.Unavailable,
                Detail: "The Zenralix updater service could not be reached: " + ex.Message);
        }
        finally
        {
            pipe?.Dispose();
        }
    }

    /// <summary>
    /// Starts the service when it is stopped; a standard user may, by the service's own rights.
    /// Off Windows there is no service manager to ask.
    /// </summary>
    public Task<bool> EnsureRunningAsync(CancellationToken ct)
    {
        return OperatingSystem.IsWindows() ? Task.Run(StartService, ct) : Task.FromResult(false);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool StartService()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            if (service.Status is ServiceControllerStatus.Stopped) service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException
                                       or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>One request, one reply, bounded by <see cref="UpdateRequest.ReplyTimeout"/>.</summary>
    private static async Task<UpdateReply?> AskAsync(Stream pipe, UpdateVerb verb, CancellationToken ct)
    {
        await pipe.WriteAsync(UpdateReply.Frame(new UpdateRequest { Verb = verb }.ToJson()), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(UpdateRequest.ReplyTimeout);
        var text = await UpdateReply.ReadFrameAsync(pipe, deadline.Token).ConfigureAwait(false);
        return text is null ? null : UpdateReply.Parse(text);
    }

    /// <summary>The caller's own cancellation still propagates; a timeout does not.</summary>
    private static bool Unreachable(Exception ex, CancellationToken ct) =>
        ex is IOException or System.TimeoutException or UnauthorizedAccessException or InvalidDataException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>The service runs as LocalSystem, so the pipe it made is owned by it.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool RunsAsLocalSystem(NamedPipeClientStream pipe) =>
        pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
        && owner.IsWellKnown(WellKnownSidType.LocalSystemSid);

    /// <summary>The service's acceptance, held as the open connection.</summary>
    private sealed class PipeAcceptance(NamedPipeClientStream pipe) : IUpdateAcceptance
    {
        public void Dispose() => pipe.Dispose();

        /// <summary>True only when the service confirms that nothing will be installed.</summary>
        public async Task<bool> WithdrawAsync()
        {
            try
            {
                var reply = await AskAsync(pipe, UpdateVerb.CancelBeforeCommit, CancellationToken.None).ConfigureAwait(false);
                return reply is { Phase: UpdatePhase.Failed, Reason: "withdrawn" };
            }
            catch (Exception ex) when (ex is ObjectDisposedException || Unreachable(ex, CancellationToken.None))
            {
                return false;
            }
            finally
            {
                pipe.Dispose();
            }
        }
    }
}
