using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

// The two findings every device-enumerating check shares. Endpoint sight comes from
// the RAW device list (`DriverProbe` over a verbatim `AudioDevice[]`). Under a remote
// session the service block is indeterminate rather than down -- SKIP, not FAIL.
internal static class DoctorFindings
{
    // Under a remote session the enumeration is skipped unless every one of the
    // Zenralix endpoints is seen; then the check still runs.
    public static DoctorFinding? Unavailable(string checkId, DoctorContext context)
    {
        // In a remote session, missing endpoints are indeterminate rather than down, so the check
        // is skipped; with all of them visible it proceeds to the error test below.
        if (context.IsRemoteSession)
        {
            int seen = ZenralixEndpointsSeen(context.Devices);
            if (seen < Endpoints.All.Count)
            {
                return SkippedRemote(checkId, seen);
            }
        }

        // A host-supplied failure to read the device list is reported here.
        string? deviceReadError = context.DeviceReadError;
        // Null and empty strings both count as no error; only a non-empty message turns the check
        // into a FAIL.
        if (deviceReadError is { Length: > 0 })
        {
            return new DoctorFinding
            {
                CheckId = checkId,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.CheckFaulted,
                Technical = deviceReadError,
            };
        }
        return null;
    }

    public static DoctorFinding SkippedRemote(string checkId, int seen)
    {
        return new DoctorFinding
        {
            CheckId = checkId,
            Status = DoctorStatus.Skipped,
            Reason = DoctorReason.SkippedRemoteSession,
            Technical = RemoteTechnical(seen),
        };
    }

    // Render count means the meeting speaker and speaker return; capture count means the
    // mic feed and meeting mic. Anything not known to be absent counts as seen.
    public static int ZenralixEndpointsSeen(IReadOnlyList<AudioDevice> devices)
    {
        // All four optional inputs are null, so the result rests on the raw device list alone.
        DriverState state = new DriverProbe(new FixedDevices(devices)).Probe();
        // Compares against false so that a null presence counts as seen; the sum runs from 0 to 4.
        return (state.MeetingSpeakerPresent != false ? 1 : 0)
            + (state.SpeakerReturnPresent != false ? 1 : 0)
            + (state.MicFeedPresent != false ? 1 : 0)
            + (state.MeetingMicPresent != false ? 1 : 0);
    }

    public static string RemoteTechnical(int seen)
    {
        // Invariant formatting keeps the counts as plain digits, e.g. "SM_REMOTESESSION=1
        // zenralix_endpoints=2/4" when the endpoint list holds four.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"SM_REMOTESESSION=1 zenralix_endpoints={seen}/{Zenralix.Core.Endpoints.All.Count}");
    }
}

// One fixed device list, enumerated on demand -- how a check asks the SAME raw
// codes and rendered state of the SAME snapshot without `DriverProbe(IAudioEndpointEnumerator)`
// growing a whole-list overload.
internal sealed class FixedDevices : IAudioEndpointEnumerator
{
    private readonly IReadOnlyList<AudioDevice> devices;

    public FixedDevices(IReadOnlyList<AudioDevice> devices)
    {
        // The list is stored as given, and Enumerate returns that same list on every call.
        this.devices = devices;
    }

    public IReadOnlyList<AudioDevice> Enumerate()
    {
        return devices;
    }
}
