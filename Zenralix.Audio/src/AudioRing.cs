namespace Zenralix.Audio;

/// <summary>
/// A lock-free float ring between one producer and one reader. A flush can be asked for from any
/// thread but is applied by the reader at its next read, so the reader never sees its samples
/// change under it. The counters are what Health reports.
/// </summary>
internal sealed class AudioRing
{
    private readonly float[] _buffer;
    private readonly int _highWater;

    // Absolute sample positions: the producer owns _write, the reader owns _read. A flush moves
    // _flushTo up to the write position at the time it was asked for.
    private long _write;
    private long _read;
    private long _flushTo;

    private long _underruns;
    private long _overruns;
    private long _dropped;
    private long _flushed;

    /// <param name="capacity">Samples the ring can hold.</param>
    /// <param name="highWater">Most samples it will queue; a write that would go past it is refused.</param>
    public AudioRing(int capacity, int highWater)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _buffer = new float[capacity];
        _highWater = Math.Min(highWater, capacity);
    }

    /// <summary>Samples queued and not flushed.</summary>
    public int Count
    {
        get
        {
            // The start is read first: the write position read after it can only be further on.
            var start = Start;
            return (int)(Volatile.Read(ref _write) - start);
        }
    }

    /// <summary>Reads that found the ring dry while audio was wanted.</summary>
    public long Underruns => Interlocked.Read(ref _underruns);

    /// <summary>Writes refused because the ring was at its high-water mark.</summary>
    public long Overruns => Interlocked.Read(ref _overruns);

    /// <summary>Samples those refused writes carried.</summary>
    public long DroppedSamples => Interlocked.Read(ref _dropped);

    /// <summary>Samples discarded by flushes.</summary>
    public long FlushedSamples => Interlocked.Read(ref _flushed);

    private long Start => Math.Max(Volatile.Read(ref _read), Volatile.Read(ref _flushTo));

    public double DepthMilliseconds(int sampleRate) => sampleRate <= 0 ? 0 : Count * 1000.0 / sampleRate;

    /// <summary>Producer only. Queues the whole block, or refuses it whole when it would pass the high-water mark.</summary>
    public void Write(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
            return;

        var write = _write;
        // Room is also checked against the reader's own position, so a flush the reader has not
        // applied yet never lets a write overtake samples it may be copying.
        if (write + samples.Length - Start > _highWater
            || write + samples.Length - Volatile.Read(ref _read) > _buffer.Length)
        {
            Interlocked.Increment(ref _overruns);
            Interlocked.Add(ref _dropped, samples.Length);
            return;
        }

        var at = (int)(write % _buffer.Length);
        var first = Math.Min(samples.Length, _buffer.Length - at);
        samples[..first].CopyTo(_buffer.AsSpan(at));
        samples[first..].CopyTo(_buffer);
        Volatile.Write(ref _write, write + samples.Length);
    }

    /// <summary>
    /// Reader only. Applies any pending flush, then copies out up to <paramref name="destination"/>'s
    /// length; an empty span only applies the flush.
    /// </summary>
    public int ReadAvailable(Span<float> destination)
    {
        var read = _read;
        var flushTo = Volatile.Read(ref _flushTo);
        if (flushTo > read)
        {
            Interlocked.Add(ref _flushed, flushTo - read);
            read = flushTo;
            Volatile.Write(ref _read, read);
        }

        var count = (int)Math.Min(destination.Length, Volatile.Read(ref _write) - read);
        if (count <= 0)
            return 0;

        var at = (int)(read % _buffer.Length);
        var first = Math.Min(count, _buffer.Length - at);
        _buffer.AsSpan(at, first).CopyTo(destination);
        _buffer.AsSpan(0, count - first).CopyTo(destination[first..]);
        Volatile.Write(ref _read, read + count);
        return count;
    }

    /// <summary>Any thread. Everything written so far is dropped at the reader's next read.</summary>
    public void RequestFlush()
    {
        var target = Volatile.Read(ref _write);
        var current = Volatile.Read(ref _flushTo);
        while (current < target)
        {
            var seen = Interlocked.CompareExchange(ref _flushTo, target, current);
            if (seen == current)
                return;
            current = seen;
        }
    }

    public void NoteUnderrun() => Interlocked.Increment(ref _underruns);
}
