using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Zenralix.Api;
using Zenralix.App.Services;
using Zenralix.Platform;
using Zenralix.Stubs.Middleware;

namespace Zenralix.Tests.Middleware;

/// <summary>
/// The stand-in middleware on a free loopback port, signed in through its portal with PKCE, and
/// a MiddlewareClient built as the desktop builds it (the named http clients of
/// AddDesktopHttpClients). This object is the client's token source and options; the sign-in,
/// the code's redemption and the token rotation are the app's own DesktopAuthFlow,
/// AuthCodeExchanger and TokenRefresher.
/// </summary>
internal sealed class StandIn : IAsyncDisposable, IAccessTokenProvider, IMiddlewareOptions
{
    /// <summary>The provider key the stand-in's mints carry: the one the provider stand-ins accept.</summary>
    public const string ProviderKey = "test-key";
    private readonly ServiceProvider services;
    private readonly TokenRefresher refresher;
    private readonly AuthCodeExchanger exchanger;
    private string? refreshToken;

    private StandIn(WebApplication app, MiddlewareSeed seed)
    {
        App = app;
        Seed = seed;
        BaseUrl = app.Urls.First();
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
        // The browser visits the portal and follows its redirect to the flow's loopback callback.
        using var browser = new HttpClient();
        Task<HttpResponseMessage>? visit = null;
        var code = await new DesktopAuthFlow(new Uri(standIn.BaseUrl), url => visit = browser.GetAsync(url)).SignInAsync(default);
        using var _ = await visit!;
        standIn.Take(await standIn.exchanger.ExchangeAsync(code, default));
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
        await services.DisposeAsync();
        await App.DisposeAsync();
    }
}
