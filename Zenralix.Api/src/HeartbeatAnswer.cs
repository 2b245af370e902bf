namespace Zenralix.Api;

/// <summary>
/// Outcome of a heartbeat check.
/// </summary>
public enum HeartbeatAnswer
{
    /// <summary>
    /// Unknown is first, so default(HeartbeatAnswer) is Unknown.
    /// </summary>
    Unknown,

    Live,

    Ended,
}
