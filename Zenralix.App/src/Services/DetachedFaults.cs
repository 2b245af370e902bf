using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// Faults of work that nobody awaits: a fire-and-forget task, or a task collected with its
/// exception unread. Each is written to the startup log and counted as a crash, rather than lost.
/// </summary>
public static class DetachedFaults
{
    /// <summary>Awaits <paramref name="work"/> on its owner's behalf; the returned task never
    /// faults.</summary>
    public static async Task WatchAsync(Task work, string label, Telemetry? telemetry)
    {
        try
        {
            await work.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            StartupLog.Write(label, ex);
            telemetry?.Emit(ZenralixEvent.Crash(ex, false));
        }
    }

    /// <summary>Records a task's unread exception and marks it observed, so it cannot end the
    /// process.</summary>
    public static void Observe(UnobservedTaskExceptionEventArgs e, Telemetry? telemetry)
    {
        ArgumentNullException.ThrowIfNull(e);
        StartupLog.Write("unobserved-task", e.Exception);
        telemetry?.Emit(ZenralixEvent.Crash(e.Exception.InnerException ?? e.Exception, false));
        e.SetObserved();
    }
}
