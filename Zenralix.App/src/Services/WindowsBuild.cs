namespace Zenralix.App.Services;

/// <summary>The Windows build this runs on, against the oldest the audio driver installs on.</summary>
public static class WindowsBuild
{
    /// <summary>Windows 11's first build: the driver package's minimum.</summary>
    public const int Minimum = 22000;

    /// <summary>The running build number; 0 off Windows.</summary>
    public static int Current => OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : 0;

    public static bool IsSupported => Current >= Minimum;
}
