namespace Zenralix.Audio;

/// <summary>
/// Converts a 48 kHz float feed to 16 kHz PCM16.
///
/// <para>
/// Naive decimation would fold everything above 8 kHz down into the voice band. A
/// 63-tap Blackman-windowed FIR anti-aliases at 7.2 kHz first, then every third sample is kept.
/// </para>
/// </summary>
public sealed class Decimator48kTo16k
{
    private const int Taps = 63;
    private const int Decimation = 3;
    private const double CutoffHz = 7200;
    private const double InputRate = 48_000;
    private readonly float[] _kernel = new float[Taps];
    private readonly float[] _work;
    private readonly int _blockSamples;

    public Decimator48kTo16k(int blockSamples)
    {
        // Blocks must hold at least one output sample and divide evenly by 3, so every block
        // yields exactly blockSamples/3 outputs and the decimation phase never carries across
        // blocks.
        ArgumentOutOfRangeException.ThrowIfLessThan(blockSamples, Decimation);
        if (blockSamples % Decimation != 0)
            throw new ArgumentException($"Block must be a multiple of {Decimation} at 48 kHz.", nameof(blockSamples));
        _blockSamples = blockSamples;
        // Window = Taps-1 (62) carried history + this block.
        _work = new float[62 + blockSamples];
        BuildKernel(_kernel);
    }

    /// <summary>Output samples for one input block.</summary>
    public int OutputSamples => _blockSamples / Decimation;

    /// <summary>
    /// Clears the carried history so the next block starts from silence. The kernel is left as is.
    /// </summary>
    public void Reset() => Array.Clear(_work);

    /// <summary>Consume <paramref name="input"/> (exactly one block) into <paramref name="output"/> (<see cref="OutputSamples"/> samples).</summary>
    public int Process(ReadOnlySpan<float> input, Span<short> output)
    {
        // The window holds the last 62 inputs, oldest first, newest last, copied in front of
        // each block.
        input.CopyTo(_work.AsSpan(62));
        ReadOnlySpan<float> k = _kernel;
        ReadOnlySpan<float> w = _work;
        int n = OutputSamples;
        for (int i = 0; i < n; i++)
        {
            // Output i is the block's sample 3i, so it convolves with the window that ends at
            // it. The kernel runs high-tap-first against that window.
            int c = 62 + i * Decimation;
            // Output i centres on window index 62+3i, and taps reach back to 62+3i-62 = 3i, which
            // is never negative, so the first output reads only carried history and block data.
            float acc = 0;
            for (int t = 0; t < Taps; t++)
                acc += k[t] * w[c - t];
            output[i] = PcmConvert.ToSample(acc);
        }
        // Keeps the newest 62 inputs for the next block. With a 480-sample block this copies
        // work[480..541], the last 62 of the 542-slot window.
        w.Slice(_blockSamples, 62).CopyTo(_work.AsSpan(0));
        return n;
    }

    private static void BuildKernel(Span<float> kernel)
    {
        // Normalized cutoff: 7200/48000 = 0.15 cycles per sample, which sits under the 8 kHz
        // (0.1667) output Nyquist.
        double fc = CutoffHz / InputRate;
        double sum = 0;
        Span<double> tmp = stackalloc double[Taps];
        for (int i = 0; i < Taps; i++)
        {
            int m = i - Taps / 2;
            // At the centre tap the sinc limit is 2*fc, which avoids a 0/0 division.
            double sinc = m == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * m) / (Math.PI * m);
            // Blackman window across the 63 taps.
            double w = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (Taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (Taps - 1));
            tmp[i] = sinc * w;
            sum += tmp[i];
        }
        for (int i = 0; i < Taps; i++) kernel[i] = (float)(tmp[i] / sum); // unity DC gain
    }
}

/// <summary>
/// Rate conversion from PCM16 at one rate to float samples at another.
///
/// <para>
/// Where the reduced rate ratio needs at most 512 phases, a polyphase Blackman-windowed sinc
/// with the cutoff pulled 10% under the lower Nyquist is used, so the downsample step is
/// attenuated rather than folded. Otherwise the converter falls back to linear interpolation.
/// </para>
/// </summary>
public sealed class Upsampler
{
    private const int TapsPerPhase = 16;
    private const int MaxPhases = 512;
    private const double CutoffFraction = 0.9; // of the lower Nyquist

