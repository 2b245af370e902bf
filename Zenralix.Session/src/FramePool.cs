namespace Zenralix.Session;

/// <summary>
/// Fixed pool of frame-sized PCM buffers for the translation path.
/// </summary>
/// <remarks>
/// <para>
/// This pool never allocates after construction and never blocks: a caller that finds nothing free is told so and
/// must drop.
/// </para>
/// <para>
/// Slots carry a generation, so a buffer that is reclaimed and handed out again is distinguishable from the one its old
/// holder still references.
/// </para>
/// </remarks>
internal sealed class FramePool
{
    private const int GenerationBits = 32;
    private const long GenerationMask = 0xFFFFFFFFL;

    private readonly short[][] _buffers;
    /// <summary>
    /// Even means free and odd means held; rent and return each add one, so the value is also the
    /// slot's generation. Overflow keeps the alternation, since int.MaxValue is odd and wraps to an
    /// even value.
    /// </summary>
    private readonly int[] _state;
    private int _next;
    private long _exhausted;
    private long _staleReturns;

    public FramePool(int slots, int frameSamples)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(slots, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(frameSamples, 1);
        _buffers = new short[slots][];
        _state = new int[slots];
        for (int i = 0; i < slots; i++) _buffers[i] = new short[frameSamples];
    }

    public int Slots => _buffers.Length;

    /// <summary>
    /// Index of the slot a lease belongs to, without touching it, or -1 when the lease is -1.
    /// </summary>
    public static int SlotOf(long lease) => lease >= 0 ? (int)(lease >> GenerationBits) : -1;

    /// <summary>
    /// The state is zero-extended, so a lease is never negative and -1 can mean nothing was rented.
    /// Example: slot 2 with state 5 gives 0x2_0000_0005.
    /// </summary>
    internal static long EncodeLease(int slot, int state) => ((long)slot << GenerationBits) | (uint)state;
    internal static bool MatchesLease(long lease, int state) => (lease & GenerationMask) == (uint)state;

    /// <summary>
    /// Times a rent found every slot busy.
    /// </summary>
    public long Exhausted => Interlocked.Read(ref _exhausted);

    /// <summary>
    /// Slots currently held, counted across the whole pool.
    /// </summary>
    public int InFlight
    {
        get
        {
            int busy = 0;
            for (int i = 0; i < _state.Length; i++)
                if ((Volatile.Read(ref _state[i]) & 1) == 1) busy++;
            return busy;
        }
    }

    /// <summary>
    /// Rents a free buffer of at least <paramref name="samples"/> samples, or returns -1 when none is free.
    ///
    /// Rental is a CAS on the slot's state, so two callers cannot receive the same slot and a return only succeeds
    /// against the generation it was issued under.
    /// </summary>
    public long TryRent(int samples, out short[] buffer)
    {
        // All buffers share one length; a request longer than a frame counts as exhaustion.
        if (samples <= _buffers[0].Length)
        {
            // _next only spreads rents across slots; ownership is decided by the CAS alone.
            int start = Volatile.Read(ref _next);
            for (int n = 0; n < _state.Length; n++)
            {
                int i = start + n;
                if (i >= _state.Length) i -= _state.Length;
                int s = Volatile.Read(ref _state[i]);
                // The CAS expects the exact state read, so a slot rented and returned in between
                // fails it and the scan moves on.
                if ((s & 1) == 0 && Interlocked.CompareExchange(ref _state[i], s + 1, s) == s)
                {
                    Volatile.Write(ref _next, i + 1 >= _state.Length ? 0 : i + 1);
                    buffer = _buffers[i];
                    return EncodeLease(i, s + 1);
                }
            }
        }
        Interlocked.Increment(ref _exhausted);
        buffer = null!;
        return -1;
    }

    /// <summary>Returns a buffer. Safe to call with -1 (nothing was taken) or with a stale lease, which is a no-op.</summary>
    public void Return(long lease)
    {
        if (lease < 0) return;
        int i = (int)(lease >> GenerationBits);
        // A lease naming a slot past this pool is ignored without being counted.
        if (i >= _state.Length) return;
        int s = Volatile.Read(ref _state[i]);
        if (!MatchesLease(lease, s) || (s & 1) == 0)
        {
            Interlocked.Increment(ref _staleReturns);
            return;
        }
        // Of two concurrent returns of one lease only one CAS succeeds; the other is dropped
        // without counting.
        Interlocked.CompareExchange(ref _state[i], s + 1, s);
    }

    /// <summary>Counts returns that did not name a live lease.</summary>
    public long StaleReturns => Interlocked.Read(ref _staleReturns);
}
