using System;
using System.Threading;
using System.Threading.Tasks;
using Zenralix.Api;
using Zenralix.App.Services;
using Zenralix.Core;
using Zenralix.Platform;
using Zenralix.Platform.Doctor;
using Zenralix.Session;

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
        Settings settings = host.State.Current.Settings;
        string hostName = HostOf(settings.MiddlewareBaseUrl);
        try
        {
            // A probe mint for the agent's languages and this build's providers: the service says
            // whether it would start a call, and opens nothing.
            SessionProbeResult result = await host.Middleware.ProbeSessionAsync(new MintRequest
            {
                SourceLanguage = settings.CustomerLanguage,
                SourceLanguageMode = MintRequest.SourceModeFor(settings.CustomerLanguage),
                TargetLanguages = [settings.AgentLanguage],
                ClientProviders = ClientDeclaration.Of(DefaultTransportRegistry.Instance),
            }, ct).ConfigureAwait(false);
            return new() { Reached = true, Started = true, Host = hostName, Provider = result.Provider, Transport = result.Transport };
        }
        // An answer with a status is the service's refusal (not entitled, an out-of-date app);
        // anything else never reached it.
        catch (MiddlewareException ex) when (ex.StatusCode is not null)
        {
            return new() { Reached = true, Host = hostName, FailureCode = ex.Code, StatusCode = ex.StatusCode };
        }
        catch (Exception ex) when (ex is MiddlewareException or HttpRequestException or AuthRejectedException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return new() { Reached = false, Host = hostName, FailureCode = (ex as MiddlewareException)?.Code ?? ex.GetType().Name };
        }
    }

    public async Task<DoctorAccountProbe> ProbeAccountAsync(CancellationToken ct)
    {
        try
        {
            AccountView account = await host.Middleware.MeAsync(ct).ConfigureAwait(false);
            return new()
            {
                Kind = AuthKind.SignedIn,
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
                Kind = rejected ? AuthKind.SignedOut : AuthKind.SignedIn,
                Reached = rejected,
                FailureCode = ex.Code,
            };
        }
        catch (AuthRejectedException)
        {
            // The bearer was rejected.
            return new() { Kind = AuthKind.SignedOut, Reached = true, FailureCode = "auth_rejected" };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new() { Kind = AuthKind.SignedIn, Reached = false, FailureCode = "timeout" };
        }
    }

    private static string HostOf(string baseUrl) =>
        Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri) ? uri.Host : baseUrl ?? string.Empty;
}
