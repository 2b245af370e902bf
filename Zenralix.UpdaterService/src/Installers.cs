using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// The Windows installers the service hands a verified release to. Each returns the tool's exit
/// code; a tool that cannot be started returns the reason it could not, which no caller reads as
/// success.
/// </summary>
public static class Installers
{
    static readonly string[] PackageFiles = [DriverPayload.InfName, DriverPayload.SysName, DriverPayload.CatalogName];

    /// <summary>The app's MSI, silently, no reboot of its own, logged verbosely to <paramref name="log"/>.</summary>
    public static int InstallMsi(string msi, string log) =>
        Run("msiexec.exe", "/i", msi, "/qn", "/norestart", "/l*v", log);

    /// <summary>Adds the driver package to the store and installs it on the devices it matches.</summary>
    public static int InstallDriver(string inf) =>
        Run("pnputil.exe", "/add-driver", inf, "/install");

    /// <summary>
    /// Whether Windows Installer is busy with an install: the service was restarted by the MSI it
    /// started, and its journal is not settled until that MSI is done.
    /// </summary>
    public static bool MsiRunning()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out var busy))
                return false;
            busy.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Unpacks the driver archive into <paramref name="directory"/> and returns its INF. The archive
    /// holds the three package files at its root and nothing else, or nothing is unpacked.
    /// </summary>
    public static (string? Inf, string? Error) ExtractDriver(string archive, string directory)
    {
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            if (zip.Entries.Any(e => !PackageFiles.Contains(e.FullName, StringComparer.Ordinal)))
                return (null, "unexpected_entry");
            if (PackageFiles.FirstOrDefault(f => zip.GetEntry(f) is null) is { } missing)
                return (null, "missing_" + missing);
            foreach (var entry in zip.Entries)
                entry.ExtractToFile(Path.Combine(directory, entry.FullName), overwrite: true);
            return (Path.Combine(directory, DriverPayload.InfName), null);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return (null, "archive_unreadable");
        }
    }

    /// <summary>Runs a tool from the system directory, not from whatever the path finds first.</summary>
    static int Run(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, tool))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception e)
        {
            return e.NativeErrorCode;
        }
    }
}
