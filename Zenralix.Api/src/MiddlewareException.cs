using System.Net;

namespace Zenralix.Api;

/// <summary>
/// Stable machine code plus a human-readable message and optional upstream status + inner exception.
/// </summary>
public sealed class MiddlewareException : Exception
{
    /// <summary>
    /// Compared ordinally and case-sensitively, so only this exact spelling exempts a failure from
    /// being terminal.
    /// </summary>
    private const string ConcurrencyLimitCode = "concurrency_limit";

    /// <summary>
    /// Terminal defaults to false, so callers that omit it get a retryable failure.
    /// </summary>
    public MiddlewareException(string code, string message, Exception? inner = null, bool terminal = false)
        : base(message, inner)
    {
        Code = code;
        Terminal = terminal;
    }

    /// <summary>HTTP status known before any response was able to be consumed.</summary>
    public MiddlewareException(string code, string message, int statusCode, bool terminal)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
        Terminal = terminal;
    }

    public string Code { get; }

    public int? StatusCode { get; }

    public string? Provider { get; init; }

    public bool Terminal { get; }

    // concurrency_limit is never terminal. Otherwise timeouts, too-early, rate limiting and server errors
    // are treated as transient; every other status is terminal.
    internal static bool IsTerminalStatus(int status, string code)
    {
        // This check runs before the status is looked at, so concurrency_limit stays retryable
        // even with a 4xx status.
        if (string.Equals(code, ConcurrencyLimitCode, StringComparison.Ordinal))
        {
            return false;
        }

        // Examples: 404 and 401 are terminal; 408, 425, 429, 500 and 503 are not.
        return status is not 408
            and not 425
            and not 429
            and not >= 500;
    }

    /// <summary>
    /// The result never carries StatusCode and always leaves Terminal false, so transport failures
    /// are retryable.
    /// </summary>
    public static MiddlewareException FromTransport(HttpRequestException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        HttpStatusCode? status = ex.StatusCode;
        var code = status is HttpStatusCode value ? (int)value : (int?)null;
        // A tunnel failure counts as a proxy refusal only with no status or a status below 500; a
        // 5xx falls through to the generic network code.
        var proxyRefused = ex.HttpRequestError == HttpRequestError.ProxyTunnelError
            && code is null or < 500;

        if (proxyRefused)
        {
            var message = code is int upstream
                ? $"A proxy refused the connection to the translation service (HTTP {upstream})"
                : "A proxy refused the connection to the translation service";
            return new MiddlewareException(MiddlewareErrorCodes.ProxyRefused, message, ex);
        }

        return new MiddlewareException(MiddlewareErrorCodes.Network, "Could not reach the translation service", ex);
    }
}
