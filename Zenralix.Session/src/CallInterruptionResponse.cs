namespace Zenralix.Session;

/// <summary>
/// What an interruption does to an active call.
/// </summary>
public enum CallInterruptionResponse
{
    /// <summary>No handling at all — a pause leaves the call exactly as it was. The default.</summary>
    Ignore,
    /// <summary>
    /// Members other than Ignore carry no description here; their names are the only guide.
    /// </summary>
    Hold,
    HoldBeforeSleep,
    StopBeforeSessionEnds,
}