    private readonly double _step;
    private readonly float[] _kernel;
    private readonly float[] _history;
    private float[] _work;
    private readonly int _phases, _decimate;
    private int _phase, _base;
    private double _position;
    private float _previous;

    public Upsampler(int inputRate, int outputRate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(inputRate, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputRate, 1);
        InputRate = inputRate;
        OutputRate = outputRate;
        _step = (double)inputRate / outputRate;

        int g = Gcd(inputRate, outputRate);
        int phases = outputRate / g, decimate = inputRate / g;
        _history = new float[TapsPerPhase - 1];
        _work = new float[_history.Length + 1024];
        // Equal rates, and any ratio over 512 phases, leave the kernel null and use the linear
        // path. Integer decimation (phases 1) is filtered too, so its downsample step does not
        // fold. Example: 16000→48000 reduces to phases 3, decimate 1.
        if ((phases > 1 || decimate > 1) && phases <= MaxPhases)
        {
            _phases = phases;
            _decimate = decimate;
            _kernel = BuildPolyphase(phases, decimate);
        }
    }

    public int InputRate { get; }
    public int OutputRate { get; }
    public bool IsFiltered => _kernel != null;

    /// <summary>Upper bound on output for <paramref name="inputSamples"/> input.</summary>
    public int MaxOutput(int inputSamples) => (int)Math.Ceiling((inputSamples + 1) / _step) + 1;

    public void Reset()
    {
        _position = 0;
        _previous = 0;
        _phase = 0;
        _base = 0;
        Array.Clear(_history);
    }

    public int Process(ReadOnlySpan<short> input, Span<float> output)
    {
        // Returning early here also protects ProcessLinear, whose input[last] read would fail on
        // an empty span.
        if (input.Length == 0) return 0;
        return _kernel != null ? ProcessPolyphase(input, output) : ProcessLinear(input, output);
    }

    // Each output: dot the current 16-tap phase against the 16 newest inputs, then step the
    // phase by the decimation, advancing the input base on each wrap. The window keeps its
    // newest sample at the end.
    private int ProcessPolyphase(ReadOnlySpan<short> input, Span<float> output)
    {
        int h = _history.Length, total = h + input.Length;
        // Grows the scratch buffer when a block is larger than the one the previous buffer was
        // sized for. It never shrinks.
        if (_work.Length < total) _work = new float[total];
        Span<float> window = _work.AsSpan(0, total);
        _history.CopyTo(window);
        for (int i = 0; i < input.Length; i++) window[h + i] = input[i] * PcmConvert.ToFloatScale;

        var kernel = _kernel;
        int count = 0;
        while (_base < input.Length && count < output.Length)
        {
            int c = h + _base, k = _phase * TapsPerPhase;
            float acc = 0;
            for (int t = 0; t < TapsPerPhase; t++)
                acc += kernel[k + t] * window[c - t];
            output[count++] = acc;

            _phase += _decimate;
            // Each time the phase wraps past P, the input base moves one sample ahead. Example:
            // with P=3 and D=1, the base advances once for every third output.
            while (_phase >= _phases) { _phase -= _phases; _base++; }
        }

        // Carries the base over into the next block's coordinates. It stays non-negative because
        // the loop left the base at or past the input length.
        if (_base >= input.Length) _base -= input.Length;
        else { _base = 0; _phase = 0; } // output filled before the block was consumed; restart the clock

        // Keeps the newest 15 samples so the 16-tap dot product at the next block's base 0 has a
        // full left context.
        window.Slice(total - h).CopyTo(_history);
        return count;
    }

    // The fallback where no table is built: interpolate between neighbours with the last
    // sample of the previous block standing in at the left edge.
    private int ProcessLinear(ReadOnlySpan<short> input, Span<float> output)
    {
        double p = _position;
        int count = 0, last = input.Length - 1;
        while (p <= last && count < output.Length)
        {
            int i = (int)Math.Floor(p);
            float frac = (float)(p - i);
            // A negative index only comes from a carried position, and it refers to the previous
            // block's last sample.
            float a = i < 0 ? _previous : input[i] * PcmConvert.ToFloatScale;
            float b = i + 1 <= last ? input[i + 1] * PcmConvert.ToFloatScale : a;
            output[count++] = a + (b - a) * frac;
            p += _step;
        }
        _previous = input[last] * PcmConvert.ToFloatScale;
        // Rebases the position relative to the next block. The result is at least -1, which is why
        // the _previous sample is kept.
        _position = p - input.Length;
        return count;
    }

