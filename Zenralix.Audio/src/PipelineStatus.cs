using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>What the audio pipeline is doing right now, for the dashboard and the event log.</summary>
/// <remarks>
/// <see cref="OpenRoles"/> is the devices that are actually open, which after a rebuild can differ
/// from what <see cref="AudioSettings"/> chose: if the microphone named there is unplugged, this
/// says which microphone is in use instead.
/// </remarks>
public sealed record PipelineStatus
{
    public required PipelineState State { get; init; }
    public string? LastError { get; init; }
    public long Rebuilds { get; init; }
    public DateTimeOffset? LastRebuildAt { get; init; }
    /// <summary>
    /// Both roles are null until devices have been opened.
    /// </summary>
    public DeviceRoles OpenRoles { get; init; } = new();

    /// <summary>Whether the reference device currently agrees to lend the render path to capture.</summary>
    public bool AecReferenceControllable { get; init; }

    /// <summary>
    /// Why it would not, when it would not, and zero otherwise.
    /// </summary>
    public int AecReferenceHr { get; init; }

    /// <summary>What Windows last said was happening to the audio, and when.</summary>
    public SystemInterruption? LastInterruption { get; init; }
    /// <summary>
    /// Paired with LastInterruption; null when there has been none.
    /// </summary>
    public DateTimeOffset? LastInterruptionAt { get; init; }
}
