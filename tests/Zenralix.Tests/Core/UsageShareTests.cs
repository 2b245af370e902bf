/*
 * Drives UsageShare with a fake clock and a sender delegate that records every batch it is handed,
 * checking batching after the settle window, per-user isolation of the queue, and the queue cap.
 * The sender completes `done` once the recorded batches hold at least `expected` events in total.
 * Each async test therefore sets `expected` before advancing the clock, and then awaits `done`.
 */
using Microsoft.Extensions.Time.Testing;
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class UsageShareTests
{
    private readonly FakeTimeProvider clock = new();
    private readonly List<UsageShareBatch> sent = [];
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the thread
    /// that calls TrySetResult, which at that moment still holds the lock on `sent`.
    /// </summary>
    private TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int expected;
    /// <summary>
    /// Read through the delegate passed to UsageShare, so a test changes this field between offers
    /// to act as a user switch or a sign-out.
    /// </summary>
    private string? user = "u1";

    private UsageShare NewShare() => new(() => user, (batch, _) =>
    {
        lock (sent)
        {
            sent.Add(batch);
            // Counts events across every batch so far, not per batch. For example, batches of 50,
            // 50 and 20 reach 120 on the third call.
            if (sent.Sum(b => b.Events.Count) >= expected) done.TrySetResult();
        }
        return Task.CompletedTask;
    }, clock);

    [Fact]
    public async Task Events_go_out_in_batches_once_the_stream_settles()
    {
        using var share = NewShare();
        expected = 120;
        share.Offer(ZenralixEvent.TranslateStart(), "call1");
        for (var i = 1; i < 120; i++) share.Offer(ZenralixEvent.AppStart(), "call1");

        // At 1 ms short of Settle nothing has gone out yet. The final 1 ms is what releases the
        // queue.
        clock.Advance(UsageShare.Settle - TimeSpan.FromMilliseconds(1));
        Assert.Empty(sent);
        clock.Advance(TimeSpan.FromMilliseconds(1));
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The 120 offered events leave as batches of at most 50, in order: 50, 50 and the 20 left
        // over.
        Assert.Equal([50, 50, 20], sent.Select(b => b.Events.Count));
        Assert.All(sent, b => Assert.Equal("u1", b.UserId));
        Assert.Equal("call1", sent[0].Events[0].CallId);
        // The app-start events were offered with "call1" too, yet come out without a CallId. Only
        // the translate-start event keeps it.
        Assert.Null(sent[0].Events[1].CallId);
        Assert.Equal(0, share.Queued);
    }

    [Fact]
    public async Task Events_queued_for_one_user_never_reach_another_or_outlive_the_window()
    {
        using var share = NewShare();
        share.Offer(ZenralixEvent.AppStart(), null);
        user = null;
        share.Offer(ZenralixEvent.AppStart(), null);
        // While the user is null, nothing is queued. The app-start queued earlier under "u1" is
        // gone as well.
        Assert.Equal(0, share.Queued);

        user = "u1";
        share.Offer(ZenralixEvent.AppStart(), null);
        user = "u2";
        expected = 1;
        // The user changed from "u1" to "u2" before this offer. The test expects only this event
        // to be sent, so the "u1" app-start must not go out.
        share.Offer(ZenralixEvent.PowerOff(5), null);
        clock.Advance(UsageShare.Settle);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var batch = Assert.Single(sent);
        Assert.Equal("u2", batch.UserId);
        Assert.Equal(ZenralixEventKind.PowerOff, Assert.Single(batch.Events).Event.Kind);
    }

    [Fact]
    public void The_queue_is_bounded_and_a_purge_empties_it()
    {
        using var share = NewShare();
        // Offers MaxQueued + 3 events with no clock advance, so nothing is sent. The queue stops
        // at MaxQueued and the 3 extra offers are counted in Dropped.
        for (var i = 0; i < UsageShare.MaxQueued + 3; i++) share.Offer(ZenralixEvent.AppStart(), null);
        Assert.Equal(UsageShare.MaxQueued, share.Queued);
        Assert.Equal(3, share.Dropped);
        share.Purge();
        Assert.Equal(0, share.Queued);
    }
}
