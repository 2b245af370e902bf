namespace Zenralix.Core;

/// <summary>
/// The driver gate's reported state: the driver status, which endpoints are
/// present, the installed and bundled versions, and the current default audio
/// endpoint.
/// </summary>
public sealed record DriverState
{
    /// <example>Installed</example>
    public DriverStatus Status { get; init; }

    /// <example>true</example>
    public bool MeetingSpeakerPresent { get; init; }

    /// <example>true</example>
    public bool SpeakerReturnPresent { get; init; }

    /// <example>true</example>
    public bool MicFeedPresent { get; init; }

    /// <example>true</example>
    public bool MeetingMicPresent { get; init; }

    /// <example>2.1.0</example>
    public string? InstalledVersion { get; init; }

    /// <example>2.1.0</example>
    public string? BundledVersion { get; init; }

    /// <example>false</example>
    public bool RebootLikelyRequired { get; init; }

    /// <remarks>
    /// Name of the current default audio endpoint, or null if it could not be
    /// read.
    /// </remarks>
    public string? DefaultEndpoint { get; init; }

    /// <remarks>
    /// The name of the previous default playback endpoint.
    /// </remarks>
    public string? PreviousPlaybackName { get; init; }

    /// <remarks>The name of the previous default recording endpoint.</remarks>
    public string? PreviousRecordingName { get; init; }

    /// <summary>
    /// Whether <c>DefaultEndpoint</c> is one of <c>Endpoints.Internal</c>.
    /// </summary>
    public bool DefaultEndpointIsInternal =>
        DefaultEndpoint is not null && Endpoints.Internal.Contains(DefaultEndpoint);

    /// <summary>
    /// The Previous* value that corresponds to the current <see cref="DefaultEndpoint"/>,
    /// or null if the default is none of the known endpoints.
    /// </summary>
    public string? DefaultPreviousName =>
        DefaultEndpoint switch
        {
            Endpoints.MeetingSpeaker or Endpoints.MicFeed => PreviousPlaybackName,
            Endpoints.SpeakerReturn or Endpoints.MeetingMic => PreviousRecordingName,
            _ => null
        };

    /// <summary>
    /// What the driver gate needs the user to do about the host audio
    /// stack, computed from this record's signals rather than stored.
    /// </summary>
    public DriverAttention Attention => Status switch
    {
        DriverStatus.Missing => DriverAttention.Missing,
        _ when DefaultEndpointIsInternal => DriverAttention.InternalIsDefault,
        DriverStatus.Partial => DriverAttention.Partial,
        _ when DefaultEndpoint is not null && Endpoints.AgentFacing.Contains(DefaultEndpoint) => DriverAttention.AgentFacingIsDefault,
        DriverStatus.NeedsUpdate => DriverAttention.NeedsUpdate,
        _ => DriverAttention.None
    };
}
