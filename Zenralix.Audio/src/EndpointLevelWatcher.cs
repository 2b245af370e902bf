using System.Runtime.InteropServices;
using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>
/// Change notifications for the Zenralix endpoint levels. Each held endpoint is
/// registered with an <c>IAudioEndpointVolumeCallback</c>. The callback carries
/// no payload, and consumers re-read the levels through <see cref="Read"/>.
/// An endpoint that cannot be registered is still held and read.
/// </summary>
public sealed class EndpointLevelWatcher : IDisposable
{
    private readonly DeviceEnumerator _devices;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Held> _held = new(StringComparer.Ordinal);
    private readonly Callback _callback;
    private long _handlerFaults;
    private bool _disposed;

    public EndpointLevelWatcher(DeviceEnumerator devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        _devices = devices;
        _callback = new Callback(this);
    }

    /// <summary>
    /// An endpoint's level changed. Payload-free: the consumer re-reads
    /// through <see cref="Read"/>. Handlers run on the audio stack's
    /// notification thread, not on the caller's thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// How many attached handlers have thrown while being raised.
    /// </summary>
    public long HandlerFaults => Interlocked.Read(ref _handlerFaults);

    /// <summary>
    /// Bind to the endpoints found in the given device list and register for
    /// change notifications. A held endpoint whose id no longer matches is
    /// unregistered and released.
    /// </summary>
    public void Attach(IReadOnlyList<AudioDevice> all)
    {
        ArgumentNullException.ThrowIfNull(all);

        using Lock.Scope scope = _gate.EnterScope();
        // Attaching after Dispose would hold COM objects that nothing ever releases.
        if (_disposed) return;

        foreach ((string name, bool capture) in EndpointLevelReader.Four)
        {
            string? want = EndpointLevelReader.FindOwn(all, name, capture)?.Id;

            if (_held.TryGetValue(name, out Held? held))
            {
                // The same id is already held and registered, so the existing binding is kept as
                // it is.
                if (string.Equals(held.Id, want, StringComparison.Ordinal)) continue;
                // The endpoint changed id: stop listening to the old one.
                _held.Remove(name);
                // The old endpoint is released before a replacement is activated, so a name never
                // holds two volumes.
                Release(held);
            }
            // With no matching device, the name stays unheld and Read reports null for it.
            if (want is null) continue;

            IAudioEndpointVolume? volume = EndpointLevelReader.TryActivate(_devices, want);
            // If activation fails, the name is simply left out until a later Attach finds it.
            if (volume is null) continue;

            bool registered;
            // A negative HRESULT or a COM exception both count as not registered, and Release then
            // skips unregistering.
            try { registered = volume.RegisterControlChangeNotify(_callback) >= 0; }
            catch (COMException) { registered = false; }

            // An endpoint we cannot register for is still held so it can be read.
            _held[name] = new Held(want, volume, registered);
        }
    }

    /// <summary>
    /// The current reading for each Zenralix endpoint; null for an endpoint
    /// that is not held or could not be read.
    /// </summary>
    public ZenralixEndpointLevels Read()
    {
        using Lock.Scope scope = _gate.EnterScope();
        // After Dispose every reading is null, the same as when no endpoints are held.
        if (_disposed) return new ZenralixEndpointLevels();

        return new ZenralixEndpointLevels
        {
            MeetingSpeaker = ReadHeld("Zenralix Meeting Speaker"),
            SpeakerReturn = ReadHeld("Zenralix Speaker Return"),
            MicFeed = ReadHeld("Zenralix Mic Feed"),
            MeetingMic = ReadHeld("Zenralix Meeting Microphone"),
        };
    }

    public void Dispose()
    {
        using Lock.Scope scope = _gate.EnterScope();
        if (_disposed) return;
        // Setting the flag under the lock makes a second Dispose, and any later Attach or Read, a
        // no-op.
        _disposed = true;

        foreach (Held held in _held.Values) Release(held);
        _held.Clear();
    }

    private EndpointLevel? ReadHeld(string name)
    {
        // Callers already hold _gate, which guards _held.
        if (!_held.TryGetValue(name, out Held? held)) return null;

        try { return EndpointLevelReader.ReadOne(held.Volume); }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException)
        {
            // The endpoint went away underneath us; no reading until the next Attach.
            return null;
        }
    }

    private void Release(Held held)
    {
        if (held.Registered)
        {
            try { held.Volume.UnregisterControlChangeNotify(_callback); }
            catch (Exception ex) when (ex is COMException or InvalidComObjectException) { }
        }
        // Release runs even when unregistering failed, so each held volume is released exactly
        // once.
        Marshal.ReleaseComObject(held.Volume);
    }

    /// <summary>
    /// Raises <see cref="Changed"/> to every handler in turn; a handler that
    /// throws is counted and does not stop the others.
    /// </summary>
    private void RaiseChanged()
    {
        // Copying the event to a local keeps the null check and the invocation on the same
        // delegate if a handler detaches meanwhile.
        Action? handlers = Changed;
        if (handlers is null) return;

        // Each handler is invoked on its own so that one throwing handler cannot stop the ones
        // after it.
        foreach (Delegate d in handlers.GetInvocationList())
        {
            try { ((Action)d)(); }
            catch (Exception)
            {
                Interlocked.Increment(ref _handlerFaults);
            }
        }
    }

    private sealed record Held(string Id, IAudioEndpointVolume Volume, bool Registered);

    /// <summary>
    /// Forwards every volume notification to the owning watcher.
    /// </summary>
#pragma warning disable CA1416
    private sealed class Callback(EndpointLevelWatcher owner) : IAudioEndpointVolumeCallback
    {
        public int OnNotify(nint data)
        {
            // This runs on the audio stack's thread without taking _gate, so a handler may call
            // Read, which takes the lock.
            owner.RaiseChanged();
            // Returning zero signals success to the audio stack whatever the handlers did.
            return 0;
        }
    }
#pragma warning restore CA1416
}
