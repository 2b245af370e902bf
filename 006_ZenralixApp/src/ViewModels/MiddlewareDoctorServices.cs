using System;
using System.Threading;
using System.Threading.Tasks;
using Zenralix.Api;
using Zenralix.App.Services;
using Zenralix.Core;
using Zenralix.Platform;
using Zenralix.Platform.Doctor;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The connectivity and account checks for Doctor. No admin key is involved:
/// the desktop's account is its bearer.
/// </summary>
internal sealed class MiddlewareDoctorServices : IDoctorServices
{
    private readonly AppHost host;

    public MiddlewareDoctorServices(AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        this.host = host;
    }

    public async Task<DoctorServiceProbe> ProbeConnectivityAsync(CancellationToken ct)
    {
        // Idle intent is passed because Doctor only runs with no conversation active.
        SessionProbeResult result = await host.Relay.ProbeAsync(SessionIntent.Idle, ct).ConfigureAwait(false);
        string hostName = HostOf(result.BaseUrl);

        // Reachable stays false for Unreachable and any other outcome; only Operational sets
        // Operational.
        return result.Outcome switch
        {
            SessionProbeOutcome.Operational => new() { Host = hostName, Operational = true },
            SessionProbeOutcome.NotEntitled => new() { Host = hostName, Reachable = true, FailureCode = result.ErrorCode },
            // An out-of-date app is a connection problem the user should hear
            // about, not a verdict that this machine's account is not entitled.
            SessionProbeOutcome.UpgradeRequired => new()
            {
                Host = hostName, Reachable = true, UpgradeRequired = true, FailureCode = result.ErrorCode,
            },
            _ => new() { Host = hostName, FailureCode = result.ErrorCode ?? nameof(SessionProbeOutcome.Unreachable) },
        };
    }

    public async Task<DoctorAccountProbe> ProbeAccountAsync(CancellationToken ct)
    {
        try
        {
            AccountView account = await host.Middleware.MeAsync(ct).ConfigureAwait(false);
            return new()
            {
                Kind = AuthKind.Account,
                Reached = true,
                Usage = account.Usage,
            };
        }
        catch (MiddlewareException ex)
        {
            // A 401 means the server answered and rejected the bearer; any other status is treated
            // as not reached.
            bool rejected = ex.StatusCode == 401;
            return new()
            {
                Kind = rejected ? AuthKind.Unauthenticated : AuthKind.Account,
                Reached = rejected,
                FailureCode = ex.Code,
            };
        }
        catch (AuthRejectedException)
        {
            // The bearer was rejected.
            return new() { Kind = AuthKind.Unauthenticated, Reached = true, FailureCode = "auth_rejected" };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new() { Kind = AuthKind.Account, Reached = false, FailureCode = "timeout" };
        }
    }

    private static string HostOf(string baseUrl) =>
        Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri) ? uri.Host : baseUrl ?? string.Empty;
}
