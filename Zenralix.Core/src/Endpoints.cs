namespace Zenralix.Core;

/// <summary>
/// The four devices Zenralix works with. These strings are load-bearing: device names are matched
/// against them, so changing one is a coordinated change, not a refactor.
/// </summary>
public static class Endpoints
{
    /// <summary>The render device the meeting's audio plays through.</summary>
    public const string MeetingSpeaker = "Zenralix Meeting Speaker";

    /// <summary>The render device on the return side of the loop.</summary>
    public const string SpeakerReturn = "Zenralix Speaker Return";

    /// <summary>The capture device that feeds the agents.</summary>
    public const string MicFeed = "Zenralix Mic Feed";

    /// <summary>The microphone the meeting transmits — what the caller hears.</summary>
    public const string MeetingMic = "Zenralix Meeting Microphone";

    /// <summary>Canonical uplink sample rate.</summary>
    public const int UplinkSampleRate = 16000;

    /// <summary>The sample rate of the Zenralix loop devices.</summary>
    public const int DeviceSampleRate = 48000;

    /// <summary>Length of one canonical frame in milliseconds.</summary>
    public const int FrameMilliseconds = 10;

    /// <summary>
    /// Whether a device name contains one of the Zenralix endpoint names, case-insensitively.
    /// </summary>
    public static bool IsZenralix(string deviceName) =>
        All.Any(n => deviceName.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first usable device of the requested direction whose name contains
    /// <paramref name="endpoint"/>, case-insensitively; null when there is none.
    /// </summary>
    public static AudioDevice? FindOwn(IReadOnlyList<AudioDevice> devices, string endpoint, bool isCapture)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Devices are scanned in list order and the first match wins, so a duplicate name later in
        // the list is never returned.
        foreach (AudioDevice device in devices)
        {
            if (device.IsUsable && device.IsCapture == isCapture &&
                device.Name.Contains(endpoint, StringComparison.OrdinalIgnoreCase))
            {
                return device;
            }
        }

        return null;
    }

    /// <summary>The endpoints the meeting talks to.</summary>
    public static readonly IReadOnlyList<string> AgentFacing =
        [MeetingSpeaker, MeetingMic];

    /// <summary>Zenralix's own wiring.</summary>
    public static readonly IReadOnlyList<string> Internal =
        [SpeakerReturn, MicFeed];

    /// <summary>Every endpoint Zenralix creates.</summary>
    public static readonly IReadOnlyList<string> All =
        [MeetingSpeaker, SpeakerReturn, MicFeed, MeetingMic];
}
