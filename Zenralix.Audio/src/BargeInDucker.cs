namespace Zenralix.Audio;

/// <summary>
/// Turns translated playback down while the other side talks over it, so a barge-in is heard.
/// It ducks as soon as the other side's level reaches the threshold, stays ducked for the hold
/// after the last loud block, and lets go only once the other side has also stayed under the
/// lower re-arm level for the re-arm time: speech tails between the two levels keep it down.
/// Gain moves in a ramp that crosses the full duck in the attack time. Render thread only.
/// </summary>
internal sealed class BargeInDucker
{
    private readonly double _duckedGain;
    private readonly double _step;
    private readonly long _holdSamples;
    private readonly double _thresholdRms;
    private readonly double _rearmRms;
    private readonly long _rearmSamples;

    private bool _ducked;
    private long _sinceLoud;
    private long _quiet;
    private double _gain = 1.0;

    public BargeInDucker(int sampleRate, double duckedGain, int attackMs, int holdMs,
        double thresholdRms, double rearmRms, int rearmHoldMs)
    {
        _duckedGain = Math.Clamp(duckedGain, 0, 1);
        _step = (1.0 - _duckedGain) / Math.Max(1.0, attackMs * (double)sampleRate / 1000);
        _holdSamples = (long)holdMs * sampleRate / 1000;
        _thresholdRms = thresholdRms;
        _rearmRms = rearmRms;
        _rearmSamples = (long)rearmHoldMs * sampleRate / 1000;
    }

    /// <summary>Off, the block passes with the gain ramping back to unity and nothing ducks.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Applies the duck to one block, judging the other side by its level over the same period.</summary>
    public void Process(Span<float> block, double otherSideRms)
    {
        if (!Enabled)
        {
            _ducked = false;
        }
        else if (otherSideRms >= _thresholdRms)
        {
            _ducked = true;
            _sinceLoud = 0;
            _quiet = 0;
        }
        else
        {
            _sinceLoud += block.Length;
            _quiet = otherSideRms < _rearmRms ? _quiet + block.Length : 0;
            if (_ducked && _sinceLoud >= _holdSamples && _quiet >= _rearmSamples)
                _ducked = false;
        }

        var target = _ducked ? _duckedGain : 1.0;
        var gain = _gain;
        if (gain == target && gain == 1.0)
            return;

        for (var i = 0; i < block.Length; i++)
        {
            gain = gain < target ? Math.Min(target, gain + _step) : Math.Max(target, gain - _step);
            block[i] *= (float)gain;
        }

        _gain = gain;
    }
}
