namespace Zenralix.Audio;

/// <summary>
/// A failure of the audio host or of a WASAPI call. <see cref="Exception.HResult"/> carries the
/// call's HRESULT when there was one, so a caller can tell a lost endpoint from a refused format.
/// </summary>
public sealed class AudioHostException : Exception
{
    public AudioHostException(string message, int hr = 0)
        : base(message)
    {
        if (hr != 0)
            HResult = hr;
    }
}
