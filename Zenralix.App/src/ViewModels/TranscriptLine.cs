using System.Globalization;
using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// A transcript turn as a view model.
///
/// Turns update in place — interim text revises, and the final replaces it —
/// so every property raises change rather than the line being recreated.
/// </summary>
public sealed class TranscriptLine : ObservableObject
{
    bool final;
    bool hasTranslation;
    string text = string.Empty;
    string meta = string.Empty;
    string translated = string.Empty;
    string translatedMeta = string.Empty;

    public TranscriptLine(long id, Direction direction, string leg)
    {
        Id = id;
        Direction = direction;
        Leg = leg;
    }

    public long Id { get; }
    public Direction Direction { get; }
    public string Leg { get; }

    /// <summary>
    /// The item id of the translation side when the two halves are separate items — realtime
    /// text parity, where the translation trails its own source on a later commitment.
    /// </summary>
    public long TranslatedId { get; set; }

    /// <summary>
    /// The translated half while this line is showing both languages at once — streamed speech
    /// captions, which want the translation above the spoken text rather than a tag on it. Empty
    /// when only one language is on.
    /// </summary>
    public string TranslatedText
    {
        get => translated;
        set
        {
            // Set reports whether the value changed, so the halves are only re-raised on a real
            // change; an identical revision raises nothing.
            if (Set(ref translated, value, nameof(TranslatedText)))
            {
                // Derived from the new value here rather than computed, so bindings on
                // HasTranslation hear of it through its own change event.
                HasTranslation = value.Length > 0;
                // The primary and secondary halves read TranslatedText, so their bindings must
                // hear of it too.
                RaiseHalves();
            }
        }
    }

    /// <summary>The tag for <see cref="TranslatedText"/> — its language and provenance.</summary>
    public string TranslatedMeta
    {
        get => translatedMeta;
        set { if (Set(ref translatedMeta, value, nameof(TranslatedMeta))) RaiseHalves(); }
    }

    public bool HasTranslation
    {
        get => hasTranslation;
        // Private, so it can only follow TranslatedText; a line never claims a translation it does
        // not carry.
        private set { if (Set(ref hasTranslation, value, nameof(HasTranslation))) RaiseHalves(); }
    }

    /// <summary>
    /// The half of the turn the customer asked for. For a translation turn that is the translation
    /// (<see cref="Text"/> is what was spoken and is only context); for a transcription turn it is
    /// <see cref="Text"/>, unless the whole point of the turn was the translation.
    /// </summary>
    public string PrimaryText =>
        LeadsWithTranslation ? TranslatedText : Text;

    /// <summary>
    /// Picks the same half as PrimaryText, so a text and its tag never come from different halves.
    /// </summary>
    public string PrimaryMeta => LeadsWithTranslation ? TranslatedMeta : Meta;

    /// <summary>
    /// The companion half — the spoken text next to a translation turn's translation, or the
    /// translation next to a transcription turn's words. Empty where there is no such half.
    /// </summary>
    public string SecondaryText =>
        Text.Length == 0 ? string.Empty : Direction == Direction.Incoming ? Text : TranslatedText;

    /// <summary>
    /// Mirrors SecondaryText's choice; both are empty until Text arrives, because before then the
    /// translation is already the primary.
    /// </summary>
    public string SecondaryMeta =>
        Text.Length == 0 ? string.Empty : Direction == Direction.Incoming ? Meta : TranslatedMeta;

    /// <summary>A translation turn (inbound, or still waiting for its text).</summary>
    bool LeadsWithTranslation => Direction == Direction.Incoming || Text.Length == 0;

    /// <summary>
    /// Read through SecondaryText, so it is raised alongside it in RaiseHalves.
    /// </summary>
    public bool HasSecondary => SecondaryText.Length > 0;

    /// <summary>
    /// Every input to the derived halves calls this, because the derived properties have no backing
    /// field to raise on their own.
    /// </summary>
    void RaiseHalves()
    {
        Raise(nameof(PrimaryText));
        Raise(nameof(PrimaryMeta));
        Raise(nameof(SecondaryText));
        Raise(nameof(SecondaryMeta));
        Raise(nameof(HasSecondary));
    }

    /// <summary>Who spoke: the outbound voice is the agent's, inbound is the customer's.</summary>
    public string Speaker =>
        Direction == Direction.Outgoing ? Loc.T("SpeakerAgent") : Loc.T("SpeakerCustomer");

    /// <summary>
    /// When the turn began, so a reader can tell how old a line is without any connection back to
    /// the moment. An earlier layout had no time at all, which left "goodbye" reading as though it
    /// were said far more recently than "hello".
    /// </summary>
    public DateTimeOffset At { get; init; }

    /// <summary>
    /// The heading above the turn — speaker and time. It distinguishes turns, so translating it
    /// with the surrounding copy would leave nothing that does.
    /// </summary>
    public string Heading =>
        At == default
            ? Speaker
            : $"{Speaker} · {At.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)}";

    public string Text
    {
        get => text;
        // Text decides LeadsWithTranslation, so a line created with only a translation switches
        // its halves round once spoken text arrives.
        set { if (Set(ref text, value, nameof(Text))) RaiseHalves(); }
    }

    /// <summary>
    /// False while the text is still a streaming prediction the session may replace, shown italic.
    /// </summary>
    public bool IsFinal
    {
        get => final;
        // IsTentative is derived from the same field, so its binding is raised here as well.
        set { if (Set(ref final, value, nameof(IsFinal))) Raise(nameof(IsTentative)); }
    }

    public bool IsTentative => !final;

    /// <summary>
    /// How this turn was made, shown in small print — the service that produced it and whether it
    /// was heard or read. Empty when there is nothing beyond what the text itself says.
    /// </summary>
    public string Meta
    {
        get => meta;
        set { if (Set(ref meta, value, nameof(Meta))) RaiseHalves(); }
    }
}
