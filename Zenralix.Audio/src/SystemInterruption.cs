namespace Zenralix.Audio;

/// <summary>
/// A system event that breaks audio without being a device fault, in the one vocabulary the
/// watcher raises and the app and the session answer.
/// </summary>
public enum SystemInterruption
{
    /// <summary>The machine is going to sleep.</summary>
    Suspended,

    /// <summary>The machine woke up; Windows is reinitialising the endpoints.</summary>
    Resumed,

    SessionLocked,
    SessionUnlocked,

    /// <summary>A console or remote connection attached to this Windows session.</summary>
    SessionAttached,

    /// <summary>This Windows session lost its console or remote connection (a user switch or a disconnect).</summary>
    SessionDetached,

    /// <summary>The user is logging off or Windows is shutting down.</summary>
    SessionEnding,
}
