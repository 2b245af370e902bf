namespace Zenralix.Audio;

/// <summary>Why a cable diagnostics read returned no snapshot.</summary>
public enum CableDiagFailure
{
    None,

    /// <summary>No cable driver device is present to ask.</summary>
    NoDevice,

    /// <summary>The driver's device is present but would not open.</summary>
    OpenFailed,

    /// <summary>The driver does not report diagnostics.</summary>
    NotSupported,

    /// <summary>The driver answered, but not with a whole reading.</summary>
    ReadFailed,

    /// <summary>The driver reports an older layout than this app reads.</summary>
    DriverOlder,

    /// <summary>The driver reports a newer layout than this app reads.</summary>
    DriverNewer,

    /// <summary>The driver reported more cables than a reading holds.</summary>
    Oversized,
}
