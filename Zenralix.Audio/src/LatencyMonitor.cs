using System.Diagnostics;
using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>
/// Measures how long each leg takes to answer, per call and per session.
/// </summary>
/// <remarks>
/// A measurement starts when speech begins after a quiet spell on a chunk that was carried to the
/// provider, and ends at the first provider audio that follows. The playback tail and the current
/// queue depth are added, so the figure is what the listener waits on.
/// </remarks>
public sealed class LatencyMonitor
{
    /// <summary>
    /// Histogram resolution: 256 buckets of 20 ms cover 0 to 5120 ms, and anything longer lands in
    /// the last bucket, so percentiles above about 5.1 s are clamped by the true maximum instead.
    /// </summary>
    private const double BucketMs = 20;
    private const int BucketCount = 256;
    /// <summary>
    /// Answers sooner than this are treated as unrelated to the onset and counted as unpaired
    /// rather than recorded.
    /// </summary>
    private const double MinPairingMs = 100;
    private const double MaxPairingMs = 8000;
    private const double QuietBeforeOnsetMs = 300;
    internal const double BurstGapMs = 400;
    /// <summary>
    /// Open and close thresholds differ so that a level hovering between 0.008 and 0.02 does not
    /// toggle speaking on every chunk.
    /// </summary>
    private const double SpeechOpenRms = 0.02;
    private const double SpeechCloseRms = 0.008;

    private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

    private readonly double _playbackTailMs;
    private readonly Func<Direction, double>? _queueDepthMs;
    private readonly double _maxPairingMs;
    private readonly Leg[] _legs = [new(), new()];

    public LatencyMonitor(double playbackTailMs, Func<Direction, double>? queueDepthMs = null) : this(
        playbackTailMs, queueDepthMs, MaxPairingMs)
    {
    }

    internal LatencyMonitor(double playbackTailMs, Func<Direction, double>? queueDepthMs, double maxPairingMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(playbackTailMs);
        // The pairing window must be wider than the minimum, or no answer could ever be recorded.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maxPairingMs, MinPairingMs);
        _playbackTailMs = playbackTailMs;
        _queueDepthMs = queueDepthMs;
        _maxPairingMs = maxPairingMs;
    }

    /// <summary>
    /// Called when a chunk is about to leave this leg for the provider. Arms a measurement only
    /// if the chunk carried speech, which is exactly when an answer is expected.
    /// </summary>
    public void MarkCarried(Direction direction) =>
        Volatile.Write(ref _legs[(int)direction].Carried, 1);

    /// <summary>
    /// Called once per forwarded chunk with its full-scale RMS. Speech that begins after a quiet
    /// spell, on a chunk that was carried, starts a measurement.
    /// </summary>
    public void MarkCaptured(Direction direction, double rms)
    {
        var leg = _legs[(int)direction];
        var now = Stopwatch.GetTimestamp();
        // The carried flag is consumed per chunk, so a mark only applies to the next captured
        // chunk on this leg.
        var carried = Volatile.Read(ref leg.Carried) != 0;
        Volatile.Write(ref leg.Carried, 0);
        // Expiry runs before onset detection so a stale onset is cleared and a new one can be
        // armed on this same chunk.
        ExpireUnanswered(leg, now);

        if (rms >= SpeechOpenRms)
        {
            if (leg.Speaking == 0)
            {
                leg.Speaking = 1;
                // A first-ever loud chunk (LastLoudTicks zero) counts as following silence;
                // otherwise at least 300 ms must have passed since the last loud chunk.
                if (carried && (leg.LastLoudTicks == 0 || (now - leg.LastLoudTicks) * MsPerTick >= QuietBeforeOnsetMs))
                {
                    // Only the first onset wins while one is pending; later speech does not move
                    // the start later.
                    _ = Interlocked.CompareExchange(ref leg.PendingOnsetTicks, now, 0);
                }
            }

            // Any chunk at or above the open threshold refreshes the loud time, even
            // mid-utterance.
            leg.LastLoudTicks = now;
            return;
        }

        // Levels between the two thresholds leave Speaking as it was.
        if (rms < SpeechCloseRms)
        {
            leg.Speaking = 0;
        }
    }

