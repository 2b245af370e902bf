using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Zenralix.Api;
using Zenralix.Stubs.Middleware;

namespace Zenralix.Tests.Middleware;

/// <summary>
/// The stand-in middleware on a free loopback port, signed in through its portal with PKCE, and
/// a MiddlewareClient built as the desktop builds it (the named http clients of
/// AddDesktopHttpClients). This object is the client's token source and options.
/// </summary>
internal sealed class StandIn : IAsyncDisposable, IAccessTokenProvider, IMiddlewareOptions
{
    private const string Redirect = "http://127.0.0.1:9/zenralix/auth/callback";
    private readonly HttpClient http;
    private readonly ServiceProvider services;
    private string? refreshToken;

    private StandIn(WebApplication app, MiddlewareSeed seed)
    {
        App = app;
        Seed = seed;
        BaseUrl = app.Urls.First();
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };
        services = new ServiceCollection().AddDesktopHttpClients().BuildServiceProvider();
        Client = new MiddlewareClient(services.GetRequiredService<IHttpClientFactory>(), this, this);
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

    /// <summary>Starts a stand-in on the shipped seed, changed as the test needs, with extra settings.</summary>
    public static async Task<StandIn> StartAsync(Action<MiddlewareSeed>? change = null, params string[] settings)
    {
        var seed = MiddlewareSeed.Load();
        change?.Invoke(seed);
        var app = await MiddlewareStandIn.StartAsync(
            ["--urls=http://127.0.0.1:0", "--Providers:Key=test-key", .. settings], seed);
        var standIn = new StandIn(app, seed);
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using var portal = await standIn.http.GetAsync(
            $"desktop/authorize?response_type=code&redirect_uri={Uri.EscapeDataString(Redirect)}&state=s1"
            + $"&code_challenge={challenge}&code_challenge_method=S256");
        var code = QueryHelpers.ParseQuery(portal.Headers.Location!.Query)["code"].ToString();
        await standIn.TakeAsync(await standIn.http.PostAsJsonAsync(
            "v1/auth/exchange", new { code, code_verifier = verifier, redirect_uri = Redirect }));
        return standIn;
    }

    public ValueTask<string> GetAccessTokenAsync(CancellationToken ct) => ValueTask.FromResult(AccessToken ?? "");

    public async ValueTask<string> RefreshAccessTokenAsync(Uri origin, CancellationToken ct)
    {
        Refreshes++;
        if (!RefreshFails)
        {
            await TakeAsync(await http.PostAsJsonAsync(
                "v1/auth/refresh", new { refresh_token = refreshToken, rotation_attempt = Guid.NewGuid().ToString("N") }, ct));
        }
        return AccessToken ?? "";
    }

    private async Task TakeAsync(HttpResponseMessage answer)
    {
        using var body = JsonDocument.Parse(await answer.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        AccessToken = body.RootElement.GetProperty("access_token").GetString();
        refreshToken = body.RootElement.GetProperty("refresh_token").GetString();
    }

    public async ValueTask DisposeAsync()
    {
        http.Dispose();
        await services.DisposeAsync();
        await App.DisposeAsync();
    }
}
