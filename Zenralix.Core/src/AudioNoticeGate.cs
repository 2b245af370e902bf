namespace Zenralix.Core;

/// <summary>One banner's identity. <paramref name="Sequence"/> is the notice
/// store's own counter, so it alone decides both whether the banner appears
/// and whether a dismissal still applies: a dismissal remembered as a sequence
/// can never stop a newer notice showing. <paramref name="Key"/> identifies the
/// mix level this notice is about; null when there is none.</summary>
public sealed record AudioNoticeEntry(string Text, long Sequence, string? Key = null);

/// <summary>What the caption shows, out of what the store holds and what the
/// window last dismissed.</summary>
public static class AudioNoticeGate
{
    /// <summary>
    /// Empty text, not null, when nothing should show, so the caption can bind it directly.
    /// </summary>
    public static string TextToShow(AudioNoticeEntry? current, long dismissedSequence) =>
        ToShow(current, dismissedSequence)?.Text ?? string.Empty;

    /// <summary>The notice to show, or null when there is none to show. Hides
    /// the dismissed sequence; any other one appears.</summary>
    public static AudioNoticeEntry? ToShow(AudioNoticeEntry? current, long dismissedSequence) =>
        current is not null && current.Sequence != dismissedSequence ? current : null;
}
