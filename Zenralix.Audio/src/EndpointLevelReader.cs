using System.Runtime.InteropServices;
using Zenralix.Core;

namespace Zenralix.Audio;

// Volume and mute of the four Zenralix endpoints, read from their IAudioEndpointVolume.
// Each read is independent and every failure is a null for that one endpoint — never an exception.
public static class EndpointLevelReader
{
    // The four fixed endpoints, by the exact names this target gives them and the direction they must have.
    internal static readonly (string Name, bool IsCapture)[] Four =
    [
        ("Zenralix Meeting Speaker", false),
        ("Zenralix Speaker Return", true),
        ("Zenralix Mic Feed", false),
        ("Zenralix Meeting Microphone", true),
    ];

    // The four endpoints are read one after another.
    public static ZenralixEndpointLevels Read(DeviceEnumerator devices, IReadOnlyList<AudioDevice> all)
    {
        // Levels are read one endpoint after another; a missing or failing endpoint gives null
        // only for its own field.
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(all);
        return new()
        {
            MeetingSpeaker = ReadNamed(devices, all, "Zenralix Meeting Speaker", false),
            SpeakerReturn = ReadNamed(devices, all, "Zenralix Speaker Return", true),
            MicFeed = ReadNamed(devices, all, "Zenralix Mic Feed", false),
            MeetingMic = ReadNamed(devices, all, "Zenralix Meeting Microphone", true),
        };
    }

    public static ZenralixEndpointLevels Read(IReadOnlyList<AudioDevice> all)
    {
        // Opens and disposes a short-lived enumerator without a notification sink for a single
        // read.
        using var devices = new DeviceEnumerator(watchForChanges: false);
        return Read(devices, all);
    }

    // The enumerated Zenralix endpoint by exact name AND direction. Two friendly names can repeat across directions
    // (a render and a capture endpoint may share a caption), so direction is always checked too.
    internal static AudioDevice? FindOwn(IReadOnlyList<AudioDevice> all, string name, bool isCapture) =>
        Endpoints.FindOwn(all, name, isCapture);

    // Null as soon as one of the three reads returns a failure code.
    internal static EndpointLevel? ReadOne(IAudioEndpointVolume volume)
    {
        // The reads short-circuit: a failed scalar read skips the decibel and mute reads.
        if (volume.GetMasterVolumeLevelScalar(out float scalar) < 0
            || volume.GetMasterVolumeLevel(out float dB) < 0
            || volume.GetMute(out int mute) < 0)
        {
            return null;
        }

        // Any nonzero mute value counts as muted.
        return new EndpointLevel { Scalar = scalar, Decibels = dB, Muted = mute != 0 };
    }

    // Null for a device that disappeared, or one whose endpoint volume cannot be activated or read.
    internal static EndpointLevel? ReadOne(DeviceEnumerator devices, string id)
    {
        IAudioEndpointVolume? volume = TryActivate(devices, id);
        if (volume is null)
        {
            return null;
        }

        try
        {
            return ReadOne(volume);
        }
        catch (Exception error) when (error is COMException or InvalidComObjectException)
        {
            return null;
        }
        finally
        {
            // The caller of TryActivate owns the returned interface, so it is released here after
            // reading.
            Marshal.ReleaseComObject(volume);
        }
    }

    internal static IAudioEndpointVolume? TryActivate(DeviceEnumerator devices, string id)
    {
        IMMDevice? device = null;
        object? activated = null;
        try
        {
            device = devices.Open(id);
            Guid iid = Iids.IAudioEndpointVolume;
            if (device.Activate(ref iid, DeviceEnumerator.ClsctxAll, nint.Zero, out activated) < 0 || activated is null)
            {
                return null;
            }

            var volume = (IAudioEndpointVolume)activated;
            // Cleared once the cast succeeds so the finally block does not release the interface
            // being returned to the caller.
            activated = null;
            return volume;
        }
        catch (Exception error) when (error is AudioHostException or COMException or InvalidCastException or ObjectDisposedException)
        {
            return null;
        }
        finally
        {
            if (activated is not null) // non-null only when activation succeeded but the cast then failed
            {
                Marshal.ReleaseComObject(activated);
            }

            if (device is not null)
            {
                Marshal.ReleaseComObject(device);
            }
        }
    }

    private static EndpointLevel? ReadNamed(DeviceEnumerator devices, IReadOnlyList<AudioDevice> all, string name, bool isCapture)
    {
        AudioDevice? device = FindOwn(all, name, isCapture);
        return device is null ? null : ReadOne(devices, device.Id);
    }
}
