namespace Zenralix.Session;

/// <summary>
/// The link-facing mirror of the one frame a WebSocket receive yields.
/// A WebSocket text or binary message is a Data frame, a close handshake is
/// the Close frame, and the implementation's control plumbing is Other.
/// </summary>
internal readonly record struct LinkReceive
{
    /// <summary>Which kind of frame the receive observed.</summary>
    public required LinkFrameKind Kind { get; init; }

    /// <summary>Bytes placed in the buffer. Meaningful only for Data frames.</summary>
    public int Count { get; init; }

    /// <summary>
    /// True when this receive's bytes complete the frame: a Data frame that
    /// did not fill the caller's whole buffer. Every other kind is always
    /// complete in one receive.
    /// </summary>
    public bool EndOfMessage { get; init; }

    /// <summary>True when the Data frame is a text message; false for binary.</summary>
    public bool IsText { get; init; }

    /// <summary>The close status the peer sent. Meaningful only for Close frames.</summary>
    public int CloseCode { get; init; }

    /// <summary>The close reason the peer sent. Meaningful only for Close frames.</summary>
    public string? CloseReason { get; init; }
}
