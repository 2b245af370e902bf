namespace Zenralix.Core;

/// <summary>Languages named by base tag — <c>fr-CA</c> and <c>fr</c> are the same language here.</summary>
public static class LanguageTags
{
    private static readonly char[] Separators = ['-', '_'];

    /// <summary>
    /// The primary language subtag, lowercased. Null for input that names no language at all.
    /// </summary>
    public static string? Base(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }

        // Only the part before the first '-' or '_' is kept: "fr-CA" and "FR_ca" both become "fr".
        // Input like "-CA" leaves an empty head and yields null.
        string head = tag.Split(Separators, 2)[0].Trim();
        return head.Length == 0 ? null : head.ToLowerInvariant();
    }

    /// <summary>Whether two tags name the same language, regardless of region.</summary>
    public static bool Same(string? a, string? b)
    {
        string? ab = Base(a);
        // Two unnamed languages are never the same: null or blank on either side gives false.
        return ab is not null && string.Equals(ab, Base(b), StringComparison.Ordinal);
    }
}

/// <summary>What the end of a phrase decided.</summary>
public enum PhraseVerdict
{
    /// <summary>Nothing settled.</summary>
    None,

    /// <summary>The agent's language won its first exchange.</summary>
    AgentLanguageFirst,

    /// <summary>A language other than the agent's won the exchange.</summary>
    OtherLanguage,

    /// <summary>The same language won a second exchange; the decision is final.</summary>
    Latch,
}

/// <param name="Verdict">What the language was.</param>
/// <param name="Tag">The winning language's tag, or null when nothing was settled.</param>
public readonly record struct PhraseOutcome(PhraseVerdict Verdict, string? Tag);

/// <summary>
/// Decides whether an exchange has settled on a language, from what speech recognition detected
/// rather than from what the agent reports.
/// </summary>
public sealed class LanguageConfirmation
{
    /// <summary>The number of phrases in one confirmation.</summary>
    public const int Phrases = 2;

    private readonly string? _agentBase;
    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<string, (int Count, string Tag)> _phrase = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _won = new(StringComparer.Ordinal);

    private bool _agentHeard;
    private bool _done;

    /// <summary>
    /// An agent language that names nothing leaves _agentBase null. Then no heard language counts
    /// as the agent's, and the first phrase heard ends the confirmation.
    /// </summary>
    public LanguageConfirmation(string? agentLanguage)
    {
        _agentBase = LanguageTags.Base(agentLanguage);
    }

    /// <summary>
    /// Records a detected phrase language. Returns the tag when a language other than the agent's
    /// is heard before the agent's own has been heard (which ends the confirmation); otherwise null.
    /// </summary>
    public string? Heard(string? tag)
    {
        string? language = LanguageTags.Base(tag);
        if (language is null)
        {
            return null;
        }

        using System.Threading.Lock.Scope guard = this._gate.EnterScope();
        if (this._done)
        {
            return null;
        }

        bool inOurLanguage = string.Equals(language, this._agentBase, StringComparison.Ordinal);

        // Any foreign phrase before the agent's language has been heard ends confirmation at once.
        // Once the agent's language has been heard, foreign phrases are only counted.
        if (!inOurLanguage && !this._agentHeard)
        {
            this._done = true;
            return tag;
        }

        this._agentHeard |= inOurLanguage;
        int seen = this._phrase.TryGetValue(language, out (int Count, string Tag) existing) ? existing.Count : 0;
        // The last raw tag heard for a base is kept, so "fr-CA" then "fr-FR" reports "fr-FR" if
        // French wins.
        this._phrase[language] = (seen + 1, tag);
        return null;
    }

    /// <summary>
    /// Ends the current exchange and decides which language won it, over every language heard in it.
    /// </summary>
    public PhraseOutcome PhraseEnded()
    {
        using System.Threading.Lock.Scope guard = this._gate.EnterScope();
        if (this._done)
        {
            return new PhraseOutcome(PhraseVerdict.None, null);
        }

        string? topLanguage = null;
        (int Count, string Tag) top = default;
        bool tied = false;
        // Tie detection depends on iteration order. A tie at a lower count is reset when a higher
        // count follows, so only a tie at the maximum suppresses a verdict.
        foreach ((string language, (int count, string tag)) in this._phrase)
        {
            if (topLanguage is null || count > top.Count)
            {
                topLanguage = language;
                top = (count, tag);
                tied = false;
            }
            else if (count == top.Count)
            {
                // Two languages heard equally often have not settled anything.
                tied = true;
            }
        }

        // Counts are per exchange: they are cleared even when the exchange ends tied or empty.
        this._phrase.Clear();

        if (topLanguage is null || tied)
        {
            return new PhraseOutcome(PhraseVerdict.None, null);
        }

        // Wins accumulate across exchanges, and wins need not be consecutive. Agent, other, agent
        // latches the agent's language.
        int wonBefore = this._won.GetValueOrDefault(topLanguage);
        int won = wonBefore + 1;
        this._won[topLanguage] = won;

        // A second exchange won by the same language makes the decision final.
        if (won >= Phrases)
        {
            this._done = true;
            return new PhraseOutcome(PhraseVerdict.Latch, top.Tag);
        }

        if (!string.Equals(topLanguage, this._agentBase, StringComparison.Ordinal))
        {
            return new PhraseOutcome(PhraseVerdict.OtherLanguage, top.Tag);
        }

        // AgentLanguageFirst is reported only when this is the first win of any language. After
        // another language has won once, an agent win returns None.
        return wonBefore == 0 && this._won.Count == 1
            ? new PhraseOutcome(PhraseVerdict.AgentLanguageFirst, top.Tag)
            : new PhraseOutcome(PhraseVerdict.None, null);
    }

    /// <summary>
    /// Confirms the agent's language at the end of the window without a phrase end, when the agent's
    /// language is the only one that has won an exchange and no other language is pending.
    /// </summary>
    public bool TryConfirmAtWindowEnd()
    {
        using System.Threading.Lock.Scope guard = this._gate.EnterScope();
        if (this._done || this._agentBase is null || this._won.Count != 1 ||
            !this._won.ContainsKey(this._agentBase) ||
            this._phrase.Count > (this._phrase.ContainsKey(this._agentBase) ? 1 : 0))
        {
            return false;
        }

        this._done = true;
        return true;
    }
}
