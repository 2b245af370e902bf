/*
 * Builds a driver probe over the device list held in the context, feeds it the installed and
 * bundled driver versions and the previous default names, and turns its verdict into one finding.
 * The four presence flags produce the list of absent endpoints, which feeds a technical summary of
 * the form "present=x/y missing=... default=...". The probe's Attention value alone picks the
 * status: Missing and InternalIsDefault fail, while Partial, AgentFacingIsDefault and NeedsUpdate
 * warn. Any other value passes.
 */
using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Are all four endpoints there, under their own names? The probe's result,
/// not a cached selection, decides whether the driver is absent, partial,
/// shadowed by a default, or due for an update.
/// </summary>
public sealed class DriverEndpointsCheck : IDoctorCheck
{
    public string Id => "driver_endpoints";

    public Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var placeholder = DoctorFindings.Unavailable(Id, context);
        if (placeholder is not null)
        {
            return Task.FromResult(placeholder);
        }

        // The probe reads the context's device snapshot through FixedDevices, so the verdict
        // matches the device list the other checks saw in this run.
        var probe = new DriverProbe(new FixedDevices(context.Devices));
        var driver = context.State.Driver;
        var result = probe.Probe(
            driver.InstalledVersion,
            driver.BundledVersion,
            driver.PreviousPlaybackName,
            driver.PreviousRecordingName);

        var missing = new List<string>();
        if (!result.MeetingSpeakerPresent) missing.Add("Zenralix Meeting Speaker");
        if (!result.MeetingMicPresent) missing.Add("Zenralix Meeting Microphone");
        if (!result.SpeakerReturnPresent) missing.Add("Zenralix Speaker Return");
        if (!result.MicFeedPresent) missing.Add("Zenralix Mic Feed");

        // For example, if two flags are false and Endpoints.All holds four entries, the summary
        // reads "present=2/4 missing=...|...", with the names joined by a pipe.
        var presentCount = Endpoints.All.Count - missing.Count;
        var defaultPart = result.DefaultEndpoint is null
            ? string.Empty
            : " default=" + result.DefaultEndpoint;
        var missingPart = missing.Count == 0
            ? string.Empty
            : " missing=" + string.Join('|', missing);
        var technical = $"present={presentCount}/{Endpoints.All.Count}{missingPart}{defaultPart}";
        // Both default-endpoint findings take these two arguments: the endpoint that became
        // default and the previous default's name. A null becomes an empty string so the message
        // still formats.
        var defaultNames = new[] { result.DefaultEndpoint ?? string.Empty, result.DefaultPreviousName ?? string.Empty };

        // The Partial finding lists the missing names comma-separated for display, while the
        // technical text keeps the pipe-joined form.
        var finding = result.Attention switch
        {
            DriverAttention.Missing => new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.DriverMissing,
                Technical = technical,
            },
            DriverAttention.InternalIsDefault => new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.DriverInternalIsDefault,
                Args = defaultNames,
                Technical = technical,
            },
            DriverAttention.Partial => new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.DriverPartial,
                Args = new[] { string.Join(", ", missing) },
                Technical = technical,
            },
            DriverAttention.AgentFacingIsDefault => new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.DriverAgentFacingIsDefault,
                Args = defaultNames,
                Technical = technical,
            },
            DriverAttention.NeedsUpdate => new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.DriverNeedsUpdate,
                Args = new[] { result.InstalledVersion ?? "?", result.BundledVersion ?? "?" },
                Technical = technical,
            },
            _ => new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Pass,
                Reason = DoctorReason.DriverAllPresent,
                Technical = technical,
            },
        };

        return Task.FromResult(finding);
    }
}
