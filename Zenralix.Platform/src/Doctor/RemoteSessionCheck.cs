using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Is this a remote-presence session.
///
/// A remote session is a designed condition, not a fault, so it is reported
/// as a warning together with the endpoints this session can see.
/// </summary>
public sealed class RemoteSessionCheck : IDoctorCheck
{
    public string Id => "remote_session";

    public Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Every session gets a finding; no Unavailable guard applies here. A remote session is
        // always a warning, never a fail.
        return !context.IsRemoteSession
            ? Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Pass,
                Reason = DoctorReason.SessionConsole,
                Technical = "SM_REMOTESESSION=0",
            })
            : Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.SessionRemote,
                Technical = DoctorFindings.RemoteTechnical(
                    DoctorFindings.ZenralixEndpointsSeen(context.Devices)),
            });
    }
}
