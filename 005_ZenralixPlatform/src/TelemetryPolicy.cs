using Microsoft.Win32;

namespace Zenralix.Platform;

/// <summary>
/// The organisation's switch that turns usage recording off, under the same HKLM policy key as
/// the update policy, which a standard user cannot write. Off Windows it reads as not set.
/// </summary>
public static class TelemetryPolicy
{
    private const string PolicyKey = @"SOFTWARE\Policies\Zenralix";

    /// <summary>A non-zero DWORD <c>DisableTelemetry</c> blocks recording.</summary>
    public const string ValueName = "DisableTelemetry";

    public static bool IsBlocked()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            return key?.GetValue(ValueName) is int value && value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
