/*
 * Tests SystemInterruptionWatcher: off Windows it reports not watching with an error instead of
 * throwing, and events mapped by Classify reach every handler even when one of them throws.
 */
using Microsoft.Win32;
using Zenralix.Audio;

namespace Zenralix.Tests.Audio;

public sealed class SystemInterruptionWatcherTests
{
    [Fact]
    public void Off_windows_it_reports_not_watching_instead_of_throwing()
    {
        // Returns early on Windows, so the check only runs on other platforms.
        if (OperatingSystem.IsWindows()) return;
        using var watcher = new SystemInterruptionWatcher();
        Assert.False(watcher.IsWatching);
        Assert.NotNull(watcher.SubscriptionError);
    }

    [Fact]
    public void System_events_reach_every_subscriber_in_the_one_vocabulary_even_past_a_faulting_one()
    {
        using var watcher = new SystemInterruptionWatcher();
        var heard = new List<SystemInterruption>();
        // The first handler always throws; the second must still hear every event.
        watcher.Interrupted += _ => throw new InvalidOperationException();
        watcher.Interrupted += heard.Add;

        watcher.Raise(SystemInterruptionWatcher.Classify(PowerModes.Suspend));
        watcher.Raise(SystemInterruptionWatcher.Classify(SessionSwitchReason.RemoteDisconnect));
        // StatusChange maps to nothing delivered: the list gets two entries and the throwing
        // handler faults twice, not three times.
        watcher.Raise(SystemInterruptionWatcher.Classify(PowerModes.StatusChange));

        Assert.Equal([SystemInterruption.Suspended, SystemInterruption.SessionDetached], heard);
        Assert.Equal(2, watcher.HandlerFaults);
    }
}