    /// <summary>
    /// Called for every chunk the provider sends on <paramref name="direction"/>. The first one
    /// after a quiet spell completes a pending measurement.
    /// </summary>
    public void MarkProviderAudio(Direction direction)
    {
        var leg = _legs[(int)direction];
        var now = Stopwatch.GetTimestamp();
        // The timestamp is updated even for chunks that close nothing, so a continuous stream
        // keeps extending its own burst.
        var previous = Interlocked.Exchange(ref leg.LastProviderTicks, now);

        // A render period arrives as several chunks, and only the first one closes a
        // measurement; the rest are noise.
        if (previous != 0 && (now - previous) * MsPerTick < BurstGapMs)
        {
            return;
        }

        var onset = Interlocked.Exchange(ref leg.PendingOnsetTicks, 0);
        if (onset == 0)
        {
            return;
        }

        // Example: with Stopwatch at 10 MHz, 4,500,000 ticks is 450 ms.
        var firstMs = (now - onset) * MsPerTick;
        if (firstMs < MinPairingMs || firstMs > _maxPairingMs)
        {
            CountUnpaired(leg);
            return;
        }

        var queueMs = _queueDepthMs?.Invoke(direction) ?? 0;
        // Recorded figure is reply delay plus playback tail plus queue depth, e.g. 450 + 60 + 40 =
        // 550 ms.
        Record(leg, firstMs + _playbackTailMs + queueMs);
    }

    /// <summary>Forgets a measurement in flight without touching the maximums.</summary>
    public void Reset(Direction direction)
    {
        var leg = _legs[(int)direction];
        ResetPairing(direction);
        leg.LastLoudTicks = 0;
        leg.Speaking = 0;
        // Written plainly; a concurrent MarkCarried may still land after this reset.
        leg.Carried = 0;
    }

    /// <summary>
    /// Forgets the measurement in flight but not whether this direction is speaking.
    /// </summary>
    public void ResetPairing(Direction direction)
    {
        var leg = _legs[(int)direction];
        _ = Interlocked.Exchange(ref leg.PendingOnsetTicks, 0);
        _ = Interlocked.Exchange(ref leg.LastProviderTicks, 0);
    }

    /// <summary>
    /// Starts a call's figures afresh. The session figures are never touched.
    /// </summary>
    public void BeginCall()
    {
        // Only the per-call arrays and counters are cleared; session Buckets, MaxTenths and
        // Unpaired keep accumulating.
        foreach (var leg in _legs)
        {
            for (var i = 0; i < BucketCount; i++)
            {
                _ = Interlocked.Exchange(ref leg.CallBuckets[i], 0);
            }
            _ = Interlocked.Exchange(ref leg.CallMaxTenths, 0);
            _ = Interlocked.Exchange(ref leg.CallUnpaired, 0);
        }
    }

    /// <summary>The session summary for one direction, or null if nothing has been measured.</summary>
    public LatencySummary? Summarise(Direction direction)
    {
        var leg = _legs[(int)direction];
        return SummaryOf(leg.Buckets, ref leg.MaxTenths, ref leg.Unpaired);
    }

    /// <summary>
    /// The summary for one direction since <see cref="BeginCall"/>, or null if nothing has been
    /// measured in this call.
    /// </summary>
    public LatencySummary? SummariseCall(Direction direction)
    {
        var leg = _legs[(int)direction];
        return SummaryOf(leg.CallBuckets, ref leg.CallMaxTenths, ref leg.CallUnpaired);
    }

