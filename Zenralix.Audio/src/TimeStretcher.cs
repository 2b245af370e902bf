namespace Zenralix.Audio;

/// <summary>
/// Stretches an audio stream in time without altering its pitch, by overlap-add of windowed
/// frames whose joins are placed where the signal lines up best.
/// </summary>
/// <remarks>
/// <para>
/// It works on a fixed 1 024-sample Hann-windowed frame and emits one 512-sample hop at a
/// time. At a rate at or below one the input passes straight through.
/// </para>
/// <para>
/// Each join takes the candidate offset, within <see cref="Search"/> samples either side of
/// where the rate asks for it, that maximises the correlation between the held tail and the
/// candidate head, scored at a stride of four samples.
/// </para>
/// </remarks>
public sealed class TimeStretcher
{
    private const int Frame = 1024;
    private const int Hop = Frame / 2;

    /// <summary>
    /// How far either side of the ideal offset the search looks.
    /// </summary>
    private const int Search = 256;

    /// <summary>
    /// Worked example: 1,024 + 512 + 256 = 1,792 samples must be held before a hop is built, enough
    /// for a frame at the furthest searched offset.
    /// </summary>
    private const int Lookahead = Frame + Hop + Search;

    private readonly float[] _input;
    private readonly float[] _output;
    private int _inputCount;
    private int _outputCount;
    private int _outputRead;
    private bool _primed;
    private double _idealOffset;
    private readonly float[] _window = new float[Frame];
    private readonly float[] _tail = new float[Hop];

