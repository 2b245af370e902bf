/*
 * Immutable result pairing an outcome with optional reply, detail and acceptance.
 */
namespace Zenralix.Platform;

public sealed record ServiceRequestResult(
    ServiceRequestOutcome Outcome,
    UpdateReply? Reply = null,
    string? Detail = null)
{
    /// <summary>
    /// Init-only, so set by object initializer, not the positional constructor.
    /// </summary>
    public IUpdateAcceptance? Acceptance { get; init; }
}
