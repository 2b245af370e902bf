using Microsoft.Win32;

namespace Zenralix.Platform;

/// <summary>
/// The machine-wide id that decides which staged rollouts reach this machine. It sits under
/// <c>HKLM\SOFTWARE\Zenralix</c>, which only the updater service (LocalSystem) writes, so the app
/// and the service always judge a rollout with the same id. Off Windows it reads as absent.
/// </summary>
public static class MachineRolloutId
{
    /// <summary>The REG_SZ value under <see cref="Updater.ProductKey"/>.</summary>
    public const string ValueName = "RolloutId";

    /// <summary>Null until the service has made one.</summary>
    public static string? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(Updater.ProductKey);
            return key?.GetValue(ValueName) is string { Length: > 0 } id ? id : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The updater service's start chore: makes the id when there is none, and returns it. Needs
    /// the service's rights; the app only ever reads.
    /// </summary>
    public static string? Ensure()
    {
        if (Read() is { } existing) return existing;
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.CreateSubKey(Updater.ProductKey);
        var id = Guid.NewGuid().ToString("N");
        key.SetValue(ValueName, id, RegistryValueKind.String);
        return id;
    }
}
