using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Zenralix.Api;
using Zenralix.App.Services;
using Zenralix.Platform;
using Zenralix.Stubs.Middleware;

namespace Zenralix.Tests.Middleware;

/// <summary>
/// The stand-in middleware on a free loopback port, signed in through its portal with PKCE, and
/// a MiddlewareClient built as the desktop builds it (the named http clients of
/// AddDesktopHttpClients). This object is the client's token source and options; the code is
/// redeemed and the tokens rotated by the app's own AuthCodeExchanger and TokenRefresher.
/// </summary>
internal sealed class StandIn : IAsyncDisposable, IAccessTokenProvider, IMiddlewareOptions
{
    /// <summary>The provider key the stand-in's mints carry: the one the provider stand-ins accept.</summary>
    public const string ProviderKey = "test-key";
    private const string Redirect = "http://127.0.0.1:9/zenralix/auth/callback";
    private readonly HttpClient http;
    private readonly ServiceProvider services;
    private readonly TokenRefresher refresher;
    private readonly AuthCodeExchanger exchanger;
    private string? refreshToken;

    private StandIn(WebApplication app, MiddlewareSeed seed)
    {
        App = app;
        Seed = seed;
        BaseUrl = app.Urls.First();
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };
        services = new ServiceCollection().AddDesktopHttpClients().BuildServiceProvider();
        var factory = services.GetRequiredService<IHttpClientFactory>();
        refresher = new TokenRefresher(factory, () => new Uri(BaseUrl));
        exchanger = new AuthCodeExchanger(factory, () => new Uri(BaseUrl), refresher);
        Client = new MiddlewareClient(factory, this, this);
    }

    public WebApplication App { get; }
    public MiddlewareSeed Seed { get; }
    public MiddlewareClient Client { get; }
    public MiddlewareState State => App.Services.GetRequiredService<MiddlewareState>();
    public string BaseUrl { get; }
    public string DesktopVersion => "1.4.2";
    public string? AccessToken { get; set; }
    public int Refreshes { get; private set; }
    /// <summary>When set, a refresh hands back the token it was asked to replace.</summary>
    public bool RefreshFails { get; set; }

    /// <summary>Starts the stand-in alone on a free port, on the shipped seed changed as the test needs, with extra settings.</summary>
    public static async Task<(WebApplication App, MiddlewareSeed Seed)> ServeAsync(Action<MiddlewareSeed>? change = null, params string[] settings)
    {
        var seed = MiddlewareSeed.Load();
        change?.Invoke(seed);
        var app = await MiddlewareStandIn.StartAsync(
            ["--urls=http://127.0.0.1:0", "--Providers:Key=" + ProviderKey, .. settings], seed);
        return (app, seed);
    }

    /// <summary>Starts a stand-in as <see cref="ServeAsync"/> does and signs in through its portal.</summary>
    public static async Task<StandIn> StartAsync(Action<MiddlewareSeed>? change = null, params string[] settings)
    {
        var (app, seed) = await ServeAsync(change, settings);
        var standIn = new StandIn(app, seed);
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using var portal = await standIn.http.GetAsync(
            $"desktop/authorize?response_type=code&redirect_uri={Uri.EscapeDataString(Redirect)}&state=s1"
            + $"&code_challenge={challenge}&code_challenge_method=S256");
        var code = QueryHelpers.ParseQuery(portal.Headers.Location!.Query)["code"].ToString();
        standIn.Take(await standIn.exchanger.ExchangeAsync(
            new AuthCodeResult { Code = code, CodeVerifier = verifier, RedirectUri = new Uri(Redirect) }, default));
        return standIn;
    }

    public ValueTask<string> GetAccessTokenAsync(CancellationToken ct) => ValueTask.FromResult(AccessToken ?? "");

    public async ValueTask<string> RefreshAccessTokenAsync(Uri origin, CancellationToken ct)
    {
        Refreshes++;
        if (!RefreshFails)
        {
            Take(await refresher.RefreshAsync(refreshToken!, Guid.NewGuid().ToString("N"), ct));
        }
        return AccessToken ?? "";
    }

    private void Take(TokenSet tokens) => (AccessToken, refreshToken) = (tokens.AccessToken, tokens.RefreshToken);

    public async ValueTask DisposeAsync()
    {
        http.Dispose();
        await services.DisposeAsync();
        await App.DisposeAsync();
    }
}
