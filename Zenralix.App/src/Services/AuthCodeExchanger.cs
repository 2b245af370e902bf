using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using Zenralix.Api;
using Zenralix.Platform;

namespace Zenralix.App.Services;

/// <summary>
/// Redeems the browser sign-in's code at the middleware (<c>POST v1/auth/exchange</c>). Only the
/// refresh token is taken from that answer; the access token and the agent it belongs to come
/// from a first refresh, read by the same reader as every later one.
/// </summary>
public sealed class AuthCodeExchanger : IAuthCodeExchanger
{
    private readonly IHttpClientFactory factory;
    private readonly Func<Uri> origin;
    private readonly ITokenRefresher refresher;

    public AuthCodeExchanger(IHttpClientFactory factory, Func<Uri> origin, ITokenRefresher refresher)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(refresher);
        this.factory = factory;
        this.origin = origin;
        this.refresher = refresher;
    }

    public async Task<TokenSet> ExchangeAsync(AuthCodeResult result, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(result);
        var http = factory.CreateClient("zenralix-middleware");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin(), "v1/auth/exchange"))
        {
            Content = JsonContent.Create(new ExchangeBody(result.Code, result.CodeVerifier, result.RedirectUri.ToString())),
        };
        using var response = await http.SendToServiceAsync(request, ct).ConfigureAwait(false);
        var body = Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // The code is single-use: the service's refusal of it is final.
            throw TokenJson.ServiceErrorCode(body) is { } code
                ? new MiddlewareException(code, $"The service refused the sign-in code ({status} {code}).", status, terminal: true)
                : TokenJson.NotTheService($"the sign-in exchange (HTTP {status})");
        }
        var refreshToken = TokenJson.ReadExchangedRefreshToken(body);
        return await refresher.RefreshAsync(refreshToken, Guid.NewGuid().ToString("N"), ct).ConfigureAwait(false);
    }

    private sealed record ExchangeBody(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("code_verifier")] string CodeVerifier,
        [property: JsonPropertyName("redirect_uri")] string RedirectUri);
}
