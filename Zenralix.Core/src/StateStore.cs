namespace Zenralix.Core;

/// <summary>
/// Observable state with serialized updates.
///
/// Reads are lock-free (volatile publish); writes are serialized so a
/// read-modify-write never loses an update.
/// </summary>
/// <remarks>
/// <b>Do not call <see cref="Update"/> from inside <see cref="Changed"/>.</b>
/// The lock is held while subscribers run; a re-entrant write on the same
/// thread would nest inside the notification of the write that triggered it.
/// Write from one place, observe from as many places as you like.
/// </remarks>
public sealed class StateStore
{
    private AppState _current;

    public StateStore() : this(new AppState()) { }

    /// <summary>
    /// Guards only writes; readers go through Current without taking it.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>The most recently published state.</summary>
    public AppState Current => Volatile.Read(ref _current);

    public StateStore(AppState initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _current = initial;
    }

    public event Action<AppState>? Changed;

    /// <summary>
    /// Subscribers that threw during <see cref="Changed"/> since construction.
    /// </summary>
    private long _observerFaults;
    public long ObserverFaults => Interlocked.Read(ref _observerFaults);

    /// <summary>
    /// Apply <paramref name="mutate"/> under the lock and publish the result.
    /// Returns the state that is current after the write.
    /// </summary>
    public AppState Update(Func<AppState, AppState> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        lock (_gate)
        {
            // mutate runs under the lock and sees the latest state, so two concurrent writers
            // apply in turn and neither overwrites the other.
            var next = mutate(_current);
            // A null result throws inside the lock before anything is published, leaving the old
            // state current.
            ArgumentNullException.ThrowIfNull(next);
            // An unchanged result is not a change: publish nothing, or an
            // observer is asked to redraw a world it has already been told about.
            if (ReferenceEquals(next, _current)) return next;
            // Published before subscribers run, so Current inside a handler already returns next.
            Volatile.Write(ref _current, next);
            // Changed is read once here; a handler added or removed during delivery takes effect
            // from the next write.
            var faults = Notify.RaiseSafely(Changed, next);
            // Faults from each write accumulate; the counter is never reset.
            if (faults != 0) Interlocked.Add(ref _observerFaults, faults);
            return next;
        }
    }

    /// <summary>Mutate one leg. Keeps call sites from spelling out both legs.</summary>
    public AppState UpdateLeg(Direction direction, Func<LegState, LegState> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        // Any value other than Incoming, including an undefined enum value, updates the outgoing
        // leg.
        return Update(state => direction switch
        {
            Direction.Incoming => state with { Incoming = mutate(state.Incoming) },
            _ => state with { Outgoing = mutate(state.Outgoing) },
        });
    }
}

/// <summary>
/// Subscriber delivery that isolates each subscriber, so one that throws
/// does not stop the others from being notified.
/// </summary>
internal static class Notify
{
    /// <summary>
    /// Deliver to every subscriber, isolating each one. Returns how many threw.
    /// </summary>
    public static long RaiseSafely<T>(Action<T>? handler, T value)
    {
        if (handler is null) return 0;
        long faults = 0;
        // Each delegate is called separately so one exception cannot cut off the rest of the list.
        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((Action<T>)subscriber)(value);
            }
            catch (Exception)
            {
                // Any exception type is caught, so Update always returns normally after a
                // subscriber throws.
                faults++;   // counted, never silent — see StateStore.ObserverFaults
            }
        }
        return faults;
    }
}
