namespace Zenralix.App.Services;

/// <summary>
/// One Zenralix per Windows session. The first launch holds a named mutex; a later launch finds it
/// held, signals the first through a named event and quits, and the first raises
/// <see cref="Summoned"/> so its window can come forward.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\Zenralix.Desktop.SingleInstance.v1";
    private const string SummonName = @"Local\Zenralix.Desktop.Summon.v1";

    // Held for the life of the process: releasing the mutex would admit a second instance.
    private static Mutex? claim;
    private static RegisteredWaitHandle? listener;

    /// <summary>A later launch asked for this instance. Raised on a thread-pool thread.</summary>
    public static event Action? Summoned;

    /// <summary>Whether this process is the first; if so it starts listening for summons.</summary>
    public static bool TryClaim()
    {
        var mutex = new Mutex(false, MutexName, out bool createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }

        claim = mutex;
        if (SummonSignal() is { } signal)
        {
            listener = ThreadPool.RegisterWaitForSingleObject(
                signal, (_, _) => Summoned?.Invoke(), null, Timeout.Infinite, executeOnlyOnce: false);
        }
        return true;
    }

    /// <summary>Asks the first instance to show itself.</summary>
    public static void SummonExisting()
    {
        using var signal = SummonSignal();
        signal?.Set();
    }

    /// <summary>The session-wide event both sides open by name; absent off Windows, where named
    /// events do not exist.</summary>
    private static EventWaitHandle? SummonSignal() => OperatingSystem.IsWindows()
        ? new EventWaitHandle(false, EventResetMode.AutoReset, SummonName)
        : null;
}
