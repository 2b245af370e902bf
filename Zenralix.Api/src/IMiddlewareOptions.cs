namespace Zenralix.Api;

/// <summary>Operator settings for the middleware client.</summary>
public interface IMiddlewareOptions
{
    /// <summary>
    /// A raw string, not a parsed Uri.
    /// </summary>
    string BaseUrl { get; }
    string DesktopVersion { get; }
}
