using Zenralix.App.Localization;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>The trial-minutes notice: which message to show, if any, and whether it warns.</summary>
public readonly record struct MinutesBand(string Key, double? Minutes, MinutesStanding Standing)
{
    public const string TrialBasis = "trial";

    public bool Shows => Key.Length > 0;

    public bool Warns => Shows && Standing is MinutesStanding.Low or MinutesStanding.Exhausted;

    /// <summary>The band's words, with the rounded minutes when they are known; empty when it does
    /// not show. The call page and the account page show the same line.</summary>
    public string Text => !Shows
        ? string.Empty
        : Minutes is { } minutes ? Loc.Format(Key, Math.Round(minutes)) : Loc.T(Key);

    public static MinutesBand Of(UsageSummary? usage)
    {
        // The standing is worked out even for non-trial plans, so Warns stays false on them only
        // because their key is empty.
        MinutesStanding standing = UsageSummary.StandingOf(usage);
        if (!string.Equals(usage?.MinutesBasis, TrialBasis, StringComparison.Ordinal))
            return new MinutesBand(string.Empty, null, standing);

        return standing switch
        {
            MinutesStanding.Left => new MinutesBand("MinutesRemaining", usage?.MinutesLeft, standing),
            MinutesStanding.Low => new MinutesBand("MinutesLow", UsageSummary.LowMinutesFloor, standing),
            MinutesStanding.Exhausted => new MinutesBand("MinutesExhausted", null, standing),
            _ => new MinutesBand(string.Empty, null, standing),
        };
    }
}
