namespace Zenralix.Core;

/// <summary>
/// One thing worth telling the operator by ear about the endpoints' levels. A notice carries a
/// <see cref="Key"/>, not words: resolving the sentence is the shell's job.
/// </summary>
public sealed record EndpointLevelNotice(
    string Key,
    string Endpoint,
    int Percent,
    bool Silent);

/// <summary>
/// What the shell should be saying about the endpoints' levels right now. The endpoint the caller's
/// audio travels on is never mentioned, and reduced inbound levels are announced only while
/// translation is intended.
/// </summary>
public static class EndpointLevelNotices
{
    /// <summary>
    /// Array order is announcement order: MicFeed before MeetingMic, MeetingSpeaker before
    /// SpeakerReturn.
    /// </summary>
    private static readonly string[] Outbound = [Endpoints.MicFeed, Endpoints.MeetingMic];
    private static readonly string[] Inbound = [Endpoints.MeetingSpeaker, Endpoints.SpeakerReturn];

    /// <summary>The notices the current state warrants; empty whenever power is not on.</summary>
    public static IReadOnlyList<EndpointLevelNotice> For(AppState s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Any power state other than On, including transitional ones, yields no notices at all.
        if (s.Power != PowerState.On)
        {
            return [];
        }

        ZenralixEndpointLevels levels = s.EndpointLevels;
        string onBand = s.CallerAudio.Endpoint;

        List<EndpointLevelNotice> result = [];
        foreach (string name in Outbound)
        {
            EndpointLevelNotice? notice = Notice(levels.For(name), name, onBand,
                mutedKey: EndpointLevelNoticeKeys.MutedOutbound, reducedKey: EndpointLevelNoticeKeys.ReducedOutbound, sayReduced: true);
            if (notice is not null)
            {
                result.Add(notice);
            }
        }

        // Inbound notices always come after outbound ones in the result, so the shell speaks
        // outbound problems first.
        foreach (string name in Inbound)
        {
            EndpointLevelNotice? notice = Notice(levels.For(name), name, onBand,
                mutedKey: EndpointLevelNoticeKeys.MutedInbound, reducedKey: EndpointLevelNoticeKeys.ReducedInbound,
                sayReduced: s.TranslateIntent);
            if (notice is not null)
            {
                result.Add(notice);
            }
        }

        return result;
    }

    private static EndpointLevelNotice? Notice(
        EndpointLevel? level, string name, string onBand, string mutedKey, string reducedKey, bool sayReduced)
    {
        // The endpoint the call's audio travels on is never news.
        if (level is null || string.Equals(name, onBand, StringComparison.Ordinal))
        {
            return null;
        }

        // Silence is checked before reduction, so a silent endpoint yields one muted notice and
        // never also a reduced one.
        if (level.IsSilent)
        {
            return new EndpointLevelNotice(mutedKey, name, level.Percent, true);
        }

        return !level.IsReduced || !sayReduced
            ? null
            : new EndpointLevelNotice(reducedKey, name, level.Percent, false);
    }
}
