namespace Zenralix.UpdaterService;

/// <summary>How a pipe server run ended.</summary>
public enum PipeServerExit
{
    /// <summary>
    /// The values are pinned explicitly, so reordering the members does not change them.
    /// </summary>
    Idle = 0,
    Stopped = 1,
    NameTaken = 2,
}
