using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Zenralix.Platform;

/// <summary>
/// The elevated helper's device work: the driver's root device node through SetupAPI, the driver
/// package through pnputil. Off Windows there are no device nodes and nothing can be installed.
/// </summary>
internal static class DeviceSetup
{
    /// <summary>GUID_DEVCLASS_MEDIA: the class of sound devices the driver's node belongs to.</summary>
    private static readonly Guid MediaClass = new("4d36e96c-e325-11ce-bfc1-08002be10318");
    private static readonly Guid DriverKeys = new("a8b865dd-2e3d-4094-ad97-e593a70c75d6");
    private const int DriverVersionKey = 3, DriverInfPathKey = 5;
    private const int AllClasses = 0x4, HardwareIdProperty = 0x1, GenerateId = 0x1;
    private const int RegisterDevice = 0x19, RemoveDevice = 0x05;
    private const int NotSupported = 50, NoMoreItems = 259;

    /// <summary>The driver's nodes, with the version and package (oemNN.inf) bound to each.</summary>
    public static IReadOnlyList<(string? Version, string? InfName)> Nodes()
    {
        var nodes = new List<(string?, string?)>();
        ForEachNode((set, data) => nodes.Add((Property(set, data, DriverVersionKey), Property(set, data, DriverInfPathKey))));
        return nodes;
    }

    /// <summary>Extracts the payload where only administrators can write, makes the node when there
    /// is none, and installs the package on it.</summary>
    public static int Install()
    {
        if (!OperatingSystem.IsWindows()) return NotSupported;
        var staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Zenralix", "driver-staging-" + Guid.NewGuid().ToString("N"));
        var rules = new DirectorySecurity();
        rules.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            rules.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        try
        {
            new DirectoryInfo(staging).Create(rules);
            DriverPayload.ExtractTo(staging);
            if (Nodes().Count == 0 && CreateNode() is var error and not 0) return error;
            var code = Pnputil($"/add-driver \"{Path.Combine(staging, DriverPayload.InfName)}\" /install");
            // "No devices were updated": the node already has this very driver.
            return code == NoMoreItems ? 0 : code;
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>Removes every node, then the driver package they used.</summary>
    public static int Remove()
    {
        var packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = 0;
        ForEachNode((set, data) =>
        {
            if (Property(set, data, DriverInfPathKey) is { } inf) packages.Add(inf);
            if (!SetupDiCallClassInstaller(RemoveDevice, set, ref data)) result = Marshal.GetLastWin32Error();
        });
        foreach (var package in packages.Where(p => p.StartsWith("oem", StringComparison.OrdinalIgnoreCase)))
        {
            var code = Pnputil($"/delete-driver {package} /uninstall /force");
            if (code != 0 && result is 0 or DriverInstaller.RestartCode) result = code;
        }
        return result;
    }

    private static void ForEachNode(Action<IntPtr, DevInfoData> visit)
    {
        if (!OperatingSystem.IsWindows()) return;
        var set = SetupDiGetClassDevsW(IntPtr.Zero, "ROOT", IntPtr.Zero, AllClasses);
        if (set == new IntPtr(-1)) return;
        try
        {
            var data = new DevInfoData { Size = Marshal.SizeOf<DevInfoData>() };
            for (var i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                var ids = new byte[2048];
                if (SetupDiGetDeviceRegistryPropertyW(set, ref data, HardwareIdProperty, out _, ids, ids.Length, out _)
                    && Encoding.Unicode.GetString(ids).Split('\0')
                        .Contains(DriverPayload.HardwareId, StringComparer.OrdinalIgnoreCase))
                    visit(set, data);
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    private static int CreateNode()
    {
        var set = SetupDiCreateDeviceInfoList(MediaClass, IntPtr.Zero);
        if (set == new IntPtr(-1)) return Marshal.GetLastWin32Error();
        try
        {
            var data = new DevInfoData { Size = Marshal.SizeOf<DevInfoData>() };
            var ids = Encoding.Unicode.GetBytes(DriverPayload.HardwareId + "\0\0");
            return SetupDiCreateDeviceInfoW(set, "MEDIA", MediaClass, "Zenralix Audio", IntPtr.Zero, GenerateId, ref data)
                   && SetupDiSetDeviceRegistryPropertyW(set, ref data, HardwareIdProperty, ids, ids.Length)
                   && SetupDiCallClassInstaller(RegisterDevice, set, ref data)
                ? 0
                : Marshal.GetLastWin32Error();
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    private static string? Property(IntPtr set, DevInfoData data, int id)
    {
        var key = new DevPropKey { FormatId = DriverKeys, Id = id };
        var buffer = new byte[1024];
        return SetupDiGetDevicePropertyW(set, ref data, ref key, out _, buffer, buffer.Length, out var size, 0)
            ? Encoding.Unicode.GetString(buffer, 0, size).TrimEnd('\0')
            : null;
    }

    private static int Pnputil(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DevInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid FormatId;
        public int Id;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref DevInfoData data);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref DevInfoData data, int property,
        out int type, byte[] buffer, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDevicePropertyW(IntPtr set, ref DevInfoData data, ref DevPropKey key,
        out int type, byte[] buffer, int size, out int required, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(in Guid classGuid, IntPtr parent);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiCreateDeviceInfoW(IntPtr set, string name, in Guid classGuid, string description,
        IntPtr parent, int flags, ref DevInfoData data);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr set, ref DevInfoData data, int property,
        byte[] buffer, int size);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(int function, IntPtr set, ref DevInfoData data);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
}
