/*
 * Tests AudioRing's ordering across the wrap, whole-write refusal at the high-water mark, depth in
 * milliseconds and flushing, plus two static WasapiAudioHost steps that act on rings each render
 * period.
 */
using Zenralix.Audio;

namespace Zenralix.Tests.Audio;

public sealed class AudioRingTests
{
    private static float[] Ramp(int from, int count) => Enumerable.Range(from, count).Select(i => (float)i).ToArray();

    [Fact]
    public void Reads_come_back_in_order_across_the_wrap()
    {
        // Capacity 8: writing 6 and reading 4 leaves samples 4 and 5; the next 5 go into the last
        // two slots and wrap to the front, so 7 are queued.
        var ring = new AudioRing(capacity: 8, highWater: 8);
        var into = new float[8];
        ring.Write(Ramp(0, 6));
        Assert.Equal(4, ring.ReadAvailable(into.AsSpan(0, 4)));
        ring.Write(Ramp(6, 5));

        Assert.Equal(7, ring.Count);
        Assert.Equal(7, ring.ReadAvailable(into));
        // The read returns 4 to 10 in order, despite half of them sitting before the read
        // position.
        Assert.Equal(Ramp(4, 7), into[..7]);
        Assert.Equal(0, ring.Count);
    }

    [Fact]
    public void A_write_past_the_high_water_mark_is_refused_whole_and_counted()
    {
        // High water 4: with 3 queued, a 2-sample write would make 5, so all of it is refused. The
        // count stays 3, with one overrun and 2 dropped samples.
        var ring = new AudioRing(capacity: 16, highWater: 4);
        ring.Write(Ramp(0, 3));
        ring.Write(Ramp(3, 2));

        Assert.Equal(3, ring.Count);
        Assert.Equal(1, ring.Overruns);
        Assert.Equal(2, ring.DroppedSamples);
    }

    [Fact]
    public void Depth_is_what_is_queued_at_the_given_rate()
    {
        var ring = new AudioRing(capacity: 1024, highWater: 1024);
        ring.Write(new float[480]);
        // 480 samples at 48 kHz is 480 / 48 000 s, which is 10 ms.
        Assert.Equal(10, ring.DepthMilliseconds(48_000), 6);
    }

    [Fact]
    public void A_flush_is_applied_by_the_reader_and_spares_what_was_written_after_it()
    {
        var ring = new AudioRing(capacity: 16, highWater: 16);
        ring.Write(Ramp(0, 4));
        // The 4 samples written before the request are flushed and the 2 written after it survive;
        // FlushedSamples reports the 4.
        ring.RequestFlush();
        ring.Write(Ramp(100, 2));

        Assert.Equal(2, ring.Count);
        var into = new float[8];
        Assert.Equal(2, ring.ReadAvailable(into));
        Assert.Equal(Ramp(100, 2), into[..2]);
        Assert.Equal(4, ring.FlushedSamples);
    }

    [Fact]
    public void A_pass_through_change_flushes_both_rings_before_the_period()
    {
        var provider = new AudioRing(1024, 1024);
        var raw = new AudioRing(1024, 1024);
        provider.Write(new float[300]);
        raw.Write(new float[200]);
        // LastPassing 1 against passing 0 is a change of pass-through, which empties both rings:
        // 300 + 200 = 500 flushed samples.
        var ctx = new WasapiAudioHost.StreamContext { Leg = AudioLeg.HeadsetRender, DeviceId = "h", IsCapture = false, LastPassing = 1 };

        WasapiAudioHost.PrepareRingsForPeriod(ctx, provider, raw, passing: 0, playRaw: false);

        Assert.Equal(0, provider.Count + raw.Count);
        Assert.Equal(500, provider.FlushedSamples + raw.FlushedSamples);
    }

    [Fact]
    public void A_live_ring_running_dry_after_audio_counts_one_underrun()
    {
        var ring = new AudioRing(1024, 1024);
        var ctx = new WasapiAudioHost.StreamContext { Leg = AudioLeg.HeadsetRender, DeviceId = "h", IsCapture = false };
        var fed = new WasapiAudioHost.PeriodFill(Drained: 0, FromRing: 480, Wanted: true);
        var dry = new WasapiAudioHost.PeriodFill(Drained: 0, FromRing: 0, Wanted: true);

        // A period that got audio is no underrun; the first dry period after it counts one, and a
        // second dry period in a row does not count again.
        Assert.False(WasapiAudioHost.JudgeUnderrun(ctx, ring, fed, 480, live: true));
        Assert.True(WasapiAudioHost.JudgeUnderrun(ctx, ring, dry, 480, live: true));
        Assert.False(WasapiAudioHost.JudgeUnderrun(ctx, ring, dry, 480, live: true));
        Assert.Equal(1, ring.Underruns);
    }
}
