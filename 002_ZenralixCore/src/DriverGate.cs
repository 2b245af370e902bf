namespace Zenralix.Core;

/// <summary>
/// The health of the installed audio drivers.
/// </summary>
public enum DriverStatus
{
    /// <summary>The drivers are not installed.</summary>
    Missing,

    /// <summary>Only some of the endpoints are installed.</summary>
    Partial,

    /// <summary>The installed driver version does not match the bundled release.</summary>
    NeedsUpdate,

    /// <summary>The drivers are installed at the expected version.</summary>
    Healthy
}

/// <summary>
/// The audio endpoints the driver gate watches, identified by the friendly
/// name the host audio stack presents for them.
/// </summary>
public static class Endpoints
{
    /// <summary>The meeting speaker endpoint.</summary>
    public const string MeetingSpeaker = "Zenralix Meeting Speaker";

    /// <summary>The speaker-return endpoint.</summary>
    public const string SpeakerReturn = "Zenralix Speaker Return";

    /// <summary>The microphone-feed endpoint.</summary>
    public const string MicFeed = "Zenralix Mic Feed";

    /// <summary>The meeting microphone endpoint.</summary>
    public const string MeetingMicrophone = "Zenralix Meeting Microphone";

    /// <summary>The agent-facing endpoints.</summary>
    public static readonly string[] AgentFacing = [SpeakerReturn, MicFeed];

    /// <summary>The internal production endpoints.</summary>
    public static readonly string[] Internal = [MeetingMicrophone, MeetingSpeaker];
}
