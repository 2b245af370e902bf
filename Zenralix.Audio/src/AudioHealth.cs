namespace Zenralix.Audio;

/// <summary>
/// Immutable audio health snapshot.
/// </summary>
public sealed record AudioHealth
{
    /// <summary>
    /// The counters are cumulative totals, and the depth fields are in milliseconds.
    /// </summary>
    public long Underruns { get; init; }
    public long Overruns { get; init; }
    public long DroppedFrames { get; init; }
    public long FlushedFrames { get; init; }
    public double IncomingDepthMs { get; init; }
    public double OutgoingDepthMs { get; init; }

    /// <summary>
    /// These have no initializer, so an AudioHealth built without setting them holds null here.
    /// </summary>
    public LatencySummary IncomingLatency { get; init; }
    public LatencySummary OutgoingLatency { get; init; }

    /// <summary>The prefill failure counter.</summary>
    public long PrefillFailures { get; init; }

    /// <summary>Most recent prefill failure result code.</summary>
    public int PrefillLastHr { get; init; }

    /// <summary>Most recent result code of the ducking opt-out.</summary>
    public int DuckingOptOutHr { get; init; }

    /// <summary>The incoming leg's raw estimate in milliseconds.</summary>
    public long IncomingRawMs { get; init; }

    /// <summary>The outgoing leg's raw estimate, as IncomingRawMs.</summary>
    public long OutgoingRawMs { get; init; }

    /// <summary>The incoming leg's raw priming value.</summary>
    public long IncomingRawPrimings { get; init; }

    /// <summary>The outgoing leg's raw priming value, as IncomingRawPrimings.</summary>
    public long OutgoingRawPrimings { get; init; }

    /// <summary>The incoming leg's transition priming value.</summary>
    public long IncomingTransitionPrimings { get; init; }

    /// <summary>The outgoing leg's transition priming value.</summary>
    public long OutgoingTransitionPrimings { get; init; }

    /// <summary>How many streams were observed stuck.</summary>
    public long StuckStreams { get; init; }

    /// <summary>The incoming leg's flow state.</summary>
    public LegFlow IncomingFlow { get; init; } = new();

    /// <summary>The outgoing leg's flow state, as IncomingFlow.</summary>
    public LegFlow OutgoingFlow { get; init; } = new();
}

/// <summary>
/// Summary statistics over a window of latency samples, in floating-point
/// milliseconds, with the sample count.
/// </summary>
public sealed record LatencySummary
{
    /// <summary>
    /// Every field is required, so a summary cannot be built without all of the statistics.
    /// </summary>
    public required int Count { get; init; }
    /// <summary>
    /// Percentiles are ordered from low to high, and each one is at most MaxMs for the same window.
    /// </summary>
    public required double P50Ms { get; init; }
    public required double P95Ms { get; init; }
    public required double P99Ms { get; init; }
    public required double MaxMs { get; init; }

    /// <summary>
    /// Responses in the window that matched no sample.
    /// </summary>
    public required long Unpaired { get; init; }
}
