using System.Text;

namespace Zenralix.Core;

/// <summary>
/// One line of the rolling transcript: the final text of someone's speech, or a line for it
/// that is still being decided. Immutable; changes go through a new value.
/// </summary>
public sealed record TranscriptItem
{
    /// <summary>Monotonic, assigned by the store. Stable across in-place edits, so a view can keep its place.</summary>
    public required long Id { get; init; }

    public required Direction Direction { get; init; }

    /// <summary><c>source</c> for the person being translated, <c>target</c> for the person hearing the translation.</summary>
    public required string Leg { get; init; }

    /// <summary>The full visible text: <see cref="Concluded"/> and whatever provisional text trails it.</summary>
    public required string Text { get; init; }

    /// <summary>
    /// The stable prefix of <see cref="Text"/>: the part already committed to, and so appended to,
    /// never rewritten. What comes after it is provisional and may still be replaced in full.
    /// Empty when nothing is committed.
    /// </summary>
    public string Concluded { get; init; } = string.Empty;

    /// <summary>Language tag of the text, or null when none was reported.</summary>
    public string? Language { get; init; }

    /// <summary>True once the provider will not revise this text any further.</summary>
    public required bool Final { get; init; }

    public required DateTimeOffset At { get; init; }

    /// <summary><see cref="Id"/> of the item this one was split off from.</summary>
    public long? SplitFrom { get; init; }
}

/// <summary>
/// The rolling transcript: one line per direction and leg, revised in place while the provider is
/// still deciding, hardened (<see cref="Harden"/>) at the end of each one.
/// Every <see cref="Apply"/> publishes an immutable snapshot.
/// </summary>
public sealed class TranscriptStore
{
    /// <summary>Items kept in memory; the oldest are dropped first.</summary>
    public const int MaxItems = 500;

    /// <summary>
    /// How long the committed text of an open line may grow: concluded text that would take it past
    /// this starts a line of its own.
    /// </summary>
    public const int MaxOpenChars = 1000;

    /// <summary>
    /// A pause this long between one concluded source phrase and the next settles the open lines
    /// of that direction, so the new phrase starts a line of its own.
    /// </summary>
    public static readonly TimeSpan PhrasePause = TimeSpan.FromSeconds(2);

    /// <summary>A gap this long since the other direction's last concluded source text settles that direction's open source line.</summary>
    public static readonly TimeSpan TurnGap = TimeSpan.FromSeconds(1);

    private readonly Lock _gate = new();
    private readonly Dictionary<(Direction Direction, string Leg), DateTimeOffset> _lastConcluded = [];
    private readonly List<TranscriptItem> _items = new(MaxItems);
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>The line still being written, per direction and leg, by item id.</summary>
    private readonly Dictionary<(Direction Direction, string Leg), long> _open = [];
    private long _nextId;
    private long _observerFaults;
    private long _trimmed;

    private IReadOnlyList<TranscriptItem> _snapshot = [];

