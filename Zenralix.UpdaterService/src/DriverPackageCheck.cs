using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// Whether an INF is the driver package the signed manifest describes, before it becomes a pnputil
/// argument: <c>null</c> when it is, otherwise the reason it is not.
/// </summary>
public static class DriverPackageCheck
{
    public static string? Verify(string inf, UpdateDriverComponent driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        string? text;
        try
        {
            text = DriverPayload.DecodeInf(File.ReadAllBytes(inf));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "inf_unreadable";
        }
        if (text is null)
            return "inf_not_utf16";

        // Comments say nothing to Windows, so nothing in them counts here either.
        text = DriverPayload.WithoutComments(text);
        if (!string.Equals(DriverPayload.ParseDriverVersion(text), driver.Version, StringComparison.Ordinal))
            return "driver_version_mismatch";
        if (!text.Contains(driver.HardwareId, StringComparison.OrdinalIgnoreCase))
            return "hardware_id_mismatch";

        // The package is for this machine only once Windows is at the build it needs.
        if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, driver.MinWindowsBuild))
            return "windows_too_old";
        return null;
    }
}
