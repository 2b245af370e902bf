/*
 * Checks that the machine has real microphones and outputs, not counting the product's own
 * endpoints, and that the roles chosen in settings still match a present device. Devices are split
 * into capture and render pools, and an empty pool fails at once. Then a configured id missing
 * from its pool warns, naming both the lost device and the one now resolved. Otherwise it passes
 * with the resolved microphone and headset names. Resolve only reads the pools and falls back from
 * the preferred id to the default device, then to the first device.
 */
using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Do real microphones and headsets exist to select at all, and do the
/// configured roles still resolve to one of them.
/// </summary>
public sealed class AgentDevicesCheck : IDoctorCheck
{
    public string Id => "agent_devices";

    public Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var placeholder = DoctorFindings.Unavailable(Id, context);
        if (placeholder is not null)
        {
            return Task.FromResult(placeholder);
        }

        // Real drops devices flagged IsZenralixEndpoint, so the product's own virtual endpoints
        // never satisfy these counts.
        var captures = Real(context.Devices, isCapture: true);
        var renders = Real(context.Devices, isCapture: false);
        var counts = $"captures={captures.Count} renders={renders.Count}";

        // The microphone is checked before the headset, so a machine with neither reports only the
        // missing microphone.
        if (captures.Count == 0)
        {
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.DevicesNoMicrophone,
                Technical = counts,
            });
        }

        if (renders.Count == 0)
        {
            // Deliberately Fail, not Warn: without a real output there is
            // nowhere to hear the call.
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.DevicesNoHeadset,
                Technical = counts,
            });
        }

        // Roles from settings are what the user chose. The state's roles are what is actually in
        // use, and they name the replacement shown in the warning.
        var roles = context.State.Settings.Roles;
        var fallbacks = context.State.Devices.Roles;
        var microphoneLost = IsGone(roles.AgentMicId, captures);
        var headsetLost = IsGone(roles.AgentHeadsetId, renders);

        // When both roles are lost, only the microphone is reported. The headset loss shows up on
        // a later run.
        if (microphoneLost || headsetLost)
        {
            var role = microphoneLost ? "microphone" : "headset";
            var pool = microphoneLost ? captures : renders;
            // Both pools are non-empty here because of the earlier returns, so Resolve returns a
            // name from the pool, at worst the first device's.
            var resolved = Resolve(
                microphoneLost ? fallbacks.AgentMicId : fallbacks.AgentHeadsetId,
                pool);
            // The lost device's name comes from the recorded fallbacks, not from the pool, because
            // the device is no longer in the pool.
            var missing = MissingName(context.State.Devices.Fallbacks, role);
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = microphoneLost
                    ? DoctorReason.DevicesMicrophoneGone
                    : DoctorReason.DevicesHeadsetGone,
                Args = new[] { missing, resolved },
                Technical = counts + " role=" + role,
            });
        }

        // Settings take precedence and the state's roles are the fallback. Resolve then falls back
        // to the default device, then to the first device.
        // An empty id is unset, as in IsGone.
        var microphone = Resolve(roles.AgentMicId is { Length: > 0 } mic ? mic : fallbacks.AgentMicId, captures);
        var headset = Resolve(roles.AgentHeadsetId is { Length: > 0 } set ? set : fallbacks.AgentHeadsetId, renders);
        return Task.FromResult(new DoctorFinding
        {
            CheckId = Id,
            Status = DoctorStatus.Pass,
            Reason = DoctorReason.DevicesOk,
            Args = new[] { microphone, headset },
            Technical = counts,
        });
    }

    private static IReadOnlyList<AudioDevice> Real(IReadOnlyList<AudioDevice> all, bool isCapture)
    {
        var list = new List<AudioDevice>();
        foreach (var device in all)
        {
            if (device.IsCapture == isCapture && !device.IsZenralixEndpoint)
            {
                list.Add(device);
            }
        }

        return list;
    }

    private static bool IsGone(string? configured, IReadOnlyList<AudioDevice> pool)
    {
        // A null or empty configured id counts as unset, not gone, so an unconfigured role never
        // produces a warning.
        if (configured is not { Length: > 0 } id)
        {
            return false;
        }

        foreach (var device in pool)
        {
            if (device.Id == id)
            {
                return false;
            }
        }

        return true;
    }

    // Preferred id, then the default device, then the first one; read-only.
    private static string Resolve(string? preferredId, IReadOnlyList<AudioDevice> pool)
    {
        if (preferredId is { Length: > 0 } id)
        {
            foreach (var device in pool)
            {
                if (device.Id == id)
                {
                    return device.Name;
                }
            }
        }

        foreach (var device in pool)
        {
            if (device.IsDefault)
            {
                return device.Name;
            }
        }

        // For example, with preferred id "x" absent and pool [A, B] where B is default, the result
        // is B's name. With no default it is A's name. An empty pool gives an empty string.
        return pool.Count > 0 ? pool[0].Name : string.Empty;
    }

    private static string MissingName(IReadOnlyList<FallbackApplied> fallbacks, string role)
    {
        // The list is walked from the end, so the last matching record with a non-empty
        // MissingName wins. Records with an empty name are passed over, and with no match the
        // result is an empty string.
        for (var i = fallbacks.Count - 1; i >= 0; i--)
        {
            if (fallbacks[i].Role == role)
            {
                var name = fallbacks[i].MissingName;
                if (name is { Length: > 0 })
                {
                    return name;
                }
            }
        }

        return string.Empty;
    }
}