    /// <param name="clock">What <see cref="TranscriptItem.At"/> is stamped with; UTC unless a test says otherwise.</param>
    public TranscriptStore(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Fires after every change, with the snapshot that change produced. Raised while the store's
    /// lock is held. A throw is swallowed and counted (<see cref="ObserverFaults"/>), so an observer
    /// cannot kill the loop that calls in here.
    /// </summary>
    public event Action<IReadOnlyList<TranscriptItem>>? Changed;

    /// <summary>The last snapshot published. An immutable copy, safe to read from any thread.</summary>
    public IReadOnlyList<TranscriptItem> Items => Volatile.Read(ref _snapshot);

    /// <summary>The count of observer throws swallowed.</summary>
    public long ObserverFaults => Interlocked.Read(ref _observerFaults);

    /// <summary>Lines removed to hold the cap. <see cref="Purge"/> resets the count.</summary>
    public long TrimmedItems => Interlocked.Read(ref _trimmed);

    /// <summary>
    /// Folds a decoded result into the transcript: settles open lines after a pause, appends
    /// concluded text to the open line (or starts a new one), closes a target line on a finished
    /// sentence, revises the open line with tentative text, and hardens the direction's open lines
    /// at the end of a turn.
    /// </summary>
    public void Apply(Direction direction, DecodedTranscript transcript)
    {
        // Checked before the lock is taken, so a null result throws without touching the store.
        ArgumentNullException.ThrowIfNull(transcript);

        var (concluded, concludedLanguage) = Flatten(transcript.Concluded, transcript.Language);
        var (tentative, tentativeLanguage) = Flatten(transcript.Tentative, transcript.Language);
        // An empty result publishes nothing; only a turn end still has an effect, through Harden,
        // which publishes only if a line actually changed.
        if (concluded.Length is 0 && tentative.Length is 0)
        {
            // A turn-final with neither segments nor text is still the turn's close.
            if (transcript.EndsTurn) Harden(direction, null);
            return;
        }

        var key = (Direction: direction, transcript.Leg);
        var isSource = string.Equals(transcript.Leg, "source", StringComparison.Ordinal);

        // Everything from the clock read to Publish runs under the one lock, so observers see each
        // result's changes as a single snapshot.
        using var scope = _gate.EnterScope();
        // One reading of the clock serves both pause checks and the timestamp stored in
        // _lastConcluded for this key.
        var now = _clock();

        if (concluded.Length > 0)
        {
            // A long pause in the source leg closes both legs of this direction.
            if (isSource && _lastConcluded.TryGetValue(key, out var previous) && now - previous >= PhrasePause)
            {
                // Settle leaves a line with nothing committed open, so a purely tentative line is
                // still revised in place after a pause.
                Settle(key);
                Settle((direction, "target"));
            }

            // The other direction has been quiet for a while: settle its open source line.
            var otherDirection = direction == Direction.Incoming ? Direction.Outgoing : Direction.Incoming;
            var otherKey = (Direction: otherDirection, "source");
            // Only a source result settles the other direction; a target result never does. The
            // check uses the time before this result, so with TurnGap of 1 s, text at 10.0 s on
            // Incoming settles Outgoing's open source line last concluded at 9.0 s.
            if (isSource && _lastConcluded.TryGetValue(otherKey, out var otherPrevious) && now - otherPrevious >= TurnGap) Settle(otherKey);
            // Stamped after both checks, so each check measures the gap since the previous
            // concluded text rather than since this one.
            _lastConcluded[key] = now;
        }

        if (concluded.Length > 0)
        {
            // An open line with nothing committed is never split for length, so a single concluded
            // text over MaxOpenChars still lands on one line. With 900 committed characters, 150
            // more gives 1050 > 1000 and starts a new line.
            if (TryFindOpen(key, out var found) && _items[found].Concluded.Length > 0 && _items[found].Concluded.Length + concluded.Length > MaxOpenChars)
            {
                // Too long: the open line is hardened and this text gets its own line.
                _items[found] = _items[found] with { Text = _items[found].Concluded, Final = true };
                _open.Remove(key);
                // Setting -1 makes the next branch append a new line instead of writing to the one
                // just closed.
                found = -1;
            }

            if (found >= 0)
            {
                // The same line is still being committed to: append to it.
                var text = Join(_items[found].Concluded, concluded, _items[found].Language);
                // Any tentative tail is discarded here; the tentative part of this same result is
                // joined back on below. Final is reset because a line hardened by Harden can still
                // be in _open until a later lookup.
                _items[found] = _items[found] with { Text = text, Concluded = text, Language = concludedLanguage ?? _items[found].Language, Final = false };
            }
            else
            {
                Append(key, direction, transcript.Leg, concluded, concludedLanguage, false, concluded);
            }

            // A finished sentence on the target leg ends its line.
            if (!isSource && EndsSentence(concluded)) CloseSentence(direction, key);
        }

        if (tentative.Length > 0)
        {
            // One line per speaker, revised in place while the provider is still deciding.
            if (TryFindOpen(key, out var found))
                _items[found] = _items[found] with
                {
                    Text = Join(_items[found].Concluded, tentative, _items[found].Language),
                    Language = tentativeLanguage ?? _items[found].Language,
                };
            else
                Append(key, direction, transcript.Leg, tentative, tentativeLanguage, false);
        }

        if (transcript.EndsTurn)
        {
            CloseTurn(direction);
        }

        // Trim can remove a line that _open still points to. TryFindOpen then fails to find that
        // line and drops it from _open.
        Trim();
        Publish();
    }

    /// <summary>
    /// Hardens the open line without new text: the result was concluded for another reason than a
    /// sentence boundary, such as the speaker stopping or the turn ending.
    /// </summary>
    /// <param name="leg">The leg whose stream concluded; <c>null</c> when the whole turn is finalised.</param>
    public void Harden(Direction direction, string? leg)
    {
        using var scope = _gate.EnterScope();
        bool hardened;
        if (leg is null)
        {
            hardened = CloseTurn(direction);
        }
        else
        {
            // TryTakeOpen removes the line from _open even when it was already final, so a later
            // result for this leg starts a new line.
            hardened = TryTakeOpen((direction, leg), out var index) && !_items[index].Final;
            if (hardened) _items[index] = _items[index] with { Final = true };
        }

        if (hardened) Publish();
    }

    /// <summary>Removes every item and resets the trimmed count.</summary>
    public void Purge()
    {
        using var scope = _gate.EnterScope();
        // Nothing is published when the store was already empty.
        Interlocked.Exchange(ref _trimmed, 0);
        _lastConcluded.Clear();
        // When the store has no items, _open is left as it is; its ids no longer match any line,
        // and TryFindOpen removes each one when it is looked up.
        if (_items.Count is 0) return;
        _items.Clear();
        _open.Clear();
        Publish();
    }

    /// <summary>
    /// Joins text on one line. A space goes between the two parts unless either side already has
    /// whitespace there, or the addition begins with punctuation that closes against its word.
    /// For French (<paramref name="language"/>), "?" "!" ":" ";" are set with a space before them.
    /// </summary>
    private static string Join(string existing, string addition, string? language = null) =>
        existing.Length is 0 || addition.Length is 0
            ? addition.Length is 0 ? existing : addition
            : char.IsWhiteSpace(existing[^1]) || char.IsWhiteSpace(addition[0]) || ClosingPunctuation.Contains(addition[0])
                && !(FrenchSpaced.Contains(addition[0]) && string.Equals(LanguageTags.Base(language), "fr", StringComparison.Ordinal))
                ? existing + addition
                : existing + ' ' + addition;

    /// <summary>
    /// Concatenates a result's segments into one text. The language is the first segment language
    /// that differs from the fallback, or the fallback.
    /// </summary>
    private static (string Text, string? Language) Flatten(IReadOnlyList<TranscriptSegment> segments, string? fallbackLanguage)
    {
        // With no segments the fallback is returned unchanged, and Apply then treats the text as
        // absent.
        if (segments.Count is 0) return (string.Empty, fallbackLanguage);
        if (segments.Count is 1) return (segments[0].Text, segments[0].Language ?? fallbackLanguage);
        string? language = fallbackLanguage;
        var builder = new StringBuilder();
        foreach (var segment in segments)
        {
            builder.Append(segment.Text);
            // The first segment language that differs from the fallback wins and later segments
            // cannot replace it. Segments are concatenated with no separator, so any spacing must
            // come from the segment text itself.
            if (language is null || language == fallbackLanguage) language = segment.Language ?? language;
        }
        return (builder.ToString(), language);
    }

    private void Append(
        (Direction Direction, string Leg) key, Direction direction, string leg, string text, string? language, bool final,
        string concluded = "", long? splitFrom = null)
    {
        var item = new TranscriptItem { Id = ++_nextId, Direction = direction, Leg = leg, Text = text, Concluded = concluded, Language = language, Final = final, At = _clock(), SplitFrom = splitFrom };
        _items.Add(item);
        // Only non-final items are tracked in _open, under the latest id for that key.
        if (!final) _open[key] = item.Id;
    }

    private bool TryFindOpen((Direction Direction, string Leg) key, out int index)
    {
        index = -1;
        if (!_open.TryGetValue(key, out var id)) return false;
        // The search runs from the newest item, since open lines are usually recent.
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            if (_items[i].Id != id) continue;
            index = i;
            return true;
        }

        // The id is no longer among the items because it was trimmed or purged, so the stale entry
        // is dropped.
        _open.Remove(key);
        return false;
    }

