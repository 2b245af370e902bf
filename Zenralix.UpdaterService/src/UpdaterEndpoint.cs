using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// The service's end of the app's pipe (<see cref="UpdateRequest"/> holds the protocol): one
/// request per connection, one reply, except that an accepted apply holds its connection until
/// the app closes it (go ahead) or sends <see cref="UpdateVerb.CancelBeforeCommit"/> (withdraw).
/// </summary>
public sealed class UpdaterEndpoint
{
    /// <summary>
    /// How long the eligibility decision may take. Under the app's own reply timeout, so the app
    /// hears a refusal rather than giving up on the answer.
    /// </summary>
    public static readonly TimeSpan DecisionBudget = UpdateRequest.ReplyTimeout - TimeSpan.FromSeconds(30);

    /// <summary>
    /// With nobody connected for this long, the service ends: it is started on demand and holds
    /// nothing between requests.
    /// </summary>
    internal static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(5);

    readonly string pipeName;
    readonly Func<string, Func<UpdateReply, CancellationToken, Task<bool>>?, Func<Task<bool>>?, UpdateRunner> newRunner;
    readonly Func<string, Journal> readJournal;
    readonly TimeSpan idleAfter;

    public UpdaterEndpoint()
        : this(UpdateRequest.PipeName)
    {
    }

    /// <summary>
    /// <paramref name="newRunner"/> makes the runner for one request from the requesting account,
    /// the hand-over of the offer and the withdrawal; by default, the real one.
    /// </summary>
    internal UpdaterEndpoint(
        string pipeName,
        Func<string, Func<UpdateReply, CancellationToken, Task<bool>>?, Func<Task<bool>>?, UpdateRunner>? newRunner = null,
        Func<string, Journal>? readJournal = null,
        TimeSpan? idleAfter = null)
    {
        this.pipeName = pipeName;
        this.newRunner = newRunner ?? ((requestedBy, accept, withdrawn) => new UpdateRunner(
            UpdateRunner.InstalledVersion(), requestedBy: requestedBy, accept: accept, withdrawn: withdrawn));
        this.readJournal = readJournal ?? Journal.Read;
        this.idleAfter = idleAfter ?? IdleAfter;
    }

    /// <summary>
    /// Serves until nobody has connected for a while with nothing in hand, until
    /// <paramref name="stop"/>, or at once when another process already holds the pipe's name.
    /// </summary>
    public async Task<PipeServerExit> RunAsync(CancellationToken stop)
    {
        var sessions = new List<Task>();
        var first = true;
        while (true)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = Listen(first);
            }
            catch (Exception e) when (first && e is IOException or UnauthorizedAccessException)
            {
                // Someone made the pipe before the service did: answering them would be answering
                // for them.
                return PipeServerExit.NameTaken;
            }
            first = false;

            using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop);
            idle.CancelAfter(idleAfter);
            try
            {
                await pipe.WaitForConnectionAsync(idle.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                sessions.RemoveAll(s => s.IsCompleted);
                if (stop.IsCancellationRequested)
                {
                    await Task.WhenAll(sessions).ConfigureAwait(false);
                    return PipeServerExit.Stopped;
                }
                // An apply still holding its connection keeps the service up.
                if (sessions.Count == 0)
                    return PipeServerExit.Idle;
                continue;
            }
            sessions.Add(Task.Run(() => ServeAsync(pipe, stop), CancellationToken.None));
        }
    }

    /// <summary>
    /// Off Windows the runtime's Unix socket, for this user alone. On Windows any signed-in user may
    /// connect and ask; the pipe is owned by whoever made it, which the app checks is LocalSystem.
    /// </summary>
    NamedPipeServerStream Listen(bool first)
    {
        var options = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, options | PipeOptions.CurrentUserOnly);

        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        await using var _ = pipe.ConfigureAwait(false);
        try
        {
            if (await UpdateReply.ReadFrameAsync(pipe, stop).ConfigureAwait(false) is not { } text)
                return;
            var reply = UpdateRequest.Parse(text)?.Verb switch
            {
                UpdateVerb.Check => await CheckAsync(stop).ConfigureAwait(false),
                UpdateVerb.QueryStatus => Status(readJournal(ServicePaths.Journal)),
                UpdateVerb.ApplyApprovedRelease => await ApplyAsync(pipe, stop).ConfigureAwait(false),
                // A withdrawal only means something on the connection that holds the acceptance.
                _ => UpdateReply.Refused("bad_request"),
            };
            await SendAsync(pipe, reply, stop).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException
            or OperationCanceledException)
        {
            // The app went away or spoke out of turn: nothing to answer.
        }
    }

    async Task<UpdateReply> CheckAsync(CancellationToken stop)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(stop);
        budget.CancelAfter(DecisionBudget);
        return await newRunner(string.Empty, null, null).CheckAsync(budget.Token).ConfigureAwait(false);
    }

    /// <summary>The journal as it stands: the run in flight, or how the last one ended.</summary>
    static UpdateReply Status(Journal journal) => new()
    {
        Phase = journal.Phase,
        Version = journal.Version,
        CarriesDriver = journal.DriverVersion.Length > 0,
        Reason = journal.Reason,
    };

    /// <summary>
    /// Runs one apply for the account on the other end. Its offer goes out as soon as it is made;
    /// from then on the connection is the acceptance, and its final reply is written back when the
    /// app is still there to read it.
    /// </summary>
    async Task<UpdateReply> ApplyAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        var withdrawal = Task.FromResult(false);
        var runner = newRunner(Caller(pipe), async (offer, ct) =>
        {
            try
            {
                await SendAsync(pipe, offer, ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                return false;
            }
            withdrawal = WithdrawalAsync(pipe);
            return true;
        }, () => withdrawal);
        return await runner.ApplyAsync(stop).ConfigureAwait(false);
    }

    /// <summary>True when the app sends CancelBeforeCommit; false when it closes the connection.</summary>
    static async Task<bool> WithdrawalAsync(Stream pipe)
    {
        try
        {
            return await UpdateReply.ReadFrameAsync(pipe, CancellationToken.None).ConfigureAwait(false) is { } text
                && UpdateRequest.Parse(text) is { Verb: UpdateVerb.CancelBeforeCommit };
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>Who asked: the SID whose app is reopened after the apply (the user name off Windows).</summary>
    static string Caller(NamedPipeServerStream pipe)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return pipe.GetImpersonationUserName();
            var sid = string.Empty;
            pipe.RunAsClient(() =>
            {
                using var caller = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                sid = caller.User?.Value ?? string.Empty;
            });
            return sid;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    static async Task SendAsync(Stream pipe, UpdateReply reply, CancellationToken ct)
    {
        await pipe.WriteAsync(UpdateReply.Frame(reply.ToJson()), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);
    }
}
