/*
 * Tests the length-prefixed framing on the update pipe, strict parsing of replies and requests,
 * and the exchange between Updater and a scripted service over a real named pipe. ServeAsync plays
 * the service: it answers each request in turn with the next scripted reply, then waits for the
 * app to close its end. Awaiting it therefore finishes only after the app has let go of the
 * connection. Each pipe test uses a fresh GUID name so that runs cannot collide.
 */
using System.IO.Pipes;
using System.Text;
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.Tests.Platform;

public sealed class UpdatePipeTests
{
    private static readonly UpdateManifest Offer = new()
    {
        Version = "2.0.0",
        Url = new Uri("https://updates.test/Zenralix.msi"),
        Sha256 = "ab",
    };

    [Fact]
    public async Task Frames_carry_utf8_with_a_length_prefix_and_refuse_an_oversized_length()
    {
        // Two frames back to back; once both are read, a third read at the end of the stream
        // returns null instead of throwing.
        using var stream = new MemoryStream([.. UpdateReply.Frame("é"), .. UpdateReply.Frame("{}")]);
        // "é" is two UTF-8 bytes, plus a four-byte length prefix, giving 6.
        Assert.Equal(6, UpdateReply.Frame("é").Length);
        Assert.Equal("é", await UpdateReply.ReadFrameAsync(stream, CancellationToken.None));
        Assert.Equal("{}", await UpdateReply.ReadFrameAsync(stream, CancellationToken.None));
        Assert.Null(await UpdateReply.ReadFrameAsync(stream, CancellationToken.None));

        // Only a length prefix, one past MaxBytes; the read refuses it from the prefix alone,
        // before any payload is present.
        using var huge = new MemoryStream(BitConverter.GetBytes(UpdateReply.MaxBytes + 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateReply.ReadFrameAsync(huge, CancellationToken.None));
        // "abcdef" frames to 10 bytes, and keeping 7 leaves the prefix plus three payload bytes.
        // The stream then ends mid-frame, which is an error, unlike a clean end before a prefix.
        using var cut = new MemoryStream([.. UpdateReply.Frame("abcdef")[..7]]);
        await Assert.ThrowsAsync<EndOfStreamException>(() => UpdateReply.ReadFrameAsync(cut, CancellationToken.None));
    }

    /// <summary>
    /// The pattern holds only for a protocol 1 WaitingForApp acceptance naming version 2.0.0 with
    /// carriesDriver true. The other rows fail it through a different protocol, a non-accepting
    /// phase, a protocol given as a string, or a JSON array.
    /// </summary>
    [Theory]
    [InlineData("{\"protocol\":1,\"phase\":\"WaitingForApp\",\"version\":\"2.0.0\",\"carriesDriver\":true}", true)]
    [InlineData("{\"protocol\":2,\"phase\":\"WaitingForApp\"}", false)]
    [InlineData("{\"protocol\":1,\"phase\":\"Installed\"}", false)]
    [InlineData("{\"protocol\":\"1\",\"phase\":\"Failed\"}", false)]
    [InlineData("[1]", false)]
    public void Replies_parse_only_in_the_agreed_shape(string json, bool accepted) =>
        Assert.Equal(accepted, UpdateReply.Parse(json) is { IsAcceptance: true, CarriesDriver: true, Version: "2.0.0" });

    /// <summary>
    /// Verbs match their names case-sensitively; a lowercased name, a number in a string and an
    /// unknown name all give null.
    /// </summary>
    [Theory]
    [InlineData("{\"protocol\":1,\"verb\":\"ApplyApprovedRelease\"}", UpdateVerb.ApplyApprovedRelease)]
    [InlineData("{\"protocol\":1,\"verb\":\"applyapprovedrelease\"}", null)]
    [InlineData("{\"protocol\":1,\"verb\":\"2\"}", null)]
    [InlineData("{\"protocol\":1,\"verb\":\"Unknown\"}", null)]
    public void Requests_name_their_verb_exactly(string json, UpdateVerb? verb) =>
        Assert.Equal(verb, UpdateRequest.Parse(json)?.Verb);

    /// <summary>A service end that answers each request it reads with the next scripted reply.</summary>
    private static async Task<List<UpdateVerb>> ServeAsync(NamedPipeServerStream server, params UpdateReply[] replies)
    {
        var heard = new List<UpdateVerb>();
        await server.WaitForConnectionAsync();
        foreach (var reply in replies)
        {
            // A null frame means the app closed early, which ends serving before the remaining
            // replies are sent.
            var request = await UpdateReply.ReadFrameAsync(server, CancellationToken.None);
            if (request is null) break;
            heard.Add(UpdateRequest.Parse(request)!.Verb);
            await server.WriteAsync(UpdateReply.Frame(reply.ToJson()));
        }
        // Waits for the app to close its end, which is how it says "go ahead".
        Assert.Null(await UpdateReply.ReadFrameAsync(server, CancellationToken.None));
        return heard;
    }

    /// <summary>
    /// One instance, in byte mode, limited to the current user; byte mode suffices because the
    /// length prefix marks where each frame ends.
    /// </summary>
    private static NamedPipeServerStream Server(string name) =>
        new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>
    /// The last argument sends install requests to the pipe with this name.
    /// </summary>
    private static Updater UpdaterOver(string pipe, Func<AppState> state) =>
        new(() => new HttpClient(), state, "1.0.0", () => "machine", new UpdaterServiceClient(pipe));

    [Fact]
    public async Task An_accepted_install_holds_the_connection_until_the_app_lets_it_go()
    {
        var name = "zenralix-test-" + Guid.NewGuid().ToString("N");
        using var server = Server(name);
        var serving = ServeAsync(server, UpdateReply.Accepted("2.0.0", carriesDriver: false));

        var result = await UpdaterOver(name, () => new AppState()).RequestInstallAsync(Offer, CancellationToken.None);
        Assert.Equal(UpdateInstallOutcome.Started, result.Outcome);
        // The service is still waiting for the app to close its end, so the accepted install keeps
        // the pipe open until AnswerAcceptanceAsync releases it.
        Assert.False(serving.IsCompleted);
        await Updater.AnswerAcceptanceAsync(result);
        Assert.Equal([UpdateVerb.ApplyApprovedRelease], await serving);
    }

    [Fact]
    public async Task A_call_that_starts_while_the_service_answers_withdraws_the_acceptance()
    {
        var name = "zenralix-test-" + Guid.NewGuid().ToString("N");
        using var server = Server(name);
        var serving = ServeAsync(server, UpdateReply.Accepted("2.0.0", false), UpdateReply.Refused("withdrawn"));
        var reads = 0;
        // Idle for the checks before the request, in a call once the service has answered.
        var result = await UpdaterOver(name, () => new AppState { TranslateIntent = ++reads > 1 })
            .RequestInstallAsync(Offer, CancellationToken.None);

        // The state turned busy after the acceptance arrived, so the updater sent
        // CancelBeforeCommit, received the refusal and returned no acceptance to hold.
        Assert.Equal((UpdateInstallOutcome.BlockedByCall, null), (result.Outcome, result.Acceptance));
        Assert.Equal([UpdateVerb.ApplyApprovedRelease, UpdateVerb.CancelBeforeCommit], await serving);
    }

    [Fact]
    public async Task A_refusal_is_relayed_and_a_missing_service_is_unavailable()
    {
        var name = "zenralix-test-" + Guid.NewGuid().ToString("N");
        using (var server = Server(name))
        {
            // A refused request maps to NotOffered; awaiting serving confirms that the app closed
            // the pipe afterwards.
            var serving = ServeAsync(server, UpdateReply.Refused("deferred"));
            var result = await UpdaterOver(name, () => new AppState()).RequestInstallAsync(Offer, CancellationToken.None);
            Assert.Equal(UpdateInstallOutcome.NotOffered, result.Outcome);
            await serving;
        }

        // No server exists under this name, so the request comes back as Unavailable instead of
        // failing with an exception.
        var missing = await new UpdaterServiceClient("zenralix-test-absent-" + Guid.NewGuid().ToString("N"))
            .RequestApplyAsync(CancellationToken.None);
        Assert.Equal(ServiceRequestOutcome.Unavailable, missing.Outcome);
    }
}