    private bool TryTakeOpen((Direction Direction, string Leg) key, out int index)
    {
        if (!TryFindOpen(key, out index)) return false;
        _open.Remove(key);
        return true;
    }

    private bool CloseTurn(Direction direction)
    {
        var hardened = false;
        // The keys are copied to an array first because TryTakeOpen removes entries from _open
        // while the loop runs.
        foreach (var key in _open.Keys.Where(k => k.Direction == direction).ToArray())
            if (TryTakeOpen(key, out var index) && !_items[index].Final)
            {
                _items[index] = _items[index] with { Final = true };
                hardened = true;
            }
        return hardened;
    }

    /// <summary>
    /// Hardens an open line at its committed text, dropping any provisional tail, so the next
    /// text starts a line of its own. A line with nothing committed stays open.
    /// </summary>
    private bool Settle((Direction Direction, string Leg) key)
    {
        // A line with nothing committed holds only provisional text, and hardening it would freeze
        // a guess.
        if (!TryFindOpen(key, out var index) || _items[index].Concluded.Length is 0) return false;
        _items[index] = _items[index] with { Text = _items[index].Concluded, Final = true };
        _open.Remove(key);
        return true;
    }

    /// <summary>
    /// Closes the target line on a finished sentence. If the open source line is older than that
    /// target line, it is split at its first sentence end: the head is hardened and the rest goes
    /// on as a new open line linked to it through <see cref="TranscriptItem.SplitFrom"/>.
    /// </summary>
    private void CloseSentence(Direction direction, (Direction Direction, string Leg) targetKey)
    {
        if (!TryFindOpen(targetKey, out var targetIndex)) return;
        // The id is taken before Settle so a source line opened after this target line is left
        // alone; ids only rise.
        var at = _items[targetIndex].Id;
        Settle(targetKey);

        var sourceKey = (Direction: direction, "source");
        // A source line newer than the target belongs to speech that this translation does not
        // cover.
        if (!TryFindOpen(sourceKey, out var sourceIndex) || _items[sourceIndex].Concluded.Length is 0 || _items[sourceIndex].Id > at) return;

        var text = _items[sourceIndex].Concluded;
        var end = FirstSentenceEnd(text);
        // For "Hi. How are you" the end is 3, the head is "Hi." and the rest is "How are you".
        // With no boundary, or only one at the very end, the whole line is settled.
        var rest = end < 0 ? string.Empty : text[end..].TrimStart();
        if (rest.Length is 0) { Settle(sourceKey); return; }

        var head = text[..end];
        // Pieces of a repeated split all point to the first line, not to each other.
        var splitFrom = _items[sourceIndex].SplitFrom ?? _items[sourceIndex].Id;
        _items[sourceIndex] = _items[sourceIndex] with { Text = head, Concluded = head, Final = true };
        _open.Remove(sourceKey);
        // The language is read after the replacement, so the new line keeps the head's language.
        Append(sourceKey, direction, "source", rest, _items[sourceIndex].Language, false, concluded: rest, splitFrom);
    }

