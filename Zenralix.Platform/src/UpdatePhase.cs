/*
 * Enums for the update flow: the verb requested, whether an update is available, how an install
 * attempt ended, and the phase the update has reached. Unknown, NotConfigured, Started and Idle
 * are the zero values, so an unset field of each type reads as that member.
 */
namespace Zenralix.Platform;


public enum UpdateVerb
{

    Unknown,

    Check,

    ApplyApprovedRelease,

    QueryStatus,

    CancelBeforeCommit,
}


public enum UpdateAvailability
{

    NotConfigured,

    Managed,

    UpToDate,

    Available,

    Deferred,

    Failed,
}


public enum UpdateInstallOutcome
{

    Started,

    BlockedByCall,

    BlockedByDriver,

    NotOffered,

    NotConfigured,

    Managed,

    Rejected,

    Failed,
}


public enum UpdatePhase
{

    Idle,

    Checking,

    WaitingForApp,

    Downloading,

    Verifying,

    InstallingApp,

    InstallingDriver,

    PendingRestart,

    Succeeded,

    Failed,
}
