namespace Zenralix.Audio;

/// <summary>
/// What one capture leg has delivered since it last restarted, read at one instant.
/// </summary>
/// <remarks>
/// The continuity figures count periods, not frames: a period where the buffer was empty is an
/// empty period.
/// </remarks>
public sealed record LegFlow
{
    /// <summary>Deliveries the operating system made to Zenralix's capture task.</summary>
    public long CapturedFrames { get; init; }

    /// <summary>Frames refused because the buffer was full, read from the buffer itself.</summary>
    public long RefusedFrames { get; init; }

    /// <summary>Samples the provider received as exact digital zero.</summary>
    public long SilentSamples { get; init; }

    /// <summary>Waits that ended through their timeout.</summary>
    public long Stalls { get; init; }

    /// <summary>Wakes that found nothing delivered.</summary>
    public long EmptyWakes { get; init; }

    /// <summary>
    /// Read failures counted since the leg last restarted.
    /// </summary>
    public long Errors { get; init; }

    /// <summary>The <c>HRESULT</c> of the most recent read failure, zero when there has been none.</summary>
    public int LastErrorHr { get; init; }

    /// <summary>
    /// Counts whole periods flagged as discontinuous, not the frames lost in them.
    /// </summary>
    public long Gaps { get; init; }

    /// <summary>
    /// Periods for which a bed fill was attempted; each adds its wanted samples to
    /// BedWantedSamples.
    /// </summary>
    public long BedPeriods { get; init; }

    public long BedWantedSamples { get; init; }

    /// <summary>
    /// A period that got nothing or a negative count contributes all of its wanted samples.
    /// </summary>
    public long BedMissingSamples { get; init; }

    /// <summary>
    /// Periods where the fill returned zero or fewer samples.
    /// </summary>
    public long BedEmptyPeriods { get; init; }

    public long LatchedSamples { get; init; }

    /// <summary>True when any of these figures is below its value at <paramref name="start"/>.</summary>
    /// <remarks>
    /// A counter that moves backwards means a restart happened between the two readings, so a
    /// delta would count since the restart rather than across the window.
    /// </remarks>
    public bool IsBelow(LegFlow start)
    {
        ArgumentNullException.ThrowIfNull(start);
        return CapturedFrames < start.CapturedFrames || RefusedFrames < start.RefusedFrames
            || SilentSamples < start.SilentSamples || Stalls < start.Stalls
            || EmptyWakes < start.EmptyWakes || Errors < start.Errors || Gaps < start.Gaps
            || BedPeriods < start.BedPeriods || BedWantedSamples < start.BedWantedSamples
            || BedMissingSamples < start.BedMissingSamples || BedEmptyPeriods < start.BedEmptyPeriods
            || LatchedSamples < start.LatchedSamples;
    }

    /// <summary>
    /// Per-field difference from start; check IsBelow first, since a restart in between makes these
    /// deltas negative or short. LastErrorHr is taken from this reading, not differenced.
    /// </summary>
    public LegFlow Since(LegFlow start)
    {
        ArgumentNullException.ThrowIfNull(start);
        return new LegFlow
        {
            CapturedFrames = CapturedFrames - start.CapturedFrames,
            RefusedFrames = RefusedFrames - start.RefusedFrames,
            SilentSamples = SilentSamples - start.SilentSamples,
            Stalls = Stalls - start.Stalls,
            EmptyWakes = EmptyWakes - start.EmptyWakes,
            Errors = Errors - start.Errors,
            LastErrorHr = LastErrorHr,
            Gaps = Gaps - start.Gaps,
            BedPeriods = BedPeriods - start.BedPeriods,
            BedWantedSamples = BedWantedSamples - start.BedWantedSamples,
            BedMissingSamples = BedMissingSamples - start.BedMissingSamples,
            BedEmptyPeriods = BedEmptyPeriods - start.BedEmptyPeriods,
            LatchedSamples = LatchedSamples - start.LatchedSamples
        };
    }
}

/// <summary>
/// The running counts one leg keeps, and the snapshot they are read as.
/// </summary>
/// <remarks>
/// Counts are written by the task that owns the leg and read by whoever asks, so the fields
/// are plain longs under <see cref="Interlocked"/> rather than a lock around the capture loop.
/// </remarks>
internal sealed class LegFlowTally
{
    private long _captured;
    private long _silent;
    private long _stalls;
    private long _emptyWakes;
    private long _errors;
    private int _lastErrorHr;
    private long _gaps;
    private long _bedPeriods;
    private long _bedWanted;
    private long _bedMissing;
    private long _bedEmpty;
    private long _latched;

    internal void NoteCaptured() => _ = Interlocked.Increment(ref _captured);

    /// <summary>
    /// Adds a count of samples, unlike the frame and period counters that step by one.
    /// </summary>
    internal void NoteSilent(int samples) => _ = Interlocked.Add(ref _silent, samples);

    internal void NoteStall() => _ = Interlocked.Increment(ref _stalls);

    internal void NoteEmptyWake() => _ = Interlocked.Increment(ref _emptyWakes);

    internal void NoteError(int hr)
    {
        _ = Interlocked.Increment(ref _errors);
        // Written after the increment, so a reader may briefly see the new count with the previous
        // code.
        Volatile.Write(ref _lastErrorHr, hr);
    }

    internal void NoteGap() => _ = Interlocked.Increment(ref _gaps);

    internal void NoteBed(int wanted, int got)
    {
        _ = Interlocked.Increment(ref _bedPeriods);
        _ = Interlocked.Add(ref _bedWanted, wanted);
        if (got < wanted)
        {
            // Negative got is treated as zero so it can never count more than wanted as missing.
            _ = Interlocked.Add(ref _bedMissing, wanted - Math.Max(got, 0));
        }

        if (got <= 0)
        {
            _ = Interlocked.Increment(ref _bedEmpty);
        }
    }

    internal void NoteLatched(int samples) => _ = Interlocked.Add(ref _latched, samples);

    /// <summary>
    /// Refused frames are not tallied here; the caller passes the buffer's own count.
    /// </summary>
    internal LegFlow Snapshot(long refused) => new()
    {
        CapturedFrames = Interlocked.Read(ref _captured),
        RefusedFrames = refused,
        SilentSamples = Interlocked.Read(ref _silent),
        Stalls = Interlocked.Read(ref _stalls),
        EmptyWakes = Interlocked.Read(ref _emptyWakes),
        Errors = Interlocked.Read(ref _errors),
        LastErrorHr = Volatile.Read(ref _lastErrorHr),
        Gaps = Interlocked.Read(ref _gaps),
        BedPeriods = Interlocked.Read(ref _bedPeriods),
        BedWantedSamples = Interlocked.Read(ref _bedWanted),
        BedMissingSamples = Interlocked.Read(ref _bedMissing),
        BedEmptyPeriods = Interlocked.Read(ref _bedEmpty),
        LatchedSamples = Interlocked.Read(ref _latched)
    };
}
