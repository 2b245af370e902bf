/*
 * Runs the service's UpdaterEndpoint on a uniquely named pipe inside the test process, and talks
 * to it through raw framed requests or through UpdaterServiceClient. The server builds each
 * UpdateRunner from Runners, whose closures read and replace the test's journal field. So a test
 * sets the journal before Serve and reads what the runner wrote afterwards. A shared cancellation
 * source stops the server, and DisposeAsync waits for it to end.
 */
using System.IO.Pipes;
using Zenralix.Platform;
using Zenralix.UpdaterService;

namespace Zenralix.Tests.UpdaterService;

/// <summary>The app's client and framing against the service's real pipe server, in process.</summary>
public sealed class UpdaterPipeTests : IAsyncDisposable
{
    static readonly UpdateManifest Offer = new()
    {
        Version = "2.0.0",
        Url = new Uri("https://updates.vendor.example/zenralix.msi"),
        Sha256 = "00",
        SizeBytes = 1,
    };

    /// <summary>
    /// A fresh name per instance keeps parallel tests off each other's pipe.
    /// </summary>
    readonly string pipeName = "zenralix-test-" + Guid.NewGuid().ToString("N");
    readonly CancellationTokenSource stop = new();
    Journal journal = new();
    Task<PipeServerExit>? server;

    /// <summary>A runner on this test's journal whose gate offers <see cref="Offer"/> unless told to ask the release server.</summary>
    Func<string, Func<UpdateReply, CancellationToken, Task<bool>>?, Func<Task<bool>>?, UpdateRunner> Runners(bool realGate) =>
        (requestedBy, accept, withdrawn) => new UpdateRunner(
            "1.0.0",
            readJournal: _ => journal,
            writeJournal: j => journal = j,
            installWindow: () => "app_still_open",
            hasDeviceNode: () => false,
            clearStaging: () => { },
            requestedBy: requestedBy,
            eligibility: realGate ? null : _ => Task.FromResult<(UpdateManifest?, UpdateReply?)>((Offer, null)),
            installedDriver: () => string.Empty,
            accept: accept,
            rolloutId: () => string.Empty,
            withdrawn: withdrawn,
            reopenApp: _ => { });

    /// <summary>
    /// Keeps the server task so that the NameTaken test and DisposeAsync can await its exit.
    /// </summary>
    void Serve(bool realGate = false) =>
        server = new UpdaterEndpoint(pipeName, Runners(realGate), _ => journal).RunAsync(stop.Token);

    async Task<UpdateReply?> AskAsync(UpdateVerb verb)
    {
        // CurrentUserOnly restricts the connection to a pipe owned by the same user, and
        // ConnectAsync gives up after 5000 ms.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        // The request is serialised to JSON and framed, and one framed reply is read back and
        // parsed.
        await pipe.WriteAsync(UpdateReply.Frame(new UpdateRequest { Verb = verb }.ToJson()));
        return UpdateReply.Parse((await UpdateReply.ReadFrameAsync(pipe, CancellationToken.None))!);
    }

    [Fact]
    public async Task Check_answers_what_the_gate_offers()
    {
        Serve();
        var reply = await AskAsync(UpdateVerb.Check);
        Assert.Equal(new UpdateReply { Phase = UpdatePhase.Idle, Version = "2.0.0", Reason = "available" }, reply);
    }

    [Fact]
    public async Task QueryStatus_answers_the_journal()
    {
        journal = new Journal { Phase = UpdatePhase.PendingRestart, Version = "2.0.0", DriverVersion = "1.2.0.0", Reason = "restart_required" };
        Serve();
        var reply = await AskAsync(UpdateVerb.QueryStatus);
        // A journal that carries a driver version is reported with CarriesDriver set.
        Assert.Equal(new UpdateReply { Phase = UpdatePhase.PendingRestart, Version = "2.0.0", CarriesDriver = true, Reason = "restart_required" }, reply);
    }

    [Fact]
    public async Task An_apply_is_refused_when_the_signed_manifest_cannot_be_had()
    {
        Serve(realGate: true);
        var result = await new UpdaterServiceClient(pipeName).RequestApplyAsync(CancellationToken.None);
        Assert.Equal(ServiceRequestOutcome.Answered, result.Outcome);
        Assert.Equal(UpdateReply.Refused("manifest_unavailable"), result.Reply);
        Assert.Null(result.Acceptance);
        // The refusal is also written to the journal as a failed phase.
        Assert.Equal((UpdatePhase.Failed, "manifest_unavailable"), (journal.Phase, journal.Reason));
    }

    [Fact]
    public async Task An_acceptance_withdrawn_before_the_app_closes_installs_nothing()
    {
        Serve();
        var result = await new UpdaterServiceClient(pipeName).RequestApplyAsync(CancellationToken.None);
        Assert.Equal(ServiceRequestOutcome.Accepted, result.Outcome);
        Assert.Equal(UpdateReply.Accepted("2.0.0", carriesDriver: false), result.Reply);
        Assert.Equal(UpdatePhase.WaitingForApp, journal.Phase);
        // Accepting records the requesting user in the journal and leaves it at WaitingForApp.
        Assert.Equal(Environment.UserName, journal.RequestedBy);

        // Withdrawing at this point fails the journal with reason withdrawn.
        Assert.True(await result.Acceptance!.WithdrawAsync());
        Assert.Equal((UpdatePhase.Failed, "withdrawn"), (journal.Phase, journal.Reason));
    }

    [Fact]
    public async Task A_second_apply_waits_while_the_journal_shows_one_in_flight()
    {
        journal = new Journal { Phase = UpdatePhase.InstallingApp, Version = "2.0.0" };
        Serve();
        var result = await new UpdaterServiceClient(pipeName).RequestApplyAsync(CancellationToken.None);
        Assert.Equal(UpdateReply.Refused("already_running"), result.Reply);
        // The in-flight journal stays at InstallingApp rather than being replaced.
        Assert.Equal(UpdatePhase.InstallingApp, journal.Phase);
    }

    [Fact]
    public async Task The_server_ends_when_idle_stopped_or_its_name_is_taken()
    {
        Assert.Equal(PipeServerExit.Idle,
            await new UpdaterEndpoint(pipeName, idleAfter: TimeSpan.FromMilliseconds(50)).RunAsync(CancellationToken.None));
        Serve();
        // A second endpoint on the name that the served one holds reports NameTaken. Cancelling
        // stop then ends the served endpoint as Stopped.
        Assert.Equal(PipeServerExit.NameTaken, await new UpdaterEndpoint(pipeName).RunAsync(CancellationToken.None));
        await stop.CancelAsync();
        Assert.Equal(PipeServerExit.Stopped, await server!);
    }

    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        // Awaiting the server ensures it has ended before the token source is disposed. Serve may
        // never have run, hence the null check.
        if (server is not null)
            await server;
        stop.Dispose();
    }
}
