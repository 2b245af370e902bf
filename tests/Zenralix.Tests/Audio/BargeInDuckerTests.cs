/*
 * Tests the ducker's gain by filling each 10 ms block with 1.0, so the last sample left after
 * Process is the gain it applied.
 */
using Zenralix.Audio;

namespace Zenralix.Tests.Audio;

public sealed class BargeInDuckerTests
{
    // As the render leg builds it: 10 ms blocks at 48 kHz.
    private static BargeInDucker Ducker() => new(
        48_000, duckedGain: 0.2, attackMs: 120, holdMs: 500,
        thresholdRms: 0.020, rearmRms: 0.008, rearmHoldMs: 250);

    /// <summary>
    /// Process scales the block in place, so it is refilled before every call; the return value is
    /// the last sample of the last block.
    /// </summary>
    private static float Run(BargeInDucker ducker, int blocks, double otherSideRms)
    {
        var block = new float[480];
        for (var i = 0; i < blocks; i++)
        {
            Array.Fill(block, 1f);
            ducker.Process(block, otherSideRms);
        }

        return block[^1];
    }

    [Fact]
    public void Ducks_while_the_other_side_talks_and_releases_after_the_hold()
    {
        var ducker = Ducker();
        Assert.Equal(1f, Run(ducker, 5, otherSideRms: 0.001));

        // 15 blocks is 150 ms above the 0.020 threshold, which is longer than the 120 ms attack.
        Assert.Equal(0.2f, Run(ducker, 15, otherSideRms: 0.05), 3);
        // 49 silent blocks is 490 ms, still inside the 500 ms hold; 14 more blocks take it past
        // the hold and the gain returns to 1.
        Assert.Equal(0.2f, Run(ducker, 49, otherSideRms: 0.0), 3);
        Assert.Equal(1f, Run(ducker, 14, otherSideRms: 0.0), 3);
    }

    [Fact]
    public void A_tail_above_the_rearm_level_keeps_it_down_and_a_disabled_ducker_passes()
    {
        var ducker = Ducker();
        Run(ducker, 15, otherSideRms: 0.05);
        // 0.01 stays above the 0.008 rearm level, so 800 ms of that tail keeps the gain at 0.2.
        Assert.Equal(0.2f, Run(ducker, 80, otherSideRms: 0.01), 3);

        var off = Ducker();
        off.Enabled = false;
        Assert.Equal(1f, Run(off, 20, otherSideRms: 0.05));
    }
}
