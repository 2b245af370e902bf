using System.Text.Json.Serialization;

namespace Zenralix.Core;

/// <summary>
/// Explains why a call was ended (or declined before it began). The
/// stable <see cref="Code"/> is what a phone keys on; <see cref="At"/>
/// and <see cref="LimitMinutes"/> are carried only when a code needs
/// them, so the other codes serialize with just the code and time.
/// </summary>
public sealed record CallRefusal
{
    /// <summary>
    /// Code and At are required, so every refusal carries both; only LimitMinutes is optional.
    /// </summary>
    public required string Code { get; init; }
    public required DateTimeOffset At { get; init; }

    /// <summary>
    /// When the code is <c>daily_cap_hit</c>: the UTC day's limit in
    /// whole minutes, so a help screen can show the number instead of
    /// asking whether the speaker gets another day.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LimitMinutes { get; init; }

}

/// <summary>
/// The duplex leg's own failure, for the token mint and the socket.
/// The message goes to the status line and the log — never muted
/// inside a confirmation sheet, because a failed join is not
/// something to dismiss; the speaker needs to know whether to
/// retry or check Settings.
/// </summary>
public sealed record LegError
{
    public required string Message { get; init; }
    public string? Code { get; init; }
    /// <summary>
    /// Terminal is false unless set, so an error reads as retryable by default.
    /// </summary>
    public bool Terminal { get; init; }
}

/// <summary>
/// One call's minutes against the soft daily ceiling, for every view
/// of the account — the phone's Account screen and settings, the
/// Pairing window, the tray. Every figure is floored at zero, so a
/// call that ran past the ceiling before its refusal could land
/// reads as the limit already used, never as a negative balance.
/// </summary>
public sealed record UsageSummary
{
    /// <summary>
    /// The remaining minutes at or below which a limited figure
    /// counts as low.
    /// </summary>
    public const double LowMinutesFloor = 30;

    /// <summary>
    /// The UTC day's accumulated minutes for the signed-in device.
    /// </summary>
    public double MinutesUsed { get; init; }

    /// <summary>
    /// The configured UTC-day ceiling. Null when this build has no
    /// limit or cannot know one for the peer — the views must then
    /// show no remaining figure at all, and need not fake one.
    /// </summary>
    public double? SoftLimitMinutes { get; init; }

    /// <summary>
    /// <see cref="SoftLimitMinutes"/> less <see cref="MinutesUsed"/>
    /// floored at zero; null whenever that limit is.
    /// </summary>
    public double? MinutesLeft { get; init; }

    /// <summary>
    /// True when reaching the limit ends the day — how the trial's
    /// minutes run out. When false the limit is a soft ceiling: a
    /// call still ending at it runs to 100%, and it is the next
    /// call the ceiling counts against.
    /// </summary>
    public bool StopsAtZero { get; init; }

    /// <summary>
    /// The meter behind the figures — the client surfaces' short
    /// ratios ("5 of 90", "all 90 left"), not the sentence a view
    /// wraps around them. Null only where no figures are to show.
    /// </summary>
    public string? MinutesBasis { get; init; }

    /// <summary>
    /// Whether the remaining figure is in its last stretch: no
    /// more than <see cref="LowMinutesFloor"/> left.
    /// </summary>
    public static bool IsLow(double remaining) => remaining <= LowMinutesFloor;

    /// <summary>
    /// Where <paramref name="usage"/> stands on the limit line — the
    /// one rule every client wording reads from, so the settings page,
    /// the Account screen, and the card title reach the same reading:
    /// unmeasured before a measure, no figure on an unlimited build,
    /// a figure with a standing on a limited one.
    /// </summary>
    public static MinutesStanding StandingOf(UsageSummary? usage)
    {
        // Unknown wins over everything else: a null summary or a missing basis means nothing has
        // been measured yet, even if a limit and a remaining figure are set.
        if (usage?.MinutesBasis is null)
            return MinutesStanding.Unknown;
        // A basis with no remaining figure means an unlimited build, so no standing past NoLimit
        // applies and IsLow is never consulted.
        if (usage.MinutesLeft is not { } left)
            return MinutesStanding.NoLimit;
        // A soft ceiling never reads as Low or Exhausted; at or past zero it reports the included
        // minutes as used, so the next call counts against it.
        if (!usage.StopsAtZero)
            return left <= 0 ? MinutesStanding.IncludedUsed : MinutesStanding.Left;
        // Only a hard limit can be Exhausted; the check uses at-or-below zero so a remaining
        // figure that did not get floored still reads as spent.
        if (left <= 0)
            return MinutesStanding.Exhausted;
        // With LowMinutesFloor at 30, 30 minutes left reads Low and 30.5 reads Left; the bound is
        // inclusive.
        return IsLow(left) ? MinutesStanding.Low : MinutesStanding.Left;
    }
}

/// <summary>
/// The terminology pane's own view of what is loaded and whether it
/// is live — the phone's Terms screen and the desktop's Terms tab
/// both render this, so the two surfaces cannot disagree about what
/// a term set is.
/// </summary>
public sealed record TerminologyState
{
    public string ForUserId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int GlossaryTerms { get; init; }
    public int SpokenTerms { get; init; }
    /// <summary>
    /// Pairs defaults to an empty list rather than null, so a view can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Pairs { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Applied and Synced default to true, so a set built without naming them reads as live and in
    /// step.
    /// </summary>
    public bool Applied { get; init; } = true;
    public bool Synced { get; init; } = true;

    /// <summary>
    /// The glossaries linked on top of this set, in the order they run.
    /// </summary>
    public IReadOnlyList<LinkedGlossaryState> Linked { get; init; }
        = Array.Empty<LinkedGlossaryState>();
}

/// <summary>
/// Linked glossaries carry only a name and pairs, with no term counts or applied flag of their own.
/// </summary>
public sealed record LinkedGlossaryState(
    string Name, IReadOnlyList<string> Pairs);
