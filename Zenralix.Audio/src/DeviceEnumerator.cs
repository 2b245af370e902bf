/*
 * Opens a COM device enumerator, lists every active capture and then render endpoint as
 * AudioDevice records, and can forward MMDevAPI device notifications to DevicesChanged. Enumerate
 * calls Collect once per direction. Collect reads both default ids through DefaultIdFor, then
 * calls ReadFriendlyName and CanOpen on each endpoint, releasing each COM object it obtains in a
 * finally block. Open hands an IMMDevice to the caller, who must release it. After Dispose,
 * Enumerate, the default-id lookups and Open throw ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using Zenralix.Core;

namespace Zenralix.Audio;

// Enumerates every active render and capture endpoint and classifies which are Zenralix's own.
//
// The owner can keep one live enumerator to reuse COM and catch device add, remove, default-change,
// not merely friendly-name changes.
public sealed class DeviceEnumerator : IDisposable, IEndpointSource
{
    internal const int ClsctxAll = Wasapi.CLSCTX_ALL;

    private readonly IMMDeviceEnumerator _enumerator;
    private readonly NotificationSink _sink;
    private bool _disposed;

    // A failing subscriber is counted instead of unwinding the notification thread.
    private long _handlerFaults;

    public DeviceEnumerator(bool watchForChanges = true)
    {
        // Off Windows there are no Core Audio endpoints: the same failure callers already handle.
        if (!OperatingSystem.IsWindows())
            throw new AudioHostException("Audio endpoints are only available on Windows.");

        Guid enumeratorClass = Iids.MMDeviceEnumerator;
        Guid enumeratorInterface = Iids.IMMDeviceEnumerator;
        Hr.Check(Wasapi.CoCreateInstance(ref enumeratorClass, nint.Zero, ClsctxAll, ref enumeratorInterface, out var created),
            "CoCreateInstance(MMDeviceEnumerator)");
        _enumerator = (IMMDeviceEnumerator)created;

        if (watchForChanges)
        {
            _sink = new NotificationSink(this);
            // A negative HRESULT from registration clears _sink, so Dispose does not unregister a
            // callback that never took effect. The enumerator still works, but DevicesChanged
            // never fires.
            if (_enumerator.RegisterEndpointNotificationCallback(_sink) < 0)
            {
                _sink = null!;
            }
        }
    }

    // Raised when MMDevAPI reports a device being added, removed, changing state or becoming the default.
    public event Action? DevicesChanged;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit counter from being read torn in a 32-bit process while the
    /// notification thread increments it.
    /// </summary>
    public long HandlerFaults => Interlocked.Read(ref _handlerFaults);

    public IReadOnlyList<AudioDevice> Enumerate()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        List<AudioDevice> all = [];
        // Capture endpoints come first in the returned list, then render. A failed Hr.Check in
        // either pass throws out of Enumerate, and the partly filled list is dropped.
        Collect(Wasapi.eCapture, isCapture: true, all);
        Collect(Wasapi.eRender, isCapture: false, all);
        return all;
    }

    // The Zenralix endpoint with this name for the given direction, or null.
    public AudioDevice? FindByName(string name, bool isCapture) => Endpoints.FindOwn(Enumerate(), name, isCapture);

    // The system default endpoint id for the multimedia role.
    public string? DefaultId(bool isCapture) => DefaultIdFor(isCapture, Wasapi.eMultimedia);
    public string? ConsoleDefaultId(bool isCapture) => DefaultIdFor(isCapture, Wasapi.eConsole);

    private string? DefaultIdFor(bool isCapture, int role)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int dataFlow = isCapture ? Wasapi.eCapture : Wasapi.eRender;
        // A failed call, or no default endpoint for that flow, gives null rather than an
        // exception. Collect compares ids against it ordinally, so a null default marks no device
        // as default.
        if (_enumerator.GetDefaultAudioEndpoint(dataFlow, role, out var device) < 0 || device is null)
        {
            return null;
        }

        try
        {
            return device.GetId(out var id) >= 0 ? id : null;
        }
        finally
        {
            Marshal.ReleaseComObject(device);
        }
    }

    internal IMMDevice Open(string deviceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Hr.Check(_enumerator.GetDevice(deviceId, out var device), $"IMMDeviceEnumerator::GetDevice({deviceId})");
        // A success HRESULT with a null device is still treated as a failure. On success the
        // caller owns the returned device and must ReleaseComObject it.
        return device ?? throw new AudioHostException($"Endpoint {deviceId} did not open.", 0);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before anything is released, so a repeated Dispose returns early instead
        // of unregistering or releasing twice.
        _disposed = true;
        if (_sink is not null)
        {
            _enumerator.UnregisterEndpointNotificationCallback(_sink);
        }

        Marshal.ReleaseComObject(_enumerator);
    }

    private void Collect(int dataFlow, bool isCapture, List<AudioDevice> into)
    {
        // Only active endpoints are enumerated.
        const int EnumeratedStateMask = Wasapi.DEVICE_STATE_ACTIVE;
        Hr.Check(_enumerator.EnumAudioEndpoints(dataFlow, EnumeratedStateMask, out var collection), "IMMDeviceEnumerator::EnumAudioEndpoints");
        if (collection is null)
        {
            return;
        }

        // Both defaults are read once per direction, not once per endpoint. Each lookup opens and
        // releases its own device.
        string? defaultId = DefaultId(isCapture);
        string? consoleDefaultId = ConsoleDefaultId(isCapture);
        try
        {
            Hr.Check(collection.GetCount(out int count), "IMMDeviceCollection::GetCount");
            for (int i = 0; i < count; i++)
            {
                // Items that fail to load, or that have no id, are skipped, so fewer devices than
                // count can be added.
                if (collection.Item(i, out var device) < 0 || device is null)
                {
                    continue;
                }

                try
                {
                    if (device.GetId(out string? id) < 0 || id is null)
                    {
                        continue;
                    }

                    // An endpoint without a readable friendly name is listed under its id. That id
                    // is also what Endpoints.IsZenralix is given.
                    string name = ReadFriendlyName(device) ?? id;
                    into.Add(new AudioDevice
                    {
                        Id = id,
                        Name = name,
                        IsCapture = isCapture,
                        IsDefault = string.Equals(id, defaultId, StringComparison.Ordinal),
                        IsConsoleDefault = string.Equals(id, consoleDefaultId, StringComparison.Ordinal),
                        IsZenralixEndpoint = Endpoints.IsZenralix(name),
                        IsUsable = CanOpen(device),
                    });
                }
                finally
                {
                    // Runs on the continue path too, so a skipped endpoint is still released.
                    Marshal.ReleaseComObject(device);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(collection);
        }
    }

    // PKEY_Device_FriendlyName.
    private static string? ReadFriendlyName(IMMDevice device)
    {
        if (device.OpenPropertyStore(Wasapi.STGM_READ, out var props) < 0 || props is null)
        {
            return null;
        }

        // A PROPVARIANT is 16 bytes in a 32-bit process and 24 in a 64-bit one, so 32 bytes covers
        // both. Zeroing makes it VT_EMPTY, which PropVariantClear can clear when GetValue fails.
        const int PropVariantSize = 32;
        nint value = Marshal.AllocCoTaskMem(PropVariantSize);
        try
        {
            for (int i = 0; i < PropVariantSize; i++)
            {
                Marshal.WriteByte(value, i, 0);
            }

            var key = Wasapi.DeviceFriendlyName;
            if (props.GetValue(ref key, value) < 0)
            {
                return null;
            }

            // vt == VT_LPWSTR (31). The union's pwszVal follows the 8-byte header.
            if ((ushort)Marshal.ReadInt16(value) != Wasapi.VT_LPWSTR)
            {
                return null;
            }

            // On 32- and 64-bit alike the pointer sits at offset 8, after the 2-byte vt and three
            // reserved 2-byte fields.
            nint pointer = Marshal.ReadIntPtr(value, 8);
            // PtrToStringUni copies the string into managed memory before the finally block frees
            // the native one.
            return pointer == nint.Zero ? null : Marshal.PtrToStringUni(pointer);
        }
        finally
        {
            // PropVariantClear frees the string that the variant points to, so it must run before
            // the variant's own buffer is freed.
            Wasapi.PropVariantClear(value);
            Marshal.FreeCoTaskMem(value);
            Marshal.ReleaseComObject(props);
        }
    }

    private static bool CanOpen(IMMDevice device)
    {
        nint mixFormat = nint.Zero;
        object? client = null;
        try
        {
            var audioClient = Iids.IAudioClient;
            // An endpoint counts as usable only if an audio client can be activated and its mix
            // format read. Any failure here, whether an HRESULT or a thrown COM or cast exception,
            // reports false rather than aborting enumeration.
            if (device.Activate(ref audioClient, ClsctxAll, nint.Zero, out client) < 0 || client is null)
            {
                return false;
            }

            return ((IAudioClient2)client).GetMixFormat(out mixFormat) >= 0;
        }
        catch (COMException)
        {
            return false;
        }
        catch (InvalidCastException)
        {
            return false;
        }
        finally
        {
            if (mixFormat != nint.Zero)
            {
                // The mix format is allocated by GetMixFormat, so it is freed with FreeCoTaskMem.
                Marshal.FreeCoTaskMem(mixFormat);
            }

            if (client is not null)
            {
                Marshal.ReleaseComObject(client);
            }
        }
    }

    // Receives MMDevAPI notifications; every method returns S_OK.
    private sealed class NotificationSink(DeviceEnumerator owner) : IMMNotificationClient
    {
        public int OnDeviceStateChanged(string deviceId, int newState) { owner.RaiseChanged(); return 0; }
        public int OnDeviceAdded(string deviceId) { owner.RaiseChanged(); return 0; }
        public int OnDeviceRemoved(string deviceId) { owner.RaiseChanged(); return 0; }
        public int OnDefaultDeviceChanged(int flow, int role, string? defaultDeviceId) { owner.RaiseChanged(); return 0; }
        /// <summary>
        /// Property changes, friendly-name changes among them, return S_OK without raising
        /// DevicesChanged.
        /// </summary>
        public int OnPropertyValueChanged(string deviceId, PropertyKey key) => 0;
    }

    private void RaiseChanged()
    {
        // Copying the delegate into a local means a subscriber removed on another thread cannot
        // null it between the check and the loop.
        Action? subscribers = DevicesChanged;
        if (subscribers is null)
        {
            return;
        }

        // Invoke subscribers individually: a delegate that throws is counted, and the rest still run.
        foreach (var subscriber in subscribers.GetInvocationList())
        {
            // Notifications arrive on an MMDevAPI thread. An exception from one subscriber
            // increments _handlerFaults, which HandlerFaults exposes, and the remaining
            // subscribers still run.
            try { ((Action)subscriber)(); }
            catch (Exception) { Interlocked.Increment(ref _handlerFaults); }
        }
    }
}
