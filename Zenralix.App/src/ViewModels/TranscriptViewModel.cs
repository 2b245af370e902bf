using System.Collections.ObjectModel;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// Holds the transcript as view-model lines.
///
/// The core rebuilds its transcript list on every change, so diffing that would replace controls
/// wholesale and lose scroll position. This instead keeps one line per turn — keyed on the turn's
/// stable id rather than the model object — and updates it in place: interim text revises, the
/// final replaces it, and a line that has dropped out of the window is removed. Controls therefore
/// only ever change in place, which is what lets the view bring new lines down off them.
/// </summary>
public sealed class TranscriptViewModel : ObservableObject
{
    /// <summary>
    /// Maps both the source id and any folded translation id to the same line, so either half finds
    /// it.
    /// </summary>
    readonly Dictionary<long, TranscriptLine> byId = new();
    /// <summary>
    /// Translation item ids held back until their turn can take them; pruned to live ids on every
    /// Apply.
    /// </summary>
    readonly HashSet<long> hiddenTranslations = [];

    public ObservableCollection<TranscriptLine> Lines { get; } = new();
    /// <summary>
    /// The highest id in the last snapshot applied; Clear copies it into clearedThrough.
    /// </summary>
    long newestSeen;

    /// <summary>
    /// The highest turn clear acted on. The core's id counter keeps running across a clear, so a
    /// transcript event cached before it names the same ids as the items drawn after — which would
    /// fold the new turn's halves onto the lines that were just swept away.
    /// </summary>
    long clearedThrough;
    bool hidden;

    public bool IsEmpty => Lines.Count == 0;
    public bool IsHidden => hidden;

    /// <summary>
    /// Whether the panel shows its empty prompt. None while the panel is off-screen: a prompt
    /// narrates a state its reader may never reach, and would read before the panel was opened.
    /// </summary>
    public bool ShowsEmptyState => !hidden && IsEmpty;

    /// <summary>Whether the scroller carries lines, kept distinct for the same reason.</summary>
    public bool ShowsLines => !hidden && !IsEmpty;

    /// <summary>
    /// Switches the panel between empty and usable. Returning to it draws the state as it is now:
    /// a visibility binding would reassert nothing on its own, because the transcript has been
    /// updating all along and raised before the panel could receive anything.
    /// </summary>
    public void SetVisible(bool visible, IReadOnlyList<TranscriptItem> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Already in the requested state; returning here keeps a repeated call from clearing or
        // reapplying the lines.
        if (visible == !hidden)
        {
            return;
        }

        hidden = !visible;

        if (hidden)
        {
            // The lines go rather than being hidden: a hidden panel is built lazily, and a first
            // show then offers its reader work to follow while they are not looking at it.
            Lines.Clear();
            byId.Clear();
            hiddenTranslations.Clear();
        }

        // Raised before Apply so the view switches panels first, and again by Apply once the lines
        // are rebuilt.
        RaiseVisibility();

        if (!hidden)
        {
            Apply(snapshot);
        }
    }

