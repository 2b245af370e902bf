// Stand-in for the Zenralix backend API and its sign-in portal (stubs/, not the product).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenralix.Stubs.Middleware;

/// <summary>
/// Builds and starts the stand-in: the portal's authorize page, the auth routes and the /v1 API
/// the desktop client calls, all answering from one <see cref="MiddlewareState"/>.
/// Settings: urls (default http://127.0.0.1:5080), Seed:Path, Auth:AccessSeconds,
/// Providers:BaseUrl (the provider stand-in) and Providers:Key (the key it accepts).
/// </summary>
public static class MiddlewareStandIn
{
    /// <summary>
    /// Starts the stand-in on the urls the arguments name (port 0 picks a free one; read it from
    /// the returned app's Urls). A seed object given here is used live instead of the seed file.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args, MiddlewareSeed? seed = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        if (string.IsNullOrEmpty(config["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var state = new MiddlewareState(
            seed ?? MiddlewareSeed.Load(config["Seed:Path"]),
            TimeSpan.FromSeconds(config.GetValue("Auth:AccessSeconds", 900)),
            config["Providers:BaseUrl"] ?? "http://127.0.0.1:5081",
            config["Providers:Key"]);
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.MapGet("desktop/authorize", (HttpRequest r) => state.Authorize(
            r.Query["response_type"], r.Query["redirect_uri"], r.Query["state"],
            r.Query["code_challenge"], r.Query["code_challenge_method"]));
        app.MapPost("v1/auth/exchange", (ExchangeBody b) => state.Exchange(b.Code, b.CodeVerifier, b.RedirectUri));
        app.MapPost("v1/auth/refresh", (RefreshBody b) => state.Refresh(b.RefreshToken, b.RotationAttempt));
        app.MapPost("v1/auth/logout", (RefreshBody b) => state.EndFamily(b.RefreshToken));
        app.MapPost("v1/auth/revoke", (RefreshBody b) => state.EndFamily(b.RefreshToken));

        // Every other /v1 route: a live bearer, the desktop platform marker and a user in good standing.
        var api = app.MapGroup("v1").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var bearer = http.Request.Headers.Authorization.ToString();
            var user = bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? state.UserOf(bearer[7..]) : null;
            if (user is null)
            {
                return MiddlewareState.Error(401, "unauthorized", "The access token is missing, expired or revoked");
            }
            if (http.Request.Headers["x-zenralix-platform"] != "windows-desktop")
            {
                return MiddlewareState.Error(403, "platform_not_allowed", "This route serves the desktop app only");
            }
            if (state.Refusal(user) is { } code)
            {
                return MiddlewareState.Error(403, code, "The account is not in good standing");
            }
            http.Items[nameof(MiddlewareSeed.UserSeed)] = user;
            return await next(context);
        });
        api.MapPost("sessions", (HttpContext h, MintBody b) => state.Mint(Caller(h), b));
        foreach (var action in new[] { "rotate", "reconnect" })
        {
            api.MapPost($"sessions/{{id}}/{action}", (HttpContext h, string id) => state.Renew(Caller(h), id));
        }
        foreach (var action in new[] { "heartbeat", "alive" })
        {
            api.MapPost($"sessions/{{id}}/{action}", (HttpContext h, string id) => state.Beat(Caller(h), id));
        }
        api.MapPost("sessions/{id}/end", (HttpContext h, string id) => state.End(Caller(h), id));
        api.MapGet("me", (HttpContext h) => state.Me(Caller(h)));
        api.MapGet("me/voice-capabilities", (HttpContext h) => state.Voices());
        api.MapGet("me/workspace", (HttpContext h) => state.Workspace());
        api.MapPost("telemetry", (HttpContext h, JsonElement b) => state.Telemetry(Caller(h), b));
        api.MapPost("telemetry/desktop", (HttpContext h, JsonElement b) => state.Usage(Caller(h), b));

        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    private static MiddlewareSeed.UserSeed Caller(HttpContext http) =>
        (MiddlewareSeed.UserSeed)http.Items[nameof(MiddlewareSeed.UserSeed)]!;

    public sealed record ExchangeBody(string? Code, string? CodeVerifier, string? RedirectUri);

    public sealed record RefreshBody(string? RefreshToken, string? RotationAttempt);

    public sealed record ClientProviderBody(string? Provider, string? Transport);

    public sealed record MintBody(
        List<string>? TargetLanguages, string? SourceMediaContentType, string? CallId,
        List<ClientProviderBody>? ClientProviders, bool? Probe);
}
