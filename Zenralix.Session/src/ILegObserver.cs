using Zenralix.Api;
using Zenralix.Core;

namespace Zenralix.Session;

/// <summary>
/// What a leg tells its session.
/// </summary>
public interface ILegObserver
{
    // Direction rides with every report, so one implementation can serve both legs
    // without binding to either.
    void OnState(Direction direction, TranslateState state);
    /// <summary>
    /// Called once per decoded chunk of model audio for the given leg.
    /// </summary>
    void OnAudio(Direction direction, DecodedAudio audio);
    void OnTranscript(Direction direction, DecodedTranscript transcript);
    void OnUtteranceEnd(Direction direction, string leg);
    void OnMinted(Direction direction, MintResult mint);
    void OnDetectedLanguage(Direction direction, string code);
    void OnPhraseEnded(Direction direction);
    /// <summary>
    /// terminal marks an error that ends the leg; vendorText marks a message taken from the
    /// provider as it stands.
    /// </summary>
    void OnError(Direction direction, string message, string code, bool terminal, string? raw = null, bool vendorText = false);
}
