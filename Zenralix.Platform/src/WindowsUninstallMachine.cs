/*
 * Joins the real machine for Uninstaller: device removal goes to DriverInstaller.UninstallAsync,
 * and the endpoint check goes to DriverProbe.Probe, which Uninstaller calls only after a
 * successful removal.
 */
using Zenralix.Core;

namespace Zenralix.Platform;

/// <summary>The home's probe and the installer's removal, joined — the real machine.</summary>
public sealed class WindowsUninstallMachine : IUninstallMachine
{
    private readonly DriverInstaller installer;
    private readonly DriverProbe probe;

    public WindowsUninstallMachine(DriverInstaller installer, DriverProbe? probe = null)
    {
        ArgumentNullException.ThrowIfNull(installer);
        this.installer = installer;
        this.probe = probe ?? new DriverProbe();
    }

    /// <summary>
    /// Uninstaller probes the endpoints only when this result reports Succeeded.
    /// </summary>
    public Task<DriverInstallResult> RemoveAudioDevicesAsync(CancellationToken ct) =>
        installer.UninstallAsync(ct);

    public DriverState ProbeDevices() => probe.Probe();
}
