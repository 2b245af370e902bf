using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// What one driver probe cannot tell by itself: whether a restart is still owed, and whether the
/// driver has just started working. Not thread-safe; the host calls it under its driver lock.
/// </summary>
public sealed class DriverStateTracker
{
    private bool restartOwed;
    private DriverStatus last = DriverStatus.Unknown;

    /// <summary>
    /// Folds one probe in. <paramref name="restartRequired"/> comes from an install or removal
    /// that said whether Windows must restart; null leaves the earlier answer standing, since a
    /// probe cannot see a pending restart. <c>becameReady</c> is true once, on the reading where a
    /// driver seen not working (missing or partial) works; an outdated driver works.
    /// </summary>
    public (DriverState State, bool BecameReady) Next(DriverState probed, bool? restartRequired)
    {
        ArgumentNullException.ThrowIfNull(probed);
        restartOwed = restartRequired ?? restartOwed;
        bool becameReady = last is DriverStatus.Missing or DriverStatus.Partial && Works(probed.Status);
        last = probed.Status;
        return (probed with { RebootLikelyRequired = restartOwed || probed.RebootLikelyRequired }, becameReady);
    }

    private static bool Works(DriverStatus status) => status is DriverStatus.Installed or DriverStatus.NeedsUpdate;
}
