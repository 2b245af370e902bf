using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Zenralix.Platform;


/// <summary>
/// Refuse, take the audio graph down first, or run directly when a device change is needed.
/// </summary>
public enum DeviceChangePlan
{

    Refuse,

    TakeGraphDown,

    Run,
}


public enum DriverInstallOutcome
{

    Installed,

    RestartRequired,

    NotBundled,

    NotSigned,

    Cancelled,

    Busy,

    HelperOutstanding,

    Failed,
}

/// <summary>
/// Installs and removes the virtual audio driver, and keeps the install record
/// (<c>driver-install.json</c>) that lets an uninstall put the user's devices back.
/// </summary>
/// <remarks>
/// The app runs unelevated, so the device work is done by the app itself re-run elevated with
/// <c>--driver-helper install</c> or <c>--driver-helper uninstall</c>: it installs or removes the
/// driver through SetupAPI and pnputil and exits with the outcome (0, 3010 for a restart, or the
/// Windows error). The same start check serves the <c>--uninstall</c> console mode.
/// </remarks>
public sealed class DriverInstaller
{
    public const string HelperSwitch = "--driver-helper";
    public const string UninstallSwitch = "--uninstall";
    internal const int RestartCode = 3010;
    private const int CancelledByUser = 1223;
    private const int AttachParentProcess = -1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object HelperGate = new();
    private static Process? helper;

    /// <param name="recordPath">where the install record lives; by default in the app's data folder</param>
    public DriverInstaller(string? recordPath = null)
    {
        RecordPath = recordPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralix",
            AppFootprint.DriverRecordFileName);
    }

    /// <summary>Whether this build carries the driver at all.</summary>
    public static bool IsBundled => DriverPayload.IsBundled;

    /// <summary>The driver version this build carries; null when it carries none.</summary>
    public string? BundledVersion => DriverPayload.Version;

    public string RecordPath { get; }

    /// <summary>
    /// A pure argument check, so the app can tell before anything else starts that it was run as
    /// the elevated helper or as the <c>--uninstall</c> console mode.
    /// </summary>
    public static bool IsElevatedHelperInvocation(string[] args) =>
        args is [_, HelperSwitch, "install" or "uninstall"] or [_, UninstallSwitch];

    /// <summary>Runs the helper's work when the arguments ask for it; false leaves the app to start.</summary>
    public static bool TryRunElevatedHelper(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!IsElevatedHelperInvocation(args)) return false;
        // The app is a WinExe: the console mode writes to the console that started it.
        if (args[1] == UninstallSwitch && OperatingSystem.IsWindows()) AttachConsole(AttachParentProcess);
        exitCode = args[1] == UninstallSwitch
            ? Task.Run(() => Uninstaller.RunConsoleAsync(Console.Out)).GetAwaiter().GetResult()
            : RunHelper(args[2]);
        return true;
    }

    /// <summary>Whether the driver's root device node exists, with or without its driver.</summary>
    public static bool HasDeviceNode() => DeviceSetup.Nodes().Count > 0;

    /// <summary>The driver version Windows has bound to the device node; null when there is none.</summary>
    public static string? MachineBoundVersion() => DeviceSetup.Nodes().Select(n => n.Version).FirstOrDefault(v => v is not null);

    public string? ReadBoundVersion() => MachineBoundVersion();

    /// <summary>Null when there is no record, or it cannot be read.</summary>
    public DriverInstallRecord? ReadRecord()
    {
        try
        {
            return File.Exists(RecordPath)
                ? JsonSerializer.Deserialize<DriverInstallRecord>(File.ReadAllText(RecordPath), Json)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Remembers the user's default speaker and microphone before the driver arrives.</summary>
    public void RecordDevices(string? playbackName, string? recordingName) =>
        Update(r => r with { PlaybackName = playbackName!, RecordingName = recordingName! }, create: true);

    public void RecordInstalledVersion(string? version) =>
        Update(r => r with { InstalledVersion = version }, create: version is not null);

    /// <summary>Never makes a record just to clear the command: a removed record stays removed.</summary>
    public void RecordStartupCommand(string? command) =>
        Update(r => r with { StartupCommand = command }, create: command is not null);

    public Task<DriverInstallResult> InstallAsync(CancellationToken ct)
    {
        if (!DriverPayload.IsBundled)
            return Task.FromResult(new DriverInstallResult
            {
                Outcome = DriverInstallOutcome.NotBundled,
                Detail = "This build of Zenralix does not carry the audio driver.",
            });
        if (!DriverPayload.IsSigned)
            return Task.FromResult(new DriverInstallResult { Outcome = DriverInstallOutcome.NotSigned });
        return RunElevatedAsync("install", ct);
    }

    /// <summary>Removes the device nodes and the driver package; the probe says what is left.</summary>
    public Task<DriverInstallResult> UninstallAsync(CancellationToken ct) => RunElevatedAsync("uninstall", ct);

    /// <summary>
    /// Re-runs this app elevated for the device work. A helper still running from an earlier,
    /// abandoned wait is not started twice. Off Windows there is no elevation to cross, so the
    /// work runs here.
    /// </summary>
    private static async Task<DriverInstallResult> RunElevatedAsync(string verb, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return ResultOf(RunHelper(verb));
        Process started;
        lock (HelperGate)
        {
            if (helper is { HasExited: false })
                return new DriverInstallResult { Outcome = DriverInstallOutcome.HelperOutstanding };
            try
            {
                started = helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{HelperSwitch} {verb}")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                })!;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == CancelledByUser)
            {
                return new DriverInstallResult { Outcome = DriverInstallOutcome.Cancelled, Code = ex.NativeErrorCode };
            }
            catch (Win32Exception ex)
            {
                return new DriverInstallResult { Outcome = DriverInstallOutcome.Failed, Code = ex.NativeErrorCode, Detail = ex.Message };
            }
        }
        await started.WaitForExitAsync(ct).ConfigureAwait(false);
        return ResultOf(started.ExitCode);
    }

    private static int RunHelper(string verb) => verb == "install" ? DeviceSetup.Install() : DeviceSetup.Remove();

    private static DriverInstallResult ResultOf(int code) => new()
    {
        Outcome = code switch
        {
            0 => DriverInstallOutcome.Installed,
            RestartCode => DriverInstallOutcome.RestartRequired,
            _ => DriverInstallOutcome.Failed,
        },
        Code = code,
        Detail = code is 0 or RestartCode ? null : new Win32Exception(code).Message,
    };

    /// <summary>Read, change, write whole through a temporary file, so a crash leaves the old record.</summary>
    private void Update(Func<DriverInstallRecord, DriverInstallRecord> change, bool create)
    {
        var record = ReadRecord();
        if (record is null && !create) return;
        var folder = Path.GetDirectoryName(RecordPath)!;
        var updated = change(record ?? new DriverInstallRecord { DataDirectory = folder }) with
        {
            RecordedAt = DateTimeOffset.UtcNow,
        };
        Directory.CreateDirectory(folder);
        File.WriteAllText(RecordPath + ".tmp", JsonSerializer.Serialize(updated, Json));
        File.Move(RecordPath + ".tmp", RecordPath, overwrite: true);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);
}
