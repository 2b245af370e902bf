/*
 * Starts the app executable from the service's own folder as a given user. It walks the
 * terminal-services session list, takes each active session's user token, and compares that
 * token's SID with the one asked for. The first match is launched with the user's environment
 * block on the interactive desktop. Each way it can fail comes back as a short outcome string that
 * Log can write with a UTC timestamp and a caller's label. The session list is freed after the
 * search whichever way it ends.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace Zenralix.UpdaterService;

/// <summary>
/// Puts the app back on screen for the user whose request closed it. The service runs as
/// LocalSystem in session 0, so the app is started with that user's own token in that user's
/// active session, never as the service.
/// </summary>
public static class AppReopener
{
    const int WtsActive = 0;
    const int CreateUnicodeEnvironment = 0x400;

    /// <summary>
    /// Starts the app as <paramref name="sid"/> in their active session; returns what came of it
    /// (<c>reopened</c>, or why not) for <see cref="Log"/>.
    /// </summary>
    public static string Reopen(string sid)
    {
        if (!OperatingSystem.IsWindows())
            return "no_windows_session";
        if (sid.Length == 0)
            return "no_user";
        var app = Path.Combine(AppContext.BaseDirectory, InstallWindow.AppProcess + ".exe");
        if (!File.Exists(app))
            return "app_missing";
        // Server handle zero means the local machine; reserved 0 and version 1 are the values this
        // API takes.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count))
            return "no_session";
        try
        {
            for (var i = 0; i < count; i++)
            {
                // Entries lie back to back, so entry i sits at base plus i times the struct size:
                // on 64-bit that size is 24 bytes (int, padding, pointer, int, padding), so entry
                // 2 starts at offset 48.
                var session = Marshal.PtrToStructure<SessionInfo>(sessions + i * Marshal.SizeOf<SessionInfo>());
                // A session with no signed-in user yields no token and is skipped, as is any
                // session that is not active.
                if (session.State != WtsActive || !WTSQueryUserToken(session.Id, out var token))
                    continue;
                // The handle owns the token, so every token is closed at the end of its iteration,
                // matching or not.
                using var handle = new SafeAccessTokenHandle(token);
                using var user = new WindowsIdentity(handle.DangerousGetHandle());
                if (user.User?.Value == sid)
                    return Launch(handle, app);
            }
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
        // A user with no active session gets the same outcome as a failed enumeration.
        return "no_session";
    }

    /// <summary>Best effort: one line in <see cref="ServicePaths.ReopenLog"/>.</summary>
    public static void Log(string when, string outcome)
    {
        try
        {
            File.AppendAllText(ServicePaths.ReopenLog, $"{DateTimeOffset.UtcNow:O} {when}: {outcome}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    static string Launch(SafeAccessTokenHandle token, string app)
    {
        // Passing false keeps the service's own variables out of the user's block.
        if (!CreateEnvironmentBlock(out var environment, token.DangerousGetHandle(), false))
            return "no_environment";
        try
        {
            // The interactive window station's default desktop is where the user's windows are
            // shown.
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // The Unicode flag matches the block CreateEnvironmentBlock builds; a failure carries
            // its Win32 code, so access denied reads "launch_failed_5".
            if (!CreateProcessAsUser(token.DangerousGetHandle(), app, null, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment, Path.GetDirectoryName(app), ref startup, out var process))
                return "launch_failed_" + Marshal.GetLastPInvokeError();
            // The app is not waited on, so both handles are released at once.
            CloseHandle(process.Process);
            CloseHandle(process.Thread);
            return "reopened";
        }
        finally
        {
            // The block is freed whether or not the launch succeeded.
            DestroyEnvironmentBlock(environment);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SessionInfo
    {
        public int Id;
        public IntPtr StationName;
        public int State;
    }

    /// <summary>
    /// Field order and widths follow the Win32 STARTUPINFOW layout, and the API reads them by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
    static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    static extern bool CreateProcessAsUser(IntPtr token, string application, string? commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, int flags, IntPtr environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
}
