namespace Zenralix.Core;

public interface ITelemetrySink
{
    /// <summary>
    /// Implementations report whether written events stay on this machine or leave it.
    /// </summary>
    TelemetrySinkScope Scope { get; }
    void Write(ZenralixEvent zenralixEvent);
}
