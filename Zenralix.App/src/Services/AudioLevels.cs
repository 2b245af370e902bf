using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// The latest captured level per direction (the customer's return and the agent's microphone,
/// 0..1 RMS), written on the capture threads and read by the window's meters at their own pace.
/// </summary>
public sealed class AudioLevels : IDisposable
{
    private readonly IAudioHost audio;
    private double incoming;
    private double outgoing;

    public AudioLevels(IAudioHost audio)
    {
        ArgumentNullException.ThrowIfNull(audio);
        this.audio = audio;
        audio.FrameCaptured += OnFrame;
    }

    public double Incoming => Volatile.Read(ref incoming);

    public double Outgoing => Volatile.Read(ref outgoing);

    public void Dispose() => audio.FrameCaptured -= OnFrame;

    private void OnFrame(Direction direction, CapturedFrame frame)
    {
        if (direction == Direction.Incoming)
        {
            Volatile.Write(ref incoming, frame.Rms);
        }
        else
        {
            Volatile.Write(ref outgoing, frame.Rms);
        }
    }
}
