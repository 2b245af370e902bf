using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Does the relay service hand out a session grant.
///
/// Real capability, not a ping: the probe asks the service to start a session
/// with the signed-in credentials and reports the provider and transport it
/// answered with.
/// </summary>
public sealed class ConnectivityCheck : IDoctorCheck
{
    public string Id => "connectivity";

    public async Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Needs both the services and a signed-in account. Otherwise the probe would need
        // credentials that do not exist.
        if (context.Services is null
            || context.State.Auth.Kind != AuthKind.SignedIn)
        {
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Skipped,
                Reason = DoctorReason.ServiceSignedOut,
                Technical = $"auth={context.State.Auth.Kind}",
            };
        }

        var probe = await context.Services.ProbeConnectivityAsync(ct).ConfigureAwait(false);
        // When there is no host, an empty string is used so the message arguments are never null.
        var host = probe.Host ?? string.Empty;

        // Failing to reach the service and being refused by it are separate failures. Only a
        // refusal carries the HTTP status.
        if (!probe.Reached)
        {
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.ServiceUnreachable,
                Args = new[] { host },
                Technical = "code=" + (probe.FailureCode ?? "unknown"),
            };
        }

        if (!probe.Started)
        {
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.ServiceRefused,
                Args = new[] { host, probe.FailureCode ?? string.Empty },
                Technical = "code=" + (probe.FailureCode ?? "unknown")
                    + " status=" + probe.StatusCode,
            };
        }

        // This is an exact, case-sensitive match. Any other transport, or none, counts as a plain
        // pass.
        var sfu = string.Equals(probe.Transport, "webrtc", StringComparison.Ordinal);
        return new DoctorFinding
        {
            CheckId = Id,
            Status = DoctorStatus.Pass,
            // Say whether the service answered with the WebRTC transport.
            Reason = sfu ? DoctorReason.ServiceOkNeedsUdp : DoctorReason.ServiceOk,
            Args = new[] { host, probe.Provider ?? string.Empty },
            Technical = "provider=" + (probe.Provider ?? "?")
                + " transport=" + (probe.Transport ?? "?"),
        };
    }
}
