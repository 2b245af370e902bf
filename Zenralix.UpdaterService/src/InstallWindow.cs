using System.Diagnostics;

namespace Zenralix.UpdaterService;

/// <summary>
/// Whether the app is out of the installer's way: the MSI replaces files the running app holds.
/// </summary>
public static class InstallWindow
{
    /// <summary>The app's process (and executable) name.</summary>
    public const string AppProcess = "Zenralix.App";

    /// <summary><c>null</c> once no copy of the app runs, in any session; otherwise why not yet.</summary>
    public static string? Closed()
    {
        var running = Process.GetProcessesByName(AppProcess);
        foreach (var process in running)
            process.Dispose();
        return running.Length == 0 ? null : "app_still_open";
    }
}
