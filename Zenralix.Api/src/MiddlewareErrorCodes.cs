/*
 * Defines the string codes that MiddlewareException carries in its Code property; FromTransport
 * chooses between the network and proxy-refused codes.
 */
namespace Zenralix.Api;

public static class MiddlewareErrorCodes
{
    public const string BaseUrlMissing = "base_url_missing";
    public const string BaseUrlInvalid = "base_url_invalid";
    public const string BaseUrlInsecure = "base_url_insecure";
    public const string BaseUrlHostNotAllowed = "base_url_host_not_allowed";
    /// <summary>
    /// FromTransport uses proxy_refused only for a proxy tunnel error whose status is absent or
    /// below 500, and network_error for every other transport failure.
    /// </summary>
    public const string Network = "network_error";
    public const string ProxyRefused = "proxy_refused";
    public const string IntermediaryResponse = "intermediary_response";
    public const string Timeout = "timeout";
    public const string BadResponse = "bad_response";
    public const string RotateIncomplete = "rotate_incomplete";
    public const string Unauthorized = "unauthorized";
    public const string Forbidden = "forbidden";
    public const string NotFound = "not_found";
    public const string RateLimited = "rate_limited";
    public const string ServiceUnavailable = "service_unavailable";
    public const string HttpError = "http_error";
}
