using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Has the agent-facing microphone accepted IAcousticEchoCancellationControl.
///
/// Deliberately skipped, not failed, outside a running power state: the
/// driver only probes the endpoint while it is running, so a stopped state
/// looks exactly like "control unavailable" without being broken.
/// </summary>
public sealed class AecReferenceCheck : IDoctorCheck
{
    public string Id => "aec_reference";

    public Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var placeholder = DoctorFindings.Unavailable(Id, context);
        if (placeholder is not null)
        {
            return Task.FromResult(placeholder);
        }

        // The id comes from the resolved device roles, not from the settings. An unknown id gives
        // an empty name.
        var microphoneId = context.State.Devices.Roles.AgentMicId;
        var name = NameOf(context.Devices, microphoneId);

        // Checked before reading the controllable flag, because that flag is only filled in while
        // the state is running.
        if (context.State.Power is not (PowerState.On or PowerState.OnWithWarning))
        {
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Skipped,
                Reason = DoctorReason.AecNotChecked,
                Technical = $"power={context.State.Power}",
            });
        }

        var controllable = context.State.Devices.AecReferenceControllable;
        var hr = context.State.Devices.AecReferenceHr;
        return Task.FromResult(new DoctorFinding
        {
            CheckId = Id,
            Status = controllable ? DoctorStatus.Pass : DoctorStatus.Warn,
            Reason = controllable
                ? DoctorReason.AecControlled
                : DoctorReason.AecUncontrollable,
            Args = new[] { name },
            // Technical names the HRESULT rather than a verdict: the control
            // is per endpoint, and a refusal does not mean the endpoint is
            // broken.
            Technical = controllable
                ? "IAcousticEchoCancellationControl acquired"
                : "IAcousticEchoCancellationControl unavailable ("
                    + Hresult(hr) + "). Per endpoint, not per machine: a physical wired microphone can refuse it too",
        });
    }

    // The few HRESULTs the driver can report from its probe, named rather
    // than shown raw.
    private static string Hresult(int hr)
    {
        return hr switch
        {
            unchecked((int)0x80004002) => "E_NOINTERFACE",
            unchecked((int)0x88890008) => "AUDCLNT_E_UNSUPPORTED_FORMAT 0x88890008, the render endpoint named nothing",
            0 => "no HRESULT recorded",
            _ => $"hr=0x{hr:X8}",
        };
    }

    private static string NameOf(IReadOnlyList<AudioDevice> devices, string? id)
    {
        if (id is { Length: > 0 })
        {
            foreach (var device in devices)
            {
                if (device.Id == id)
                {
                    return device.Name;
                }
            }
        }

        return string.Empty;
    }
}