    private static float[] BuildPolyphase(int phases, int decimate)
    {
        int total = phases * TapsPerPhase;
        double center = (total - 1) / 2.0;
        // When this is an upsampler (ratio > 1) the cutoff stays just under the *input* Nyquist;
        // when it is a downsampler the cutoff must sit below the output Nyquist.
        double fc = CutoffFraction / (2.0 * Math.Max(phases, decimate));

        var proto = new double[total];
        for (int i = 0; i < total; i++)
        {
            double m = i - center;
            double sinc = m == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * m) / (Math.PI * m);
            double w = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (total - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (total - 1));
            proto[i] = sinc * w;
        }

        // Polyphase layout: phase p holds taps p, p+P, p+2P, ... so the fixed per-output stride
        // reads a contiguous 16-tap slice. Normalize each phase to unity DC gain.
        var poly = new float[total];
        for (int p = 0; p < phases; p++)
        {
            double sum = 0;
            for (int t = 0; t < TapsPerPhase; t++) sum += proto[p + t * phases];
            // If a phase's taps sum to almost zero, dividing by it would blow up the gains, so
            // that phase is left unnormalized.
            if (Math.Abs(sum) < 1e-12) sum = 1;
            for (int t = 0; t < TapsPerPhase; t++)
                poly[p * TapsPerPhase + t] = (float)(proto[p + t * phases] / sum);
        }
        return poly;
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0) { int t = b; b = a % b; a = t; }
        return a;
    }
}

public static class PcmConvert
{
    public const float ToFloatScale = 1f / 32_768;

    public static short ToSample(float value)
    {
        // Positive values scale by 32767 and negative values clamp at -32768, so full scale stays
        // symmetric. The cast truncates toward zero.
        float scaled = value * 32_767f;
        if (scaled >= 32_767f) return 32_767;
        if (scaled <= -32_768f) return -32_768;
        return (short)scaled;
    }

    public static void DownmixToMono(ReadOnlySpan<float> interleaved, int channels, Span<float> mono)
    {
        // For mono this copies mono.Length samples only, so the input must hold at least that
        // many.
        if (channels == 1) { interleaved[..mono.Length].CopyTo(mono); return; }
        float inv = 1f / channels;
        for (int i = 0; i < mono.Length; i++)
        {
            int b = i * channels;
            float sum = 0;
            for (int c = 0; c < channels; c++) sum += interleaved[b + c];
            mono[i] = sum * inv;
        }
    }

    public static void DownmixToMono(ReadOnlySpan<short> interleaved, int channels, Span<float> mono)
    {
        // This overload has no mono shortcut. With channels = 1 the result is the same after
        // scaling.
        for (int i = 0; i < mono.Length; i++)
        {
            int b = i * channels;
            float sum = 0f;
            for (int c = 0; c < channels; c++) sum += interleaved[b + c] * ToFloatScale;
            mono[i] = sum / channels;
        }
    }

    public static void SpreadToChannels(ReadOnlySpan<float> mono, int channels, Span<float> interleaved)
    {
        if (channels == 1) { mono.CopyTo(interleaved); return; }
        for (int i = 0; i < mono.Length; i++)
        {
            int b = i * channels;
            float v = mono[i];
            for (int c = 0; c < channels; c++) interleaved[b + c] = v;
        }
    }

    public static void SpreadToChannels(ReadOnlySpan<float> mono, int channels, Span<short> interleaved)
    {
        for (int i = 0; i < mono.Length; i++)
        {
            int b = i * channels;
            short s = ToSample(mono[i]);
            for (int c = 0; c < channels; c++) interleaved[b + c] = s;
        }
    }

    /// <summary>RMS of a PCM16 block, normalized to the 0–1 scale.</summary>
    public static double Rms(ReadOnlySpan<short> pcm)
    {
        if (pcm.Length == 0) return 0;
        double sum = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            // Divides by 32768, so a full-scale -32768 sample maps to exactly 1.0.
            double s = pcm[i] * (1.0 / 32768);
            sum += s * s;
        }
        return Math.Sqrt(sum / pcm.Length);
    }
}
