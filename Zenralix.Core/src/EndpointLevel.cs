namespace Zenralix.Core;

/// <summary>
/// One endpoint's current level.
///
/// <para><b>Percent:</b>
/// <c>round(scalar × 100)</c> — round half away from zero. A near-zero gain is
/// muted, in the mixer, so it must never be shown as an audible level.</para>
///
/// <para>"Reduced" exists only as a WORD in the hint — which is quieter is
/// already in the number.</para>
/// </summary>
public sealed record EndpointLevel
{
    /// <summary>Below this scalar the level is silent, as in the mixer.</summary>
    public const float SilentScalar = 0.01f;

    /// <summary>−1 dB is about 89.125% — the "reduced" threshold.</summary>
    public const float ReducedDecibels = -1f;

    /// <summary>
    /// Linear gain, where 1.0 shows as 100 percent.
    /// </summary>
    public required float Scalar { get; init; }
    public required float Decibels { get; init; }
    /// <summary>
    /// A muted endpoint is silent whatever its scalar.
    /// </summary>
    public required bool Muted { get; init; }

    /// <summary>Actually muted, by scalar OR mute.</summary>
    public bool IsSilent => Muted || Scalar < SilentScalar;

    /// <summary>Lowered but not silenced — a mute is silence, not reduction.</summary>
    public bool IsReduced => !IsSilent && Decibels < ReducedDecibels;

    /// <summary>The percent the client shows.</summary>
    public int Percent => (int)Math.Round(Scalar * 100.0, MidpointRounding.AwayFromZero);

    /// <summary>The voice gain: 10^(dB/20), and nothing
    /// when silenced — a muted user is silence, not a level.</summary>
    public double Gain => IsSilent ? 0 : Math.Pow(10, Decibels / 20d);
}
