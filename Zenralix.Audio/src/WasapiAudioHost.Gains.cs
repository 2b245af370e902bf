namespace Zenralix.Audio;

public sealed partial class WasapiAudioHost
{
    /// <summary>
    /// The gain the untranslated original is mixed at under a render leg's translation: the mic
    /// feed carries the outgoing original, the headset the incoming one.
    /// </summary>
    private double OriginalGainOf(AudioLeg leg) => leg == AudioLeg.MicFeed
        ? Volatile.Read(ref _originalGainOutgoing)
        : Volatile.Read(ref _originalGainIncoming);
}
