using System.Text.Json.Nodes;

namespace Zenralix.Platform;

/// <summary>
/// What the app asks the updater service, and the one definition of the pipe both ends use.
/// </summary>
/// <remarks>
/// The pipe is <see cref="PipeName"/> (<c>\\.\pipe\Zenralix.Updater.v1</c>). Every message, either
/// way, is one frame as <see cref="UpdateReply.Frame"/> writes it: a 4-byte length, then that many
/// bytes of UTF-8 JSON, at most <see cref="UpdateReply.MaxBytes"/>.
/// <list type="bullet">
/// <item>A request is <c>{"protocol":1,"verb":"ApplyApprovedRelease"}</c>, the verb by its
/// <see cref="UpdateVerb"/> name; the service answers each request with one
/// <see cref="UpdateReply"/>.</item>
/// <item>An ApplyApprovedRelease answered <see cref="UpdatePhase.WaitingForApp"/> holds the
/// connection open: the app closing it means "go ahead"; the app sending CancelBeforeCommit
/// instead withdraws, and the service answers with the run's final reply, which is
/// <c>Failed</c> with reason <c>withdrawn</c> when the withdrawal took effect.</item>
/// </list>
/// The service must decide within <see cref="ReplyTimeout"/>, or the app gives up on the answer.
/// </remarks>
public sealed record UpdateRequest
{
    public const string PipeName = "Zenralix.Updater.v1";

    /// <summary>How long the app waits for one reply; the service's decision budget stays under it.</summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(2);

    public required UpdateVerb Verb { get; init; }

    public string ToJson() => new JsonObject
    {
        ["protocol"] = 1,
        ["verb"] = Verb.ToString(),
    }.ToJsonString();

    /// <summary>Null for anything but a protocol-1 request naming a known verb exactly.</summary>
    public static UpdateRequest? Parse(string json)
    {
        try
        {
            var node = JsonNode.Parse(json)?.AsObject();
            if (node is null || node["protocol"]?.GetValue<int>() != 1) return null;
            var name = node["verb"]?.GetValue<string>();
            // ToString must give the name back, so "2" or "check" is not read as a verb.
            return Enum.TryParse(name, out UpdateVerb verb) && verb != UpdateVerb.Unknown && verb.ToString() == name
                ? new UpdateRequest { Verb = verb }
                : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException
                                       or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
