using System.Globalization;

namespace Zenralix.App.Services;

/// <summary>
/// The crash record of last resort, <c>startup.log</c> in <c>%LOCALAPPDATA%\Zenralix</c>: what went
/// wrong before the window could show it, or where nothing else will. Armed at launch so a crash
/// during start-up leaves a line; <see cref="Write"/> works armed or not, from any thread, and
/// never throws, because its callers are already handling a failure.
/// </summary>
public static class StartupLog
{
    private static readonly Lock Gate = new();

    private static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralix", "startup.log");

    /// <summary>Records any exception that ends the process until <see cref="Disarm"/>.</summary>
    public static void Arm() => AppDomain.CurrentDomain.UnhandledException += OnUnhandled;

    /// <summary>Start-up is over; the app's own handlers take over from here.</summary>
    public static void Disarm() => AppDomain.CurrentDomain.UnhandledException -= OnUnhandled;

    /// <summary>Appends one entry: a UTC stamp, the label, and the exception in full.</summary>
    public static void Write(string label, Exception? exception)
    {
        try
        {
            string entry = string.Create(CultureInfo.InvariantCulture,
                $"{DateTimeOffset.UtcNow:O} [{label}] {exception}{Environment.NewLine}");
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, entry);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Best effort: the failure being recorded matters more than the record of it.
        }
    }

    private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e) =>
        Write("startup-crash", e.ExceptionObject as Exception);
}
