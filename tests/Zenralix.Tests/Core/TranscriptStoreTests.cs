/*
 * Feeds decoded transcript results into a TranscriptStore running on a clock that the test
 * advances, and checks how lines are revised, split, closed and published. It also checks the
 * sentence-boundary helpers the store uses to split lines.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class TranscriptStoreTests
{
    /// <summary>
    /// The store reads this field through the lambda passed to its constructor, so advancing it
    /// moves the store's clock.
    /// </summary>
    private DateTimeOffset now = new(2030, 1, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds one decoded result for a leg, with at most one concluded and one tentative segment
    /// and an optional end of turn.
    /// </summary>
    private static DecodedTranscript Said(string leg, string? concluded = null, string? tentative = null, bool endsTurn = false) => new()
    {
        Leg = leg,
        Concluded = concluded is null ? [] : [new TranscriptSegment { Text = concluded }],
        Tentative = tentative is null ? [] : [new TranscriptSegment { Text = tentative }],
        EndsTurn = endsTurn,
    };

    [Fact]
    public void Results_are_revised_on_one_line_and_a_finished_translation_closes_the_turn()
    {
        var store = new TranscriptStore(() => now);
        var published = 0;
        store.Changed += _ => published++;

        store.Apply(Direction.Incoming, Said("source", tentative: "Hel"));
        store.Apply(Direction.Incoming, Said("source", "Hi.", "How are"));
        var line = Assert.Single(store.Items);
        // The second result revises the same line: concluded Hi. joined with tentative How are;
        // the line stays open.
        Assert.Equal("Hi. How are", line.Text);
        Assert.Equal("Hi.", line.Concluded);
        Assert.False(line.Final);

        store.Apply(Direction.Incoming, Said("source", "How are you"));
        store.Apply(Direction.Incoming, Said("target", "Hallo."));

        // The source line is split at its first sentence: the head is translated, the rest goes on.
        Assert.Collection(store.Items,
            head => { Assert.Equal("Hi.", head.Text); Assert.True(head.Final); },
            target => { Assert.Equal("target", target.Leg); Assert.True(target.Final); },
            rest => { Assert.Equal("How are you", rest.Text); Assert.False(rest.Final); Assert.Equal(store.Items[0].Id, rest.SplitFrom); });

        store.Apply(Direction.Incoming, Said("source", endsTurn: true));
        Assert.All(store.Items, i => Assert.True(i.Final));
        // Each of the five Apply calls published once.
        Assert.Equal(5, published);

        store.Purge();
        Assert.Empty(store.Items);
        // Purge publishes as well, bringing the count to six.
        Assert.Equal(6, published);
    }

    [Fact]
    public void A_pause_or_the_other_side_speaking_starts_a_new_line()
    {
        var store = new TranscriptStore(() => now);
        store.Apply(Direction.Outgoing, Said("source", "Yes"));
        now += TimeSpan.FromSeconds(1);
        // The other direction speaking closes Yes and starts a new incoming line.
        store.Apply(Direction.Incoming, Said("source", "Okay", "and"));
        now += TimeSpan.FromSeconds(0.5);
        // Half a second later the same line continues, and the tentative and is replaced by then.
        store.Apply(Direction.Incoming, Said("source", "then"));
        now += TranscriptStore.PhrasePause;
        // Waiting a full PhrasePause closes Okay then and starts a fresh line.
        store.Apply(Direction.Incoming, Said("source", "Later"));

        Assert.Collection(store.Items,
            other => { Assert.Equal("Yes", other.Text); Assert.True(other.Final); },
            first => { Assert.Equal("Okay then", first.Text); Assert.True(first.Final); },
            second => { Assert.Equal("Later", second.Text); Assert.False(second.Final); });
    }

    [Fact]
    public void Sentence_boundaries_skip_decimals_and_closers()
    {
        // Neither the decimal point in 3.14 nor the dots in e.g. count as a sentence end, so the
        // result is -1.
        Assert.Equal(-1, TranscriptStore.FirstSentenceEnd("It is 3.14 e.g.x"));
        // The closing quote belongs to the sentence, so the end is index 6, just past the quote in
        // Wait!".
        Assert.Equal(6, TranscriptStore.FirstSentenceEnd("Wait!\" Then"));
        // A question mark followed by a closing parenthesis and a trailing space still ends a
        // sentence.
        Assert.True(TranscriptStore.EndsSentence("Done?) "));
        Assert.False(TranscriptStore.EndsSentence("Not yet"));
    }
}
