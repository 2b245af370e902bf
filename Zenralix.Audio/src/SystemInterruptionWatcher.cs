using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Zenralix.Audio;

/// <summary>
/// Watches for the two system events that mustn't be confused with an audio device fault: the OS
/// suspending or resuming (power save, lid close/open), and the console session change (lock/unlock,
/// switched away, terminal session disconnect).
///
/// <b>Why a separate watcher?</b> On resume, Windows reinitialises audio endpoints. WASAPI reports
/// <c>AUDCLNT_E_ENDPOINT_CREATE_FAILED</c> or <c>AUDCLNT_E_DEVICE_INVALIDATED</c>, exactly as it
/// would for a physical unplug — it is not. <see cref="SystemInterruptionWatcher"/> distinguishes
/// these for the surface (<see cref="SystemInterruption"/>) so the runtime can respond with a
/// diagnostic rather than reporting a device fault the operator can't act on.
///
/// <b>Power mode event:</b> <see cref="SystemEvents.PowerModeChanged"/> is reliable where
/// <c>AUDCLNT_E_DEVICE_INVALIDATED</c> is per-endpoint and vendor-specific.
///
/// <b>Session switch:</b> <see cref="SystemEvents.SessionSwitch"/> detects when a console or remote
/// session connects, disconnects, locks or unlocks.
///
/// <b>Threading:</b> <see cref="SystemEvents"/> uses a hidden window pumped on a dedicated thread.
/// We attach to it under a null synchronisation context, so the watcher is safe to construct on
/// any thread.
///
/// <b>Fault isolation:</b> Handler faults are caught and counted. A subscriber bug must not
/// destroy the underlying source's message pump.
/// </summary>
public sealed class SystemInterruptionWatcher : ISystemInterruptions, IDisposable
{
    private readonly PowerModeChangedEventHandler _power;
    private readonly SessionSwitchEventHandler _session;
    private readonly SessionEndedEventHandler _ended;
    private bool _hooked;
    private bool _disposed;
    private long _handlerFaults;

    public SystemInterruptionWatcher()
    {
        // Power modes other than Suspend and Resume, such as StatusChange, map to null and are
        // never raised.
        _power = (_, e) => Raise(Classify(e.Mode));
        _session = (_, e) => Raise(Classify(e.Reason));
        _ended = (_, _) => Raise(SystemInterruption.SessionEnding);

        // The static SystemEvents class lazily creates its hidden window on whatever thread
        // first uses it, with SynchronizationContext.Current bound to that thread. A watcher
        // composed on a transient worker would strand that window's dispatch on a context
        // nobody pumps. Attaching under a null context keeps the event on the source thread,
        // so it never re-enters the one that happened to attach.
        var priorContext = SynchronizationContext.Current;
        try
        {
            SynchronizationContext.SetSynchronizationContext(null);
            SystemEvents.PowerModeChanged += _power;
            SystemEvents.SessionSwitch += _session;
            SystemEvents.SessionEnded += _ended;
            // This is set only after all three subscriptions succeed. A partial failure is rolled
            // back by Unhook.
            _hooked = true;
        }
        catch (Exception ex)
        {
            // A subscription failure is kept for callers to read, and the watcher then reports
            // IsWatching as false instead of throwing.
            SubscriptionError = ex.Message;
            Unhook();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(priorContext);
        }
    }

    public event Action<SystemInterruption>? Interrupted;

    public string? SubscriptionError { get; }
    public bool IsWatching => _hooked;
    public long HandlerFaults => Interlocked.Read(ref _handlerFaults);

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unhooking, so a repeated Dispose and any late Raise both return
        // early.
        _disposed = true;
        Unhook();
    }

    internal static SystemInterruption? Classify(PowerModes mode) => mode switch
    {
        PowerModes.Resume => SystemInterruption.Resumed,
        PowerModes.Suspend => SystemInterruption.Suspended,
        _ => null,
    };

    internal static SystemInterruption? Classify(SessionSwitchReason reason) => reason switch
    {
        SessionSwitchReason.SessionLock => SystemInterruption.SessionLocked,
        SessionSwitchReason.SessionUnlock => SystemInterruption.SessionUnlocked,
        SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect => SystemInterruption.SessionAttached,
        SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect => SystemInterruption.SessionDetached,
        _ => null,
    };

    internal void Raise(SystemInterruption? interruption)
    {
        // Events arriving after Dispose, and modes that have no mapping, are dropped.
        if (interruption is not { } value || _disposed) return;
        // The delegate is copied before use, so a subscriber removed mid-raise does not change
        // this invocation.
        var handlers = Interrupted;
        if (handlers is null) return;
        // Each subscriber is isolated: one throwing handler must not skip the rest, and must not
        // unwind into whatever raw pump happens to be on the stack when the OS delivers the event.
        foreach (Action<SystemInterruption> handler in handlers.GetInvocationList())
        {
            try { handler(value); }
            catch (Exception) { Interlocked.Increment(ref _handlerFaults); }
        }
    }

    private void Unhook()
    {
        // This is cleared first, so IsWatching is false even if removing a handler throws.
        _hooked = false;
        try
        {
            SystemEvents.PowerModeChanged -= _power;
            SystemEvents.SessionSwitch -= _session;
            SystemEvents.SessionEnded -= _ended;
        }
        catch (Exception)
        {
            /* Already gone */
        }
    }
}
