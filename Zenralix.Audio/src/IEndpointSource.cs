using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>The audio endpoints the system has, and word when they change.</summary>
public interface IEndpointSource
{
    /// <summary>Raised when a device is added, removed, changes state or becomes the default.</summary>
    event Action? DevicesChanged;

    IReadOnlyList<AudioDevice> Enumerate();

    /// <summary>The system default endpoint's id for the direction, or null.</summary>
    string? DefaultId(bool isCapture);
}
