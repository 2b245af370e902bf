using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Zenralix.Platform;

/// <summary>
/// The machine's WinHTTP proxy (<c>netsh winhttp set proxy</c>), which is what a LocalSystem
/// service should use: it has no user whose browser settings could apply.
/// </summary>
public static class MachineProxy
{
    private const int NamedProxy = 3;

    /// <summary>Direct when the machine names no proxy; off Windows, the runtime's own default.</summary>
    public static IWebProxy Read()
    {
        if (!OperatingSystem.IsWindows()) return HttpClient.DefaultProxy;
        if (!WinHttpGetDefaultProxyConfiguration(out var info)) return new WebProxy();
        try
        {
            var proxy = Marshal.PtrToStringUni(info.Proxy);
            if (info.AccessType != NamedProxy || string.IsNullOrWhiteSpace(proxy)) return new WebProxy();
            // "host:port", or per-scheme entries such as "http=a:80;https=b:443": https wins.
            var entries = proxy.Split([';', ' '], StringSplitOptions.RemoveEmptyEntries);
            var chosen = entries.FirstOrDefault(e => e.StartsWith("https=", StringComparison.OrdinalIgnoreCase))
                         ?? entries.FirstOrDefault(e => !e.Contains('=')) ?? entries[0];
            var address = chosen[(chosen.IndexOf('=') + 1)..];
            var bypass = (Marshal.PtrToStringUni(info.ProxyBypass) ?? string.Empty)
                .Split([';', ' '], StringSplitOptions.RemoveEmptyEntries);
            return new WebProxy("http://" + address,
                bypass.Contains("<local>", StringComparer.OrdinalIgnoreCase),
                [.. bypass.Where(b => b != "<local>").Select(b => Regex.Escape(b).Replace(@"\*", ".*"))]);
        }
        finally
        {
            GlobalFree(info.Proxy);
            GlobalFree(info.ProxyBypass);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProxyInfo
    {
        public int AccessType;
        public IntPtr Proxy;
        public IntPtr ProxyBypass;
    }

    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpGetDefaultProxyConfiguration(out ProxyInfo info);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
