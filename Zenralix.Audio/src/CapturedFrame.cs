namespace Zenralix.Audio;

/// <summary>
/// One captured frame's raw PCM and its RMS. Pcm is valid only for the
/// duration of the call and must not be retained.
/// </summary>
public readonly ref struct CapturedFrame
{
    /// <summary>
    /// A ref struct cannot be boxed or stored on the heap, which is why Pcm cannot outlive the
    /// call.
    /// </summary>
    public required ReadOnlySpan<short> Pcm { get; init; }

    /// <summary>
    /// RMS of Pcm, computed by the producer.
    /// </summary>
    public required double Rms { get; init; }
}