    /// <param name="maxOutputPerCall">
    /// The most output a single <see cref="Read"/> will be asked for. The output buffer holds
    /// this and two frames besides.
    /// </param>
    public TimeStretcher(int maxOutputPerCall)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxOutputPerCall, 1);
        // The input buffer holds the lookahead, twice the largest output call, and a frame.
        _input = new float[Lookahead + (maxOutputPerCall * 2) + Frame];
        _output = new float[maxOutputPerCall + Frame + Frame];
        for (var i = 0; i < Frame; i++) _window[i] = 0.5f - (0.5f * MathF.Cos(2 * MathF.PI * i / (Frame - 1)));
    }

    /// <summary>The most input one call can buffer, for asserting it was never exceeded.</summary>
    public int InputCapacity => _input.Length;

    /// <summary>The input samples currently held, which is what the overflow guard measures.</summary>
    public int InputCount => _inputCount;

    /// <summary>
    /// Samples held in this stretcher, counting both the input not yet stretched and the
    /// output not yet read.
    /// </summary>
    public int HeldSamples => _inputCount + Available;

    /// <summary>
    /// Drains what has already been resolved into output, then the input not yet stretched,
    /// and restarts the search for the next join.
    /// </summary>
    public int DrainInto(Span<float> output)
    {
        var copied = 0;

        var fromOutput = Math.Min(Available, output.Length);
        if (fromOutput > 0)
        {
            _output.AsSpan(_outputRead, fromOutput).CopyTo(output);
            _outputRead += fromOutput;
            copied += fromOutput;
        }

        var fromInput = Math.Min(output.Length - copied, _inputCount);
        if (fromInput > 0)
        {
            _input.AsSpan(0, fromInput).CopyTo(output[copied..]);
            _input.AsSpan(fromInput, _inputCount - fromInput).CopyTo(_input);
            _inputCount -= fromInput;
            copied += fromInput;
        }

        // After a drain the held tail no longer joins onto anything, so the next hop starts fresh.
        _primed = false;
        _idealOffset = 0;
        Compact();
        return copied;
    }

    /// <summary>
    /// How much more to feed before producing <paramref name="outputCount"/> output at
    /// <paramref name="rate"/>, including the lookahead a frame needs, capped at the room left
    /// in the input buffer.
    /// </summary>
    public int InputWanted(int outputCount, double rate)
    {
        // Worked example: 480 output at a rate of 1.5 with nothing held gives 720 + 1,792 = 2,512
        // wanted, capped by the room that is free.
        var needed = (int)Math.Ceiling(outputCount * rate) + Lookahead;
        return Math.Max(0, Math.Min(needed - _inputCount, _input.Length - _inputCount));
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        // Input beyond the buffer's room is dropped without error. InputWanted is what keeps
        // writes within it.
        var accepted = Math.Min(samples.Length, _input.Length - _inputCount);
        if (accepted <= 0) return;
        samples[..accepted].CopyTo(_input.AsSpan(_inputCount));
        _inputCount += accepted;
    }

    /// <summary>Produces output, stretching time by <paramref name="rate"/>.</summary>
    public void Read(Span<float> output, double rate)
    {
        // The small margin above 1 sends rates that are effectively 1 through unchanged. Rates
        // below 1 are passed through too, never slowed down.
        if (rate <= 1.0001)
        {
            PassThrough(output);
            return;
        }

        while (Available < output.Length && TryBuildFrame(rate)) { }

        var fromQueue = Math.Min(Available, output.Length);
        _output.AsSpan(_outputRead, fromQueue).CopyTo(output);
        _outputRead += fromQueue;

        // Any shortfall is filled with silence, so a read always fills the whole span.
        if (fromQueue < output.Length) output[fromQueue..].Clear();
        Compact();
    }

    public void Reset()
    {
        // The tail is not cleared, but with priming reset it is never read before it is rewritten.
        _inputCount = 0;
        _outputCount = 0;
        _outputRead = 0;
        _primed = false;
        _idealOffset = 0;
    }

    private int Available => _outputCount - _outputRead;

    private void PassThrough(Span<float> output)
    {
        var fromQueue = Math.Min(Available, output.Length);
        if (fromQueue > 0)
        {
            _output.AsSpan(_outputRead, fromQueue).CopyTo(output);
            _outputRead += fromQueue;
        }

        var remaining = output.Length - fromQueue;
        var take = Math.Min(remaining, _inputCount);
        if (take > 0)
        {
            _input.AsSpan(0, take).CopyTo(output[fromQueue..]);
            _input.AsSpan(take, _inputCount - take).CopyTo(_input);
            _inputCount -= take;
            // Consuming input directly breaks the overlap with the held tail, so the next
            // stretched hop starts unprimed.
            _primed = false;
            _idealOffset = 0;
        }

        if (take < remaining) output[(fromQueue + take)..].Clear();
        Compact();
    }

    /// <summary>
    /// Emits one hop of output and consumes the input up to the end of it, or declines if
    /// there is not enough input or output room to do that.
    /// </summary>
    private bool TryBuildFrame(double rate)
    {
        if (_inputCount < Lookahead) return false;
        // The output buffer holds the largest read plus two frames, and this guard stops a hop
        // from overrunning it.
        if (_outputCount + Hop > _output.Length) return false;

        // The first hop after priming is reset starts at offset 0, because there is no tail yet to
        // match against.
        var offset = _primed ? FindBestOffset((int)Math.Round(_idealOffset)) : 0;

        // The frame's own tail is held back to overlap the next one.
        for (var n = 0; n < Hop; n++)
        {
            var current = _input[offset + n] * _window[n];
            // Unprimed output is the raw input with no window, since there is no held tail to
            // cross-fade with.
            _output[_outputCount + n] = _primed ? _tail[n] + current : _input[offset + n];
        }
        _outputCount += Hop;

        // The Hann halves sum to about 1, so this tail plus the next frame's windowed head keeps
        // the level across the join.
        for (var n = 0; n < Hop; n++) _tail[n] = _input[offset + Hop + n] * _window[Hop + n];

        var consumed = offset + Hop;

        // What the rate asked for less what was consumed carries into the next hop's search.
        _idealOffset += (Hop * rate) - consumed;

        // Consumed input is shifted out, so index 0 becomes the input the held tail came from.
        // That is what FindBestOffset correlates against.
        _input.AsSpan(consumed, _inputCount - consumed).CopyTo(_input);
        _inputCount -= consumed;
        _primed = true;
        return true;
    }

    /// <summary>Finds where the next frame's head overlaps the last one's tail best.</summary>
    /// <remarks>
    /// Scored at a stride of four samples rather than all of them, to keep the search cheap.
    /// </remarks>
    private int FindBestOffset(int ideal)
    {
        var first = Math.Max(0, ideal - Search);
        // The upper bound keeps the whole candidate frame inside the held input.
        var last = Math.Min(ideal + Search, _inputCount - Frame - 1);
        // When the range collapses, the ideal offset is clamped into the same valid range.
        if (last <= first) return Math.Clamp(ideal, 0, Math.Max(0, _inputCount - Frame - 1));

        var best = first;
        var bestScore = float.NegativeInfinity;
        for (var candidate = first; candidate <= last; candidate++)
        {
            var score = 0f;
            for (var n = 0; n < Hop; n += 4) score += _input[n] * _input[candidate + n];
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    private void Compact()
    {
        if (_outputRead == 0) return;

        var remaining = _outputCount - _outputRead;
        // Unread output is moved to the front so later hops have room at the end.
        if (remaining > 0) _output.AsSpan(_outputRead, remaining).CopyTo(_output);
        _outputCount = remaining;
        _outputRead = 0;
    }
}
