using System.Runtime.InteropServices;

namespace Zenralix.Platform;

/// <summary>
/// Whether this app runs in a remote-desktop session, where the audio endpoints are the remote
/// client's redirected ones rather than this machine's.
/// </summary>
public static class RemoteSession
{
    private const int SmRemoteSession = 0x1000;

    /// <summary>Off Windows there is no remote-desktop session to be in.</summary>
    public static bool IsRemote() => OperatingSystem.IsWindows() && GetSystemMetrics(SmRemoteSession) != 0;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
