using Microsoft.Win32;

namespace Zenralix.App.Services;

/// <summary>
/// The organisation's switch for usage data: a DWORD <c>DisableTelemetry</c> other than 0 under
/// <c>HKLM\SOFTWARE\Policies\Zenralix</c> blocks it, whatever the agent chooses. Off Windows there
/// is no such policy.
/// </summary>
public static class TelemetryPolicy
{
    private const string PolicyKey = @"SOFTWARE\Policies\Zenralix";

    public static bool IsBlocked()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            return key?.GetValue("DisableTelemetry") is int value && value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A policy that cannot be read is not in force.
            return false;
        }
    }
}
