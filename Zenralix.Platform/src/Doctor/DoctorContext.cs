using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

// Everything a doctor check is allowed to read. One snapshot per run: `AppState` and
// the endpoint enumeration are captured before the checks start, so no check can
// observe two different states.
//
// `Services` is the network seam; a null `Services` means "no account".
//
// `Devices` is the raw enumeration, one `AudioDevice` per device.
public sealed record DoctorContext
{
    /// <summary>
    /// Captured once before any check runs; EntitlementCheck relies on this for its first auth test
    /// and then probes the live account to compare.
    /// </summary>
    public required AppState State { get; init; }

    public required bool IsRemoteSession { get; init; }

    /// <summary>
    /// A failed read is reported through DeviceReadError, so an empty list here can still mean an
    /// empty machine.
    /// </summary>
    public required IReadOnlyList<AudioDevice> Devices { get; init; }

    // A failure inside the host's device read, surfaced by the finding instead of
    // being flattened to an empty `Devices`.
    public string? DeviceReadError { get; init; }

    /// <summary>
    /// When this is null, EntitlementCheck fails on auth before any network call is made.
    /// </summary>
    public IDoctorServices? Services { get; init; }
}

// One read of the live service. `Reached=false` is a network read this run could not
// perform.
public sealed record DoctorServiceProbe
{
    /// <summary>
    /// False when the read could not be performed; the remaining fields may then be unset.
    /// </summary>
    public required bool Reached { get; init; }

    public bool Started { get; init; }

    public string? Host { get; init; }

    public string? Provider { get; init; }

    public string? Transport { get; init; }

    public string? FailureCode { get; init; }

    public int? StatusCode { get; init; }
}

// One read of the operator's live account. `Reached=false` is a network read this run
// could not perform; a `Kind` other than an account under `Reached=true` means the
// account went away between the two reads.
public sealed record DoctorAccountProbe
{
    public required AuthKind Kind { get; init; }

    /// <summary>
    /// Defaults to false, so a probe built without setting it reads as unreached and yields a WARN.
    /// </summary>
    public bool Reached { get; init; }

    public UsageSummary? Usage { get; init; }

    public string? FailureCode { get; init; }
}
