/*
 * Shows that the state store publishes each new state to its subscribers in order, skips updates
 * that return an unchanged state, and counts a throwing subscriber without stopping the others.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class StateStoreTests
{
    [Fact]
    public void Update_publishes_the_new_state_to_every_subscriber()
    {
        var store = new StateStore();
        var seen = new List<AppState>();
        store.Changed += s => seen.Add(s);

        var next = store.Update(s => s with { TranslateIntent = true });
        store.UpdateLeg(Direction.Outgoing, leg => leg with { State = TranslateState.Live });

        // The leg update was the second publication, so seen[1] is the current state and seen[0]
        // is the object that Update returned.
        Assert.Same(seen[1], store.Current);
        Assert.Same(next, seen[0]);
        Assert.True(store.Current.TranslateIntent);
        Assert.Equal(TranslateState.Live, store.Current.Outgoing.State);
        Assert.Equal(TranslateState.Idle, store.Current.Incoming.State);
    }

    [Fact]
    public void An_unchanged_state_is_not_published_and_a_throwing_subscriber_stops_no_one()
    {
        var store = new StateStore();
        var calls = 0;
        store.Changed += _ => throw new InvalidOperationException();
        store.Changed += _ => calls++;

        // Returning the same state publishes nothing.
        store.Update(s => s);
        Assert.Equal(0, calls);

        store.Update(s => s with { OnHold = true });
        Assert.Equal(1, calls);
        // The first subscriber threw, yet the second still ran; the throw is counted in
        // ObserverFaults.
        Assert.Equal(1, store.ObserverFaults);

        // A null result throws before anything is published.
        Assert.Throws<ArgumentNullException>(() => store.Update(_ => null!));
        Assert.True(store.Current.OnHold);
    }
}
