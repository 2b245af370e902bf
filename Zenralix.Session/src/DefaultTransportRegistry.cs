using Zenralix.Providers;

namespace Zenralix.Session;

/// <summary>
/// The registry backed by the runtime catalog. A provider is beyond the reach
/// of a leg exactly when TransportRegistry does not know it.
/// </summary>
public sealed class DefaultTransportRegistry : ITransportRegistry
{
    /// <summary>The one registry the runtime reads; an instance exists only for injection.</summary>
    public static DefaultTransportRegistry Instance { get; } = new();

    /// <inheritdoc />
    public IReadOnlyList<IVoiceTransport> Known => TransportRegistry.Known;

    /// <inheritdoc />
    public IVoiceTransport Find(string providerId) => TransportRegistry.For(providerId);
}
