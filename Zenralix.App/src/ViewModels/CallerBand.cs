using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// Maps the caller's audio story to localization keys. The presentation never infers
/// the audience of an untranslated signal; it names what ships.
/// </summary>
public static class CallerBand
{
    /// <summary>
    /// Returns the localized string key for the primary caller description.
    /// </summary>
    /// <param name="caller">The current caller state.</param>
    public static string Key(CallerAudioState caller)
    {
        ArgumentNullException.ThrowIfNull(caller);

        // What the caller can hear in this state. "hears you" is a deliberate statement
        // that this agent's translated voice reaches the customer; "raw" means the
        // untranslated voice does.
        bool raw = caller.HearsAgentUntranslated;

        // An unlisted state yields an empty key rather than throwing, so the page must tolerate a
        // blank description when new states are added.
        return caller.State switch
        {
            CallerAudio.Live => "CallerHearsYou",
            CallerAudio.Waiting => raw ? "CallerHearsRawWaiting" : "CallerSilentWaiting",
            CallerAudio.Held => "CallerSilentHeld",
            CallerAudio.CaptionsOnly => raw ? "CallerHearsRawCaptions" : "CallerSilentCaptions",
            CallerAudio.Recovering => raw ? "CallerHearsRawRecovering" : "CallerSilentRecovering",
            CallerAudio.Failed => Failure(caller),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Returns the localized string key for the fallback line, depending on whether the
    /// caller hears the untranslated voice.
    /// </summary>
    public static string FallbackKey(CallerAudioState caller)
    {
        ArgumentNullException.ThrowIfNull(caller);

        // Only two outcomes exist here; the caller's State is not consulted, so this line can
        // disagree with Key for a held or failed caller.
        return caller.HearsAgentUntranslated
            ? "CallerFallbackRaw"
            : "CallerFallbackManual";
    }

    private static string Failure(CallerAudioState caller)
    {
        string key;
        // Reason codes are matched as exact, case-sensitive strings; any unrecognised or null code
        // falls through to the provider wording.
        switch (caller.ReasonCode)
        {
            // Entitlement and audio-graph failures sit above the provider path: the
            // provider may be healthy, so naming the provider here would mislead.
            case "entitlement":
                key = caller.HearsAgentUntranslated
                    ? "CallerHearsRawFailedEntitlement"
                    : "CallerSilentFailedEntitlement";
                break;
            // Audio-graph failure always reads as silent, whatever HearsAgentUntranslated says.
            case "audio_graph":
                key = "CallerSilentFailedAudio";
                break;
            // A muted endpoint must not blame the link or the provider.
            case "endpoint_muted":
                // A muted endpoint is always reported as silent, regardless of whether raw audio
                // is flagged.
                key = "CallerSilentEndpointMuted";
                break;
            // The caller's audio path to the bridge is the problem; say so instead of
            // defaulting to a provider or session claim.
            case "customer_unheard":
                key = caller.HearsAgentUntranslated
                    ? "CallerHearsRawCustomerUnheard"
                    : "CallerSilentCustomerUnheard";
                break;
            default:
                key = caller.HearsAgentUntranslated
                    ? "CallerHearsRawFailedProvider"
                    : "CallerSilentFailedProvider";
                break;
        }
        return key;
    }
}
