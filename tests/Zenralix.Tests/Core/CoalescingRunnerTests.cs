/*
 * Shows that a run which throws does not stop the CoalescingRunner from carrying out the next
 * request.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class CoalescingRunnerTests
{
    [Fact]
    public async Task A_run_that_throws_leaves_the_runner_serving_later_requests()
    {
        var runs = 0;
        var runner = new CoalescingRunner(() =>
        {
            if (Interlocked.Increment(ref runs) == 1) throw new InvalidOperationException("the device went away");
        });

        runner.Request();
        await Calls.CallRig.Until(() => Volatile.Read(ref runs) == 1, "the failing run", seconds: 5);
        // This second request is made only after the failing run has happened, so it cannot be
        // merged into the first.
        runner.Request();
        await Calls.CallRig.Until(() => Volatile.Read(ref runs) == 2, "the run after it", seconds: 5);
    }
}