    public void Apply(IReadOnlyList<TranscriptItem> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Held aside with the panel off-screen rather than folded in — see SetVisible for why.
        if (hidden)
        {
            return;
        }

        // A core that no longer holds a single turn has gone back to an empty state — a clear, a
        // disconnect, a new session. What it already spoke is then gone for good, so translations
        // still not shown are no longer holding anything back.
        if (snapshot.Count == 0)
        {
            // Ids counted from zero again admit every item, so the clear watermark no longer
            // applies.
            clearedThrough = 0;
            hiddenTranslations.Clear();
        }

        var alive = new HashSet<long>(snapshot.Count);
        var ceiling = 0L;
        foreach (var item in snapshot)
        {
            alive.Add(item.Id);
            ceiling = Math.Max(ceiling, item.Id);
        }

        // Taken as the maximum, not the last item, so the snapshot's order does not matter.
        // Assigned even when hidden is false only, since hidden snapshots return above.
        newestSeen = ceiling;

        // Translations that split off a turn are only held back while that turn is still showing.
        hiddenTranslations.RemoveWhere(id => !alive.Contains(id));

        // Rolled-off lines leave along the front, where they live, so nothing reflows while read.
        while (Lines.Count > 0 && !alive.Contains(Lines[0].Id) && !alive.Contains(Lines[0].TranslatedId))
        {
            byId.Remove(Lines[0].Id);
            byId.Remove(Lines[0].TranslatedId);
            Lines.RemoveAt(0);
        }

        // The most recent line per direction, so a standalone translation — the realtime half
        // that arrives after its source, under its own item — can be folded onto the transcript
        // line it completes rather than standing beside it on its own line.
        var latest = new Dictionary<Direction, TranscriptLine>();

        foreach (var item in snapshot)
        {
            // Only the "source" leg opens or revises a line; every other leg is treated as a
            // translation half.
            var isSource = string.Equals(item.Leg, "source", StringComparison.Ordinal);

            // Already acted on: swept away by a clear whose last cached render is still showing,
            // or split off a turn that was. Without this, that render folds the new turn's halves
            // into the lines that were just swept. Only the items created since the sweep are
            // admitted; the ones just removed never are.
            if (item.Id <= clearedThrough || (item.SplitFrom is { } split && split <= clearedThrough))
            {
                if (isSource)
                {
                    // Marks the direction as having no joinable line, so the translation that
                    // follows is held rather than attached to an older line.
                    latest[item.Direction] = null!;
                }

                continue;
            }

            // The rest of a translation whose first half is waiting. Both hold off equally until
            // the turn has one item and the translation is equally incomplete: a transport that
            // folded a turn together while it was in progress gives the two shapes for the same
            // turn back to back, and the second is worse than nothing — it would draw the
            // translation again beside the line that already carries it.
            if (hiddenTranslations.Contains(item.Id))
            {
                if (isSource)
                {
                    latest[item.Direction] = null!;
                }

                continue;
            }

            if (byId.TryGetValue(item.Id, out var existing))
            {
                // The half a line was opened by can revise in place, so a draft that has already
                // been heard corrects, and a late translation of the other language attaches.
                if (existing.Id == item.Id && isSource)
                {
                    existing.Text = item.Text;
                    existing.IsFinal = item.Final;
                    existing.Meta = Describe(item);
                }
                else
                {
                    existing.TranslatedText = item.Text;
                    existing.TranslatedMeta = Describe(item);
                    // A line this translation opened on its own turns final with it.
                    if (existing.Id == item.Id)
                    {
                        existing.IsFinal = item.Final;
                    }
                }

                if (isSource)
                {
                    latest[item.Direction] = existing;
                }

                continue;
            }

            if (isSource)
            {
                var line = new TranscriptLine(item.Id, item.Direction, item.Leg)
                {
                    At = item.At,
                    Text = item.Text,
                    IsFinal = item.Final,
                    Meta = Describe(item),
                };
                byId[item.Id] = line;
                Lines.Add(line);
                latest[item.Direction] = line;
                continue;
            }

            // The null placeholder set for a skipped source means this translation belongs to that
            // turn; held back rather than shown on its own line.
            if (latest.TryGetValue(item.Direction, out var open) && open == null)
            {
                // Nothing to join yet. Left as its own line this reads as a duplicate of what
                // follows, so it waits to join the turn whose status is still arriving.
                hiddenTranslations.Add(item.Id);
                continue;
            }

            // With the source half on its own line. The translated half attaches to the turn's
            // most recent line of its direction — in the realtime path that is the same line the
            // source half revised — and anything else becomes a line of its own.
            if (
                open != null
                && (open.TranslatedId == 0 || open.TranslatedId == item.Id)
            )
            {
                open.TranslatedId = item.Id;
                open.TranslatedText = item.Text;
                open.TranslatedMeta = Describe(item);
                byId[item.Id] = open;
                continue;
            }

            {
                // With Text left empty the line leads with its translation, so the translated half
                // shows as the primary.
                var line = new TranscriptLine(item.Id, item.Direction, item.Leg)
                {
                    At = item.At,

                    // direct to Text would key the secondary line's visibility off the initial
                    // empty primary — see TranslatedText
                    TranslatedText = item.Text,
                    TranslatedMeta = Describe(item),
                    IsFinal = item.Final
                };
                byId[item.Id] = line;
                Lines.Add(line);
            }
        }

        RaiseVisibility();
    }

    public void Clear()
    {
        // Items up to newestSeen are skipped in later snapshots; the core's counter continues, so
        // newer ids still pass.
        clearedThrough = newestSeen;
        Lines.Clear();
        byId.Clear();
        RaiseVisibility();
    }

    /// <summary>
    /// Both the guide and the lines read these, and whenever either flips — so both flags follow
    /// it. Left unraised, the lines would linger over the opening prompt for as long as it ran.
    /// </summary>
    void RaiseVisibility() =>
        RaiseAll(nameof(IsEmpty), nameof(IsHidden), nameof(ShowsEmptyState), nameof(ShowsLines));

    /// <summary>
    /// The small print for one half of a turn: whether it is the original or the translation,
    /// followed by its language when that is known.
    /// </summary>
    static string Describe(TranscriptItem item)
    {
        var origin = string.Equals(item.Leg, "source", StringComparison.Ordinal)
            ? Loc.T("TextLabelOriginal")
            : Loc.T("TextLabelTranslated");

        // Whitespace-only language counts as unknown, giving just the origin label.
        return string.IsNullOrWhiteSpace(item.Language)
            ? origin
            : origin + " · " + Loc.LanguageName(item.Language);
    }
}
