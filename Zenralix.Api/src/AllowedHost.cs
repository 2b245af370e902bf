using System;

namespace Zenralix.Api;

/// <summary>
/// The client-swap base URL policy, applied before any authenticated request is
/// sent and again on every URL the service hands back. Subdomains of zenralix.example
/// are trusted because the service returns resource and artifact URLs on subdomains
/// that vary per session and per bucket, so an exact-host check would break the
/// flow; what the policy closes is the exfiltration path to every host that is not
/// Zenralix's.
/// </summary>
public static class AllowedHost
{
    /// <summary>The production apex whose host and subdomains are trusted.</summary>
    private const string Apex = "zenralix.example";

    private const string DotApex = ".zenralix.example";

    /// <summary>
    /// Loopback hosts a local translator-API dev server listens on.
    /// </summary>
    private static readonly string[] DevHosts = { "localhost", "127.0.0.1" };

    /// <summary>
    /// Validates a service base URL: absolute http(s), https on zenralix.example or a
    /// subdomain of it, or http on a <see cref="DevHosts"/> loopback host (a
    /// local translator-API dev server). Throws a middleware exception otherwise.
    /// </summary>
    public static Uri AssertAllowedBase(string rawUrl, string kind)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            throw new MiddlewareException("base_url_missing", $"{kind} URL is not configured", null, true);
        }

        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out Uri? uri))
        {
            throw new MiddlewareException("base_url_invalid", $"Invalid {kind} URL", null, true);
        }

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            throw new MiddlewareException("base_url_invalid", $"{kind} URL must be http or https", null, true);
        }

        string host = uri.IdnHost;
        bool devHost = IsDevHost(host);
        if (uri.Scheme != Uri.UriSchemeHttps && !devHost)
        {
            throw new MiddlewareException("base_url_insecure", $"{kind} URL must use https", null, true);
        }

        if (!devHost && !IsZenralixHost(host))
        {
            throw new MiddlewareException(
                "base_url_host_not_allowed",
                $"{kind} host not allowed: {host}",
                null,
                true);
        }

        // Rebuild from the parsed host: the caller gets a URL stripped of
        // credentials, path and query.
        return new UriBuilder(uri.Scheme, host, uri.Port).Uri;
    }

    /// <summary>Whether a URL the service returned is https and on zenralix.example or a subdomain of it.</summary>
    public static bool IsZenralixUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps && IsZenralixHost(uri.IdnHost);
    }

    private static bool IsDevHost(string host)
    {
        foreach (string dev in DevHosts)
        {
            if (host.Equals(dev, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsZenralixHost(string host) =>
        host.Equals(Apex, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(DotApex, StringComparison.OrdinalIgnoreCase);
}
