using Zenralix.Core;

namespace Zenralix.Platform;

/// <summary>
/// The device-list change, decided as a rule rather than performed.
/// </summary>
public static class DeviceChange
{
    /// <summary>
    /// Whether the device list may be re-read now, and whether the graph
    /// has to be taken down for it: never during a call, and only when
    /// the graph is held or powered.
    /// </summary>
    public static DeviceChangePlan Plan(AppState state, bool graphHeld)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A call always refuses, even with the graph idle or off.
        if (state.IsCallActive)            return DeviceChangePlan.Refuse;
        // With the graph neither held nor powered there is nothing to take down, so the re-read
        // runs directly.
        if (!graphHeld && state.Power is not (PowerState.On or PowerState.OnWithWarning))
                                           return DeviceChangePlan.Run;
        return DeviceChangePlan.TakeGraphDown;
    }

    /// <summary>
    /// Whether a change that took the graph down has left it switched off
    /// with its driver in a state to switch it back on.
    /// </summary>
    public static bool RestorePower(bool tookGraphDown, AppState after)
    {
        ArgumentNullException.ThrowIfNull(after);
        // Only a change that itself took the graph down may restore power, and only if power is
        // still Off afterwards.
        if (!tookGraphDown || after.Power != PowerState.Off) return false;
        return after.Driver.Status is DriverStatus.Installed or DriverStatus.NeedsUpdate;
    }
}
