namespace Zenralix.Audio;

/// <summary>A source of <see cref="SystemInterruption"/>s, so the session need not hook the OS itself.</summary>
public interface ISystemInterruptions
{
    event Action<SystemInterruption>? Interrupted;
}