    private static LatencySummary? SummaryOf(int[] buckets, ref long maxTenths, ref long unpairedCount)
    {
        var total = 0;
        for (var i = 0; i < BucketCount; i++)
        {
            total += Volatile.Read(ref buckets[i]);
        }

        var unpaired = Interlocked.Read(ref unpairedCount);
        // A summary appears when there are only unpaired turns; its percentiles then fall through
        // to the maximum, which is zero.
        if (total == 0 && unpaired == 0)
        {
            return null;
        }

        var max = Interlocked.Read(ref maxTenths) / 10.0;
        return new LatencySummary
        {
            Count = total,
            P50Ms = Percentile(buckets, total, 0.50, max),
            P95Ms = Percentile(buckets, total, 0.95, max),
            P99Ms = Percentile(buckets, total, 0.99, max),
            MaxMs = max,
            Unpaired = unpaired
        };
    }

    private static double Percentile(int[] buckets, int total, double fraction, double max)
    {
        // Nearest-rank: with 10 samples p95 targets the 10th, p50 the 5th.
        var target = (int)Math.Ceiling(fraction * total);
        var running = 0;
        for (var i = 0; i < BucketCount; i++)
        {
            running += Volatile.Read(ref buckets[i]);
            if (running >= target)
            {
                // The upper edge of the bucket, clamped to the true maximum so a p99 of 999 ms
                // cannot be reported above the 812 ms that was actually observed.
                return Math.Min((i + 1) * BucketMs, max);
            }
        }

        return max;
    }

    private void ExpireUnanswered(Leg leg, long now)
    {
        var onset = Interlocked.Read(ref leg.PendingOnsetTicks);
        // Nothing pending, or still inside the window: leave the onset for MarkProviderAudio.
        if (onset == 0 || (now - onset) * MsPerTick <= _maxPairingMs)
        {
            return;
        }

        // Only the thread that clears this exact onset goes on to count it, so a race with
        // MarkProviderAudio counts it at most once.
        if (Interlocked.CompareExchange(ref leg.PendingOnsetTicks, 0, onset) != onset)
        {
            return;
        }

        // An onset whose answer never came is a dropped turn, whether or not the chunk that finds
        // it expired was carried.
        if (Interlocked.Read(ref leg.LastProviderTicks) < onset)
        {
            CountUnpaired(leg);
        }
    }

    private static void CountUnpaired(Leg leg)
    {
        _ = Interlocked.Increment(ref leg.Unpaired);
        _ = Interlocked.Increment(ref leg.CallUnpaired);
    }

    private static void Record(Leg leg, double ms)
    {
        var bucket = (int)(ms / BucketMs);
        if (bucket < 0)
        {
            bucket = 0;
        }
        else if (bucket >= BucketCount)
        {
            bucket = BucketCount - 1;
        }

        _ = Interlocked.Increment(ref leg.Buckets[bucket]);
        _ = Interlocked.Increment(ref leg.CallBuckets[bucket]);

        // The maximum is kept in tenths of a millisecond as a long so it can be raised with
        // Interlocked; 812.37 ms becomes 8123.
        var tenths = (long)(ms * 10);
        RaiseMax(ref leg.MaxTenths, tenths);
        RaiseMax(ref leg.CallMaxTenths, tenths);
    }

    private static void RaiseMax(ref long max, long tenths)
    {
        // Compare-and-swap loop: retries with the value another thread wrote until ours is not
        // larger.
        var seen = Interlocked.Read(ref max);
        while (seen < tenths)
        {
            var witness = Interlocked.CompareExchange(ref max, tenths, seen);
            if (witness == seen)
            {
                break;
            }

            seen = witness;
        }
    }

    private sealed class Leg
    {
        public long PendingOnsetTicks;
        public long LastProviderTicks;
        public long MaxTenths;
        public long Unpaired;
        public long CallMaxTenths;
        public long CallUnpaired;
        public long LastLoudTicks;
        /// <summary>
        /// Speaking and LastLoudTicks are written without Interlocked and assume one capturing
        /// caller per leg.
        /// </summary>
        public int Speaking;
        public int Carried;

        public readonly int[] Buckets = new int[BucketCount];

        // Restarted by BeginCall.
        public readonly int[] CallBuckets = new int[BucketCount];
    }
}
