using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Platform;

/// <summary>
/// Reads what the driver has left on this machine from the audio endpoints themselves: which of
/// the four are there, whether one of them is the default, and whether the installed driver is
/// older than the one this build carries.
/// </summary>
public sealed class DriverProbe
{
    private readonly IAudioEndpointEnumerator? endpoints;

    /// <summary>Reads the machine's own endpoints on each probe.</summary>
    public DriverProbe() : this(null)
    {
    }

    public DriverProbe(IAudioEndpointEnumerator? endpoints) => this.endpoints = endpoints;

    /// <param name="installedVersion">the driver version bound on this machine</param>
    /// <param name="bundledVersion">the driver version this build carries</param>
    /// <param name="previousPlaybackName">the default speaker before the install</param>
    /// <param name="previousRecordingName">the default microphone before the install</param>
    public DriverState Probe(string? installedVersion = null, string? bundledVersion = null,
        string? previousPlaybackName = null, string? previousRecordingName = null)
    {
        var devices = endpoints?.Enumerate() ?? MachineEndpoints();
        bool Has(string name, bool isCapture) => Endpoints.FindOwn(devices, name, isCapture) is not null;
        // The cables run Meeting Speaker -> Speaker Return and Mic Feed -> Meeting Microphone.
        var meetingSpeaker = Has(Endpoints.MeetingSpeaker, isCapture: false);
        var speakerReturn = Has(Endpoints.SpeakerReturn, isCapture: true);
        var micFeed = Has(Endpoints.MicFeed, isCapture: false);
        var meetingMic = Has(Endpoints.MeetingMic, isCapture: true);
        var present = new[] { meetingSpeaker, speakerReturn, micFeed, meetingMic }.Count(p => p);
        var status = present switch
        {
            0 => DriverStatus.Missing,
            < 4 => DriverStatus.Partial,
            _ when Updater.DriverTooOld(installedVersion ?? "", bundledVersion ?? "") => DriverStatus.NeedsUpdate,
            _ => DriverStatus.Installed,
        };
        return new DriverState
        {
            Status = status,
            MeetingSpeakerPresent = meetingSpeaker,
            SpeakerReturnPresent = speakerReturn,
            MicFeedPresent = micFeed,
            MeetingMicPresent = meetingMic,
            InstalledVersion = installedVersion!,
            BundledVersion = bundledVersion!,
            DefaultEndpoint = DefaultOwnEndpoint(devices),
            PreviousPlaybackName = previousPlaybackName,
            PreviousRecordingName = previousRecordingName,
        };
    }

    /// <summary>
    /// The Zenralix endpoint that is a console default, by its canonical name; an internal one
    /// first, since that is the default that breaks calls. Null when the defaults are not ours,
    /// which is what keeps <see cref="DriverState.Attention"/> quiet.
    /// </summary>
    private static string? DefaultOwnEndpoint(IReadOnlyList<AudioDevice> devices) =>
        Endpoints.Internal.Concat(Endpoints.AgentFacing).FirstOrDefault(name => devices.Any(device =>
            device.IsConsoleDefault && device.IsUsable
            && device.Name.Contains(name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The audio layer's enumerator; off Windows there are no endpoints to read.</summary>
    private static IReadOnlyList<AudioDevice> MachineEndpoints()
    {
        if (!OperatingSystem.IsWindows()) return [];
        using var devices = new DeviceEnumerator(watchForChanges: false);
        return devices.Enumerate();
    }
}