    /// <summary>Whether the text ends with a sentence end, ignoring trailing whitespace and closing quotes or brackets.</summary>
    internal static bool EndsSentence(string text)
    {
        var span = text.AsSpan().TrimEnd().TrimEnd(SentenceClosers);
        return span.Length is not 0 && SentenceEnds.Contains(span[^1]);
    }

    /// <summary>
    /// Index just past the first sentence boundary in <paramref name="text"/>, or -1 when there is
    /// none. A sentence end (with any ends or closers right after it) counts only when followed by
    /// whitespace or the end of the text, so "3.14" and "e.g." stay whole; a full-width end counts
    /// wherever it stands.
    /// </summary>
    internal static int FirstSentenceEnd(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (!SentenceEnds.Contains(text[i])) continue;
            var end = i + 1;
            while (end < text.Length && (SentenceEnds.Contains(text[end]) || SentenceClosers.Contains(text[end]))) end++;
            // For "Wait!\" Then" the closing quote is skipped over, which gives 6.
            if (end == text.Length || char.IsWhiteSpace(text[end]) || FullWidthEnds.Contains(text[i])) return end;
            // The scan resumes after the run of ends and closers, so "..." counts as one
            // candidate.
            i = end - 1;
        }
        return -1;
    }

    private void Trim()
    {
        while (_items.Count > MaxItems)
        {
            // The oldest line is dropped first, even when it is still open.
            _items.RemoveAt(0);
            Interlocked.Increment(ref _trimmed);
        }
    }

    private void Publish()
    {
        // The copy is what observers and Items receive, so the list can be changed later without
        // affecting a published snapshot.
        var snapshot = _items.ToArray();
        Volatile.Write(ref _snapshot, snapshot);

        // RaiseSafely isolates each observer and reports how many of them threw.
        var faults = Notify.RaiseSafely(Changed, snapshot);
        if (faults is not 0) Interlocked.Add(ref _observerFaults, faults);
    }

    /// <summary>Characters that end a sentence, the full-width ones included.</summary>
    private static readonly char[] SentenceEnds = ['.', '?', '!', '…', '。', '？', '！', '؟', '।'];

    /// <summary>Marks French sets with a space before them.</summary>
    private static readonly char[] FrenchSpaced = ['?', '!', ':', ';'];

    /// <summary>Full-width sentence ends, which end a sentence without a following space.</summary>
    private static readonly char[] FullWidthEnds = ['。', '？', '！'];

    /// <summary>Closing quotes and brackets that may follow a sentence end before the sentence really ends.</summary>
    private static readonly char[] SentenceClosers = ['"', '\'', '»', '«', '”', '’', ')', ']', '」', '』'];

    /// <summary>Punctuation that closes against the word before it, so no space is put in front of it.</summary>
    private static readonly char[] ClosingPunctuation = ['.', ',', ';', ':', '?', '!', '…', ')', ']', '}', '»', '”', '’', '。', '、', '？', '！', '，'];
}
