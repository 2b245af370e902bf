namespace Zenralix.Core;
/// <summary>
///     Where measurements go.
/// </summary>
public interface ITelemetrySink
{
    /// <summary>Who the sink sends anything to. A sink that leaves this machine is refused when a <see cref="Telemetry" /> is built.</summary>
    TelemetrySinkScope Scope { get; }

    /// <summary>Hands one event on. Must not block for long — a slow sink delays the thing it measures.</summary>
    void Write(ZenralixEvent zenralixEvent);
}
