/*
 * Converts PCM to the output rate and cuts it into 960-sample frames for a callback. Write
 * upsamples into a reusable float scratch buffer and turns each sample back into a 16-bit value.
 * It collects these in a pending buffer, and any partial frame waits there for the next call.
 * Reset drops that partial frame and restarts the upsampler.
 */
namespace Zenralix.Audio;

/// <summary>
/// Upsamples to the output rate and gives the encoder frames it will accept.
/// </summary>
public sealed class OpusFramer(int inputRate, int outputRate)
{
    public const int FrameSamples = 960;

    private readonly Upsampler _upsampler = new(inputRate, outputRate);
    private readonly short[] _pending = new short[FrameSamples];
    private float[] _scratch = new float[FrameSamples * 4];
    private int _pendingCount;

    public long SamplesIn { get; private set; }
    public long SamplesOut { get; private set; }

    /// <summary>Samples held back until a full frame has accumulated.</summary>
    public int Pending => _pendingCount;

    public void Write(ReadOnlySpan<short> pcm, Action<ReadOnlyMemory<short>> onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        if (pcm.IsEmpty)
        {
            return;
        }

        SamplesIn += pcm.Length;
        var capacity = _upsampler.MaxOutput(pcm.Length);
        if (_scratch.Length < capacity)
        {
            _scratch = new float[capacity];
        }

        var produced = _upsampler.Process(pcm, _scratch);
        for (var i = 0; i < produced; i++)
        {
            // Scales floats to 16-bit, clamping overshoot: 1.2f gives 39320, stored as 32767.
            _pending[_pendingCount++] = (short)Math.Clamp(_scratch[i] * 32767f, short.MinValue, short.MaxValue);
            if (_pendingCount == FrameSamples)
            {
                // This memory aliases _pending, which the next samples overwrite, so a callback
                // that keeps a frame must copy it.
                onFrame(_pending.AsMemory(0, FrameSamples));
                SamplesOut += FrameSamples;
                _pendingCount = 0;
            }
        }
    }

    public void Reset()
    {
        _pendingCount = 0;
        _upsampler.Reset();
    }
}
