using System.Threading;

namespace Zenralix.Core;

/// <summary>Runs one operation at a time and coalesces requests from many producers into at most
/// one follow-up run.</summary>
public sealed class CoalescingRunner
{
    private readonly Action _work;
    private int _running;
    private int _requested;

    public CoalescingRunner(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        _work = work;
    }

    public void Request()
    {
        // The request flag is raised before the idle check, so a drain already running will see it
        // and run again.
        Interlocked.Exchange(ref _requested, 1);
        StartIfIdle();
    }

    private void StartIfIdle()
    {
        // Only the caller that flips running from 0 to 1 queues a drain, so at most one drain runs
        // at once.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        ThreadPool.UnsafeQueueUserWorkItem(static runner => runner.Drain(), this, preferLocal: false);
    }

    private void Drain()
    {
        try
        {
            // Clearing the flag before each run means requests arriving during a run cause exactly
            // one more run, however many there were.
            while (Interlocked.Exchange(ref _requested, 0) == 1)
                _work();
        }
        catch (Exception)
        {
            // A failed run must not end the process from the pool; a later request runs the work
            // again.
        }
        finally
        {
            // Running is cleared even when the work throws, so later requests can still start a
            // drain.
            Interlocked.Exchange(ref _running, 0);
        }

        // Catches a request made after the loop's last check but before running was cleared;
        // without this it would wait for the next request.
        if (Volatile.Read(ref _requested) == 1)
            StartIfIdle();
    }
}
