/*
 * Checks the DSP stages against sine tones: the 48k-to-16k decimator and Upsampler both pass the
 * voice band and stop what would fold into it, TimeStretcher leaves audio unchanged at rate 1 and
 * keeps pitch while stretching, and OpusFramer emits only whole frames. Peaks are measured only
 * after the first two blocks, so filter warm-up does not count.
 */
using Zenralix.Audio;

namespace Zenralix.Tests.Audio;

public sealed class DspTests
{
    private static float[] Sine(double hz, int rate, int count, double amplitude = 0.5) =>
        Enumerable.Range(0, count).Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    /// <summary>
    /// The same tone as 16-bit samples, converted through PcmConvert.ToSample.
    /// </summary>
    private static short[] Pcm(double hz, int rate, int count) =>
        Sine(hz, rate, count).Select(PcmConvert.ToSample).ToArray();

    /// <summary>Peak of the capture path's 16 kHz output for a tone, past the filter's warm-up.</summary>
    private static double DecimatedPeak(double hz)
    {
        // Each 480-sample 10 ms block at 48 kHz becomes 160 samples at 16 kHz; the peak is scaled
        // back to full scale by dividing by 32 768.
        var decimator = new Decimator48kTo16k(480);
        var input = Sine(hz, 48_000, 480 * 20);
        var output = new short[160];
        var peak = 0;
        for (var block = 0; block < 20; block++)
        {
            decimator.Process(input.AsSpan(block * 480, 480), output);
            if (block > 1) peak = Math.Max(peak, output.Max(s => Math.Abs((int)s)));
        }

        return peak / 32_768.0;
    }

    [Fact]
    public void The_decimator_keeps_the_voice_band_and_removes_what_would_fold_into_it()
    {
        Assert.Equal(0.5, DecimatedPeak(1_000), 1);
        // 12 kHz is above 8 kHz, the highest frequency 16 kHz can hold, so anything left of it
        // would be folded in.
        Assert.True(DecimatedPeak(12_000) < 0.005);
    }

    [Fact]
    public void The_upsampler_triples_16k_speech_to_48k_at_the_same_level()
    {
        var upsampler = new Upsampler(16_000, 48_000);
        // MaxOutput(1600) sizes the buffer; only the first 480 samples, one block's worth, are
        // used for the peak.
        var output = new float[upsampler.MaxOutput(1_600)];
        var produced = 0;
        var peak = 0f;
        for (var block = 0; block < 10; block++)
        {
            produced += upsampler.Process(Pcm(1_000, 16_000, 160), output);
            if (block > 1) peak = Math.Max(peak, output.Take(480).Max(Math.Abs));
        }

        Assert.True(upsampler.IsFiltered);
        // Ten blocks of 160 input samples, tripled to 480 each, give 4 800.
        Assert.Equal(4_800, produced);
        Assert.Equal(0.5, peak, 1);
    }

    [Fact]
    public void An_integer_downsample_removes_what_would_fold_into_the_lower_band()
    {
        // The same class run downward; 12 kHz again lies above the 8 kHz limit of the lower rate.
        var downsampler = new Upsampler(48_000, 16_000);
        var output = new float[downsampler.MaxOutput(480)];
        var peak = 0f;
        for (var block = 0; block < 10; block++)
        {
            var produced = downsampler.Process(Pcm(12_000, 48_000, 480), output);
            if (block > 1) peak = Math.Max(peak, output.Take(produced).Max(Math.Abs));
        }

        Assert.True(downsampler.IsFiltered);
        Assert.True(peak < 0.1, $"12 kHz folded in at {peak}");
    }

    [Fact]
    public void The_stretcher_passes_audio_untouched_at_rate_one()
    {
        var stretcher = new TimeStretcher(480);
        var input = Sine(300, 48_000, 480);
        stretcher.Write(input);
        var output = new float[480];
        stretcher.Read(output, 1.0);
        Assert.Equal(input, output);
    }

    [Fact]
    public void Stretched_periods_consume_input_at_the_rate_and_keep_the_pitch()
    {
        // The ring holds 200 000 samples of a 300 Hz tone, and 200 periods of 480 give 96 000
        // output samples, so about 110 400 should be consumed.
        const double Rate = 1.15;
        var stretcher = new TimeStretcher(480);
        var ring = new AudioRing(1 << 19, 1 << 19);
        ring.Write(Sine(300, 48_000, 200_000));
        var staging = new float[stretcher.InputCapacity];
        var output = new List<float>();
        var mono = new float[480];
        var drain = false;
        for (var period = 0; period < 200; period++)
        {
            WasapiAudioHost.FillPeriod(stretcher, ring, mono, staging, Rate, ref drain);
            output.AddRange(mono);
        }

        // Samples still held in the stretcher's input count as not consumed.
        var consumed = 200_000 - ring.Count - stretcher.InputCount;
        Assert.InRange(consumed / (double)output.Count, Rate - 0.02, Rate + 0.02);
        // Upward zero crossings per second of output track the frequency, so a tone that keeps its
        // pitch shows about 300.
        var crossings = Enumerable.Range(1, output.Count - 1).Count(i => output[i - 1] < 0 && output[i] >= 0);
        Assert.InRange(crossings * 48_000.0 / output.Count, 297, 303);
    }

    [Fact]
    public void The_opus_framer_hands_on_only_whole_20ms_frames_at_48k()
    {
        // Each 160 samples at 16 kHz becomes 480 at 48 kHz; 101 writes give 48 480 samples, which
        // is 50 whole frames of 960 with 480 left pending.
        var framer = new OpusFramer(16_000, 48_000);
        var frames = 0;
        for (var i = 0; i < 101; i++)
            framer.Write(Pcm(440, 16_000, 160), frame => { Assert.Equal(OpusFramer.FrameSamples, frame.Length); frames++; });

        Assert.Equal(50, frames);
        Assert.Equal(480, framer.Pending);
    }
}
