using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>
/// The audio graph as the session and the app drive it: open and close it, feed it translated
/// speech, steer what each side hears, and read what it captured and how it is doing. The session
/// holds only this, so a call can run over another device than WASAPI.
/// </summary>
public interface IAudioHost
{
    /// <summary>Every 10 ms block each capture leg delivers, as 16 kHz PCM, on the capture thread.</summary>
    event FrameHandler? FrameCaptured;

    AudioHealth Health { get; }
    LatencyMonitor Latency { get; }
    bool IsOpen { get; }

    IReadOnlyList<AudioDevice> Enumerate();
    Task OpenAsync(DeviceRoles roles, CancellationToken ct);
    Task<LegOpenResult> OpenLegsAsync(AudioLeg legs, DeviceRoles roles, CancellationToken ct);
    Task CloseAsync();
    Task CloseLegsAsync(AudioLeg legs);
    GraphEndpoints ResolveEndpoints(DeviceRoles roles);
    bool TrySetAecReference(string micDeviceId, string? renderDeviceId, out int hr);

    void Play(Direction direction, ReadOnlySpan<short> pcm, int sampleRate);
    void Flush(Direction direction);
    void SetGain(Direction direction, double value);
    void SetOriginalGain(Direction direction, double value);
    void SetBargeIn(bool incoming, bool outgoing);
    void SetPassThrough(bool enabled);
    void SetCallerHearsUntranslated(bool audible);
    void SetOutboundSilenced(bool silenced, bool rawFallbackAllowed = true, bool rawFallbackForced = false);
}
