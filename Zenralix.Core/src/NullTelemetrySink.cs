namespace Zenralix.Core;
/// <summary>
///     A sink that writes nothing.
///     Held by <see cref="Telemetry.Disabled" />, so a caller that never heard of this feature
///     measures nothing rather than crashes.
/// </summary>
public sealed class NullTelemetrySink : ITelemetrySink
{
    /// <summary>Shared by everything that wants a sink to hand and has nowhere of its own to put one.</summary>
    public static NullTelemetrySink Instance { get; } = new NullTelemetrySink();
    /// <summary>It sends nothing anywhere, so it never leaves this machine.</summary>
    public TelemetrySinkScope Scope => TelemetrySinkScope.ThisMachineOnly;

    /// <inheritdoc />
    public void Write(ZenralixEvent zenralixEvent) { }
}
