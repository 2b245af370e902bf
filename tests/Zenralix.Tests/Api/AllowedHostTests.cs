/*
 * Checks AllowedHost through its results alone. An accepted base comes back cut to scheme, host
 * and port, with path, query and user info dropped, surrounding spaces trimmed and the host
 * lowercased. A refused base throws a MiddlewareException whose code names the reason and which is
 * marked terminal.
 */
using Zenralix.Api;
using Zenralix.Core;

namespace Zenralix.Tests.Api;

public sealed class AllowedHostTests
{
    [Theory]
    [InlineData("https://api.zenralix.example/some/path?q=1", "https://api.zenralix.example/")]
    [InlineData("https://user:pw@zenralix.example", "https://zenralix.example/")]
    [InlineData(" http://127.0.0.1:8080/api ", "http://127.0.0.1:8080/")]
    [InlineData("http://LOCALHOST:5000", "http://localhost:5000/")]
    public void Allowed_bases_are_cut_to_their_origin(string raw, string expected) =>
        Assert.Equal(new Uri(expected), AllowedHost.AssertAllowedBase(raw, "Test"));

    /// <summary>
    /// The result is ignored, so this fails only if the shipped default throws.
    /// </summary>
    [Fact]
    public void The_default_settings_base_is_allowed() =>
        AllowedHost.AssertAllowedBase(Settings.Defaults.MiddlewareBaseUrl, "Test");

    /// <summary>
    /// Plain http is refused for a named host and for the IPv6 loopback, although the IPv4 loopback
    /// and localhost pass above. A host that merely contains or begins with the service's domain
    /// counts as not allowed.
    /// </summary>
    [Theory]
    [InlineData("", MiddlewareErrorCodes.BaseUrlMissing)]
    [InlineData("not a url", MiddlewareErrorCodes.BaseUrlInvalid)]
    [InlineData("ftp://api.zenralix.example", MiddlewareErrorCodes.BaseUrlInvalid)]
    [InlineData("http://api.zenralix.example", MiddlewareErrorCodes.BaseUrlInsecure)]
    [InlineData("http://[::1]:8080", MiddlewareErrorCodes.BaseUrlInsecure)]
    [InlineData("https://evilzenralix.example", MiddlewareErrorCodes.BaseUrlHostNotAllowed)]
    [InlineData("https://zenralix.example.evil.test", MiddlewareErrorCodes.BaseUrlHostNotAllowed)]
    public void Other_bases_are_refused_for_good(string raw, string code)
    {
        var refused = Assert.Throws<MiddlewareException>(() => AllowedHost.AssertAllowedBase(raw, "Test"));
        Assert.Equal(code, refused.Code);
        Assert.True(refused.Terminal);
    }

    /// <summary>
    /// Loopback over https is not the service, and null gives false instead of throwing.
    /// </summary>
    [Fact]
    public void Only_https_zenralix_urls_count_as_the_service()
    {
        Assert.True(AllowedHost.IsZenralixUrl("https://app.zenralix.example/x"));
        Assert.False(AllowedHost.IsZenralixUrl("http://app.zenralix.example/x"));
        Assert.False(AllowedHost.IsZenralixUrl("https://127.0.0.1/"));
        Assert.False(AllowedHost.IsZenralixUrl(null));
    }
}
