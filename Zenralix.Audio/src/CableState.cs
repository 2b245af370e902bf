namespace Zenralix.Audio;

/// <summary>
/// One cable's counters as the driver keeps them: the counts since the driver started, the
/// milliseconds those events cost, and where its buffer stands now.
/// </summary>
public readonly record struct CableState
{
    public uint Overruns { get; init; }
    public uint Underruns { get; init; }
    public uint FormatMismatches { get; init; }
    public uint Recentres { get; init; }
    public double RecentreMsDropped { get; init; }
    public uint WriterSkips { get; init; }
    public double WriterSkippedMs { get; init; }
    public uint ReaderSkips { get; init; }
    public double ReaderSkippedMs { get; init; }

    /// <summary>Audio buffered in the cable now, its target, and the lowest it fell in the driver's window.</summary>
    public double LevelMs { get; init; }
    public double TargetMs { get; init; }
    public double WindowMinMs { get; init; }

    /// <summary>Whether audio is moving through the cable.</summary>
    public bool Flowing { get; init; }

    /// <summary>
    /// The counters moved since <paramref name="baseline"/>, with this reading's level and flow;
    /// null when a counter went backwards, which means the driver restarted in between.
    /// </summary>
    public CableState? Since(CableState baseline)
    {
        if (Overruns < baseline.Overruns || Underruns < baseline.Underruns
            || FormatMismatches < baseline.FormatMismatches || Recentres < baseline.Recentres
            || WriterSkips < baseline.WriterSkips || ReaderSkips < baseline.ReaderSkips)
        {
            return null;
        }

        return this with
        {
            Overruns = Overruns - baseline.Overruns,
            Underruns = Underruns - baseline.Underruns,
            FormatMismatches = FormatMismatches - baseline.FormatMismatches,
            Recentres = Recentres - baseline.Recentres,
            RecentreMsDropped = RecentreMsDropped - baseline.RecentreMsDropped,
            WriterSkips = WriterSkips - baseline.WriterSkips,
            WriterSkippedMs = WriterSkippedMs - baseline.WriterSkippedMs,
            ReaderSkips = ReaderSkips - baseline.ReaderSkips,
            ReaderSkippedMs = ReaderSkippedMs - baseline.ReaderSkippedMs,
        };
    }
}
