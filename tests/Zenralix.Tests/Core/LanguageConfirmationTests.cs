/*
 * Drives LanguageConfirmation one phrase at a time with Heard and PhraseEnded, showing that tags
 * count by language regardless of region. Two agent-language phrase wins latch, a foreign tag
 * heard before any agent tag ends confirmation at once, and a tie decides nothing.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class LanguageConfirmationTests
{
    [Fact]
    public void The_agent_language_winning_two_exchanges_latches()
    {
        var confirmation = new LanguageConfirmation("en-US");
        // Heard returns null while nothing has been decided; en-GB and later en both count for the
        // agent's en-US.
        Assert.Null(confirmation.Heard("en-GB"));
        Assert.Null(confirmation.Heard("fr"));
        Assert.Null(confirmation.Heard("en"));
        // The phrase ends with two agent tags against one foreign tag, so the agent language wins
        // its first exchange.
        Assert.Equal(new PhraseOutcome(PhraseVerdict.AgentLanguageFirst, "en"), confirmation.PhraseEnded());

        confirmation.Heard("en-AU");
        // A second agent win latches; after that, foreign tags are ignored and later phrases
        // return None.
        Assert.Equal(new PhraseOutcome(PhraseVerdict.Latch, "en-AU"), confirmation.PhraseEnded());
        Assert.Null(confirmation.Heard("de"));
        Assert.Equal(PhraseVerdict.None, confirmation.PhraseEnded().Verdict);
    }

    [Fact]
    public void A_foreign_language_before_the_agent_ends_confirmation_at_once()
    {
        var confirmation = new LanguageConfirmation("en");
        // The foreign tag heard first is returned at once with its region; later tags return null
        // and the window end confirms nothing.
        Assert.Equal("fr-CA", confirmation.Heard("fr-CA"));
        Assert.Null(confirmation.Heard("fr"));
        Assert.False(confirmation.TryConfirmAtWindowEnd());
    }

    [Fact]
    public void A_tie_settles_nothing_and_the_window_end_confirms_a_lone_agent_win()
    {
        var confirmation = new LanguageConfirmation("en");
        confirmation.Heard("en");
        confirmation.Heard("fr");
        // One en against one fr is a tie and yields None.
        Assert.Equal(PhraseVerdict.None, confirmation.PhraseEnded().Verdict);

        confirmation.Heard("fr");
        Assert.Equal(new PhraseOutcome(PhraseVerdict.OtherLanguage, "fr"), confirmation.PhraseEnded());
        Assert.False(confirmation.TryConfirmAtWindowEnd());

        var lone = new LanguageConfirmation("en");
        lone.Heard("en");
        lone.PhraseEnded();
        // A single agent win with no contrary phrase is enough for the window end to confirm.
        Assert.True(lone.TryConfirmAtWindowEnd());
    }
}
