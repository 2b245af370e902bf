namespace Zenralix.Platform;


/// <summary>
/// Refuse, take the audio graph down first, or run directly when a device change is needed.
/// </summary>
public enum DeviceChangePlan
{

    Refuse,

    TakeGraphDown,

    Run,
}


public enum DriverInstallOutcome
{

    Done,

    RestartRequired,

    NotBundled,

    NotSigned,

    Cancelled,

    Busy,

    HelperOutstanding,

    Failed,
}
