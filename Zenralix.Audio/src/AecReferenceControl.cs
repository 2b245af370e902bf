using System.Runtime.InteropServices;

namespace Zenralix.Audio;

/// <summary>
/// Points the microphone's echo canceller at the render endpoint the far side is played on, so
/// the agent's headset bleed is cancelled against the right reference. Needs an initialized
/// capture client whose endpoint has an AEC effect that allows it (Windows 11 22621 and later);
/// elsewhere GetService answers E_NOINTERFACE and the hr says so.
/// </summary>
internal static class AecReferenceControl
{
    private const int ENoInterface = unchecked((int)0x80004002);
    private const long ProbeBufferHns = 200_000;

    /// <summary>Sets the reference on <paramref name="client"/>; a null render id lets Windows choose.</summary>
    public static bool TryApply(IAudioClient2? client, string? renderEndpointId, out int hr)
    {
        hr = ENoInterface;
        if (client is null)
            return false;

        var iid = Iids.IAcousticEchoCancellationControl;
        object? service = null;
        try
        {
            hr = client.GetService(ref iid, out service);
            if (hr < 0)
                return false;
            if (service is not IAcousticEchoCancellationControl control)
            {
                hr = ENoInterface;
                return false;
            }

            hr = control.SetEchoCancellationRenderEndpoint(renderEndpointId);
            return hr >= 0;
        }
        catch (COMException ex)
        {
            hr = ex.HResult;
            return false;
        }
        finally
        {
            if (service is not null)
                Marshal.ReleaseComObject(service);
        }
    }

    /// <summary>
    /// Whether the microphone takes a reference at all, found on a short-lived client opened the
    /// way the mic leg opens (Communications category, shared mix format).
    /// </summary>
    public static bool Probe(DeviceEnumerator devices, string micDeviceId, string? renderDeviceId, out int hr)
    {
        var device = devices.Open(micDeviceId);
        object? activated = null;
        var mixFormat = nint.Zero;
        try
        {
            var iid = Iids.IAudioClient;
            hr = device.Activate(ref iid, Wasapi.CLSCTX_ALL, nint.Zero, out activated);
            if (hr < 0)
                return false;
            if (activated is not IAudioClient2 client)
            {
                hr = ENoInterface;
                return false;
            }

            var properties = WasapiAudioHost.ClientPropertiesFor(AudioLeg.AgentMic);
            client.SetClientProperties(ref properties);
            hr = client.GetMixFormat(out mixFormat);
            if (hr < 0)
                return false;
            hr = client.Initialize(Wasapi.AUDCLNT_SHAREMODE_SHARED, 0, ProbeBufferHns, 0, mixFormat, nint.Zero);
            return hr >= 0 && TryApply(client, renderDeviceId, out hr);
        }
        finally
        {
            if (mixFormat != nint.Zero)
                Wasapi.CoTaskMemFree(mixFormat);
            if (activated is not null)
                Marshal.ReleaseComObject(activated);
            Marshal.ReleaseComObject(device);
        }
    }
}
