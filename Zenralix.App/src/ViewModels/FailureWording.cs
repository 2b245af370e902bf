using Zenralix.Api;
using Zenralix.Platform;

namespace Zenralix.App.ViewModels;

/// <summary>Maps a failure to the message key that explains it, or null when none fits.</summary>
public static class FailureWording
{
    /// <summary>
    /// Only the listed failures get a key. The caller has to handle null for anything else,
    /// including unlisted middleware codes.
    /// </summary>
    public static string? KeyFor(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return error switch
        {
            AuthRejectedException => "AuthSessionExpired",
            MiddlewareException { Code: "proxy_refused" } => "ErrProxyRefused",
            MiddlewareException { Code: "intermediary_response" } => "ErrIntermediaryResponse",
            MiddlewareException { Code: "rate_limited" } => "ErrServiceBusy",
            MiddlewareException { Code: "network_error" or "timeout" } => "AuthUnreachable",
            _ => null,
        };
    }
}
