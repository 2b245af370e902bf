/*
 * Removes the audio devices, and probes the driver state that is left afterwards.
 */
namespace Zenralix.Platform;


public interface IUninstallMachine
{


    Task<DriverInstallResult> RemoveAudioDevicesAsync(CancellationToken ct);


    Core.DriverState ProbeDevices();
}
