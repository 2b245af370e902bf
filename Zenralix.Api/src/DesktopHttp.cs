using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Zenralix.Api;

/// <summary>
/// HTTP plumbing shared by the translator service client and any consumer that
/// calls it: the proxy and redirect policy, the middleware's transport-error
/// bridge, and the DI registrations that put both on the same transport.
/// </summary>
public static class DesktopHttp
{
    /// <summary>
    /// A handler with the desktop transport policy: the redirect switch the
    /// caller chooses and the OS proxy with system credentials. Callers add their
    /// own request timeout.
    /// </summary>
    public static SocketsHttpHandler NewHandler(bool followRedirects) => new()
    {
        AllowAutoRedirect = followRedirects,
        // Use the OS proxy with system credentials.
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    };

    // Realtime WebSocket connections must not live for the whole process. Managed
    // HttpClient/ClientWebSocket can otherwise keep using a stale idle connection
    // after the OS sleeps or the network changes. A zero pooled-connection
    // lifetime keeps the socket from reusing a pooled connection.
    // Keep this on the socket handler, not the shared HttpClient path.
    public static SocketsHttpHandler NewWebSocketHandler() => new()
    {
        PooledConnectionLifetime = TimeSpan.Zero,
        UseCookies = false,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    };

    public static IServiceCollection AddDesktopHttpClients(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Default transport policy: the zenralix-middleware named client uses its own
        // non-redirecting handler (configured below), but every other named and
        // typed HttpClient falls through to this primary handler.
        _ = services.ConfigureHttpClientDefaults(builder =>
            builder.ConfigurePrimaryHttpMessageHandler(() => NewHandler(followRedirects: true)));

        // The middleware client does not follow redirects.
        _ = services.AddHttpClient("zenralix-middleware")
            .ConfigurePrimaryHttpMessageHandler((handler, _) => ((SocketsHttpHandler)handler).AllowAutoRedirect = false);

        return services;
    }

    /// <summary>
    /// Sends a service request, converting transport failures into the
    /// middleware's typed exceptions while still honoring genuine caller
    /// cancellation.
    /// </summary>
    public static async Task<HttpResponseMessage> SendToServiceAsync(this HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            return await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw MiddlewareException.FromTransport(ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // No caller cancellation, so a cancelled OperationCanceledException here
            // is really the request timeout firing, not a caller cancel.
            throw new MiddlewareException("timeout", "The translation service did not answer in time", ex, false);
        }
    }

    // Shared by the whole process. The invoker owns a connection pool, so it is
    // created once and reused for the lifetime of the process; it is not disposed.
    public static HttpMessageInvoker WebSocketInvoker { get; } = new(NewWebSocketHandler(), disposeHandler: true);
}
