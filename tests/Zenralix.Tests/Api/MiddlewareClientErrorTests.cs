/*
 * Tests MiddlewareClient against a scripted HttpMessageHandler. Each test queues response
 * factories, and the handler records every request and dequeues one factory per send. The number
 * of queued answers therefore fixes how many requests a test expects, and an extra request fails
 * with an empty-queue exception. The token provider always hands out the same stale token and
 * counts refreshes. The options point at a loopback http base, which the client accepts.
 * Assertions read the thrown MiddlewareException or the recorded requests.
 */
using System.Net;
using System.Text;
using Zenralix.Api;

namespace Zenralix.Tests.Api;

/// <summary>Drives the real client through an in-test handler that answers as the service would.</summary>
public sealed class MiddlewareClientErrorTests
{
    /// <summary>
    /// Every request the client sent, in order; tests read it to check the URL and headers, or to
    /// prove nothing was sent.
    /// </summary>
    private readonly List<HttpRequestMessage> requests = [];
    /// <summary>
    /// Factories build each response only when it is asked for, and a factory may throw to stand
    /// for a failed network.
    /// </summary>
    private readonly Queue<Func<HttpResponseMessage>> answers = new();
    /// <summary>
    /// Bumped by each refresh, so successive refreshed tokens differ: "fresh1", then "fresh2".
    /// </summary>
    private int refreshes;

    private sealed class Handler(MiddlewareClientErrorTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            test.requests.Add(request);
            return Task.FromResult(test.answers.Dequeue()());
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// With disposeHandler false, disposing a client leaves the shared handler usable by later
        /// clients in the same test.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    private sealed class Tokens(MiddlewareClientErrorTests test) : IAccessTokenProvider
    {
        /// <summary>
        /// The first test shows this value goes out as the Bearer header.
        /// </summary>
        public ValueTask<string?> GetAccessTokenAsync(CancellationToken ct) => new("stale");
        public ValueTask<string?> RefreshAccessTokenAsync(Uri origin, CancellationToken ct) => new("fresh" + ++test.refreshes);
    }

    private sealed class Options(string baseUrl) : IMiddlewareOptions
    {
        public string BaseUrl => baseUrl;
        public string DesktopVersion => "1.2.3";
    }

    /// <summary>
    /// The handler answers in-process, so nothing is ever dialled at this address.
    /// </summary>
    private MiddlewareClient Client(string baseUrl = "http://127.0.0.1:9") =>
        new(new Factory(new Handler(this)), new Tokens(this), new Options(baseUrl));

    /// <summary>
    /// A null body leaves Content null, for answers that carry only a status.
    /// </summary>
    private void Answer(HttpStatusCode status, string? body = null) => answers.Enqueue(() => new HttpResponseMessage(status)
    {
        Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json"),
    });

    /// <summary>
    /// Builds the error JSON the client parses, with a fixed provider in its details.
    /// </summary>
    private static string Envelope(string code, string message = "m") =>
        """{"error":{"code":"CODE","message":"MESSAGE","details":{"provider":"gemini"}}}"""
            .Replace("CODE", code).Replace("MESSAGE", message);

    [Fact]
    public async Task The_error_envelope_becomes_the_exception()
    {
        Answer(HttpStatusCode.PaymentRequired, Envelope("trial_exhausted", "No minutes left"));
        var refused = await Assert.ThrowsAsync<MiddlewareException>(() => Client().MeAsync(default));

        // Code, message and provider come from the envelope and the status from the response; 402
        // is treated as terminal.
        Assert.Equal(("trial_exhausted", "No minutes left", "gemini", 402, true),
            (refused.Code, refused.Message, refused.Provider, refused.StatusCode, refused.Terminal));
        var sent = Assert.Single(requests);
        Assert.Equal("http://127.0.0.1:9/v1/me", sent.RequestUri!.ToString());
        Assert.Equal("Bearer stale", sent.Headers.Authorization!.ToString());
        Assert.Equal("windows-desktop", sent.Headers.GetValues("x-zenralix-platform").Single());
        Assert.Equal("1.2.3", sent.Headers.GetValues("x-zenralix-desktop-version").Single());
    }

    /// <summary>
    /// The rows cover no body, a non-JSON body, empty JSON, and an envelope holding only a code.
    /// 503 and 429 stay retryable, while 404 and an unfollowed 302 are terminal. The 409 row keeps
    /// the envelope's code and is still retryable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, null, "service_unavailable", false)]
    [InlineData(HttpStatusCode.TooManyRequests, "<html>busy</html>", "rate_limited", false)]
    [InlineData(HttpStatusCode.NotFound, "{}", "not_found", true)]
    [InlineData(HttpStatusCode.Conflict, """{"error":{"code":"concurrency_limit"}}""", "concurrency_limit", false)]
    [InlineData(HttpStatusCode.Redirect, null, "http_error", true)]
    public async Task Without_a_usable_envelope_the_status_decides(HttpStatusCode status, string? body, string code, bool terminal)
    {
        Answer(status, body);
        var refused = await Assert.ThrowsAsync<MiddlewareException>(() => Client().MeAsync(default));
        Assert.Equal((code, terminal), (refused.Code, refused.Terminal));
    }

    [Fact]
    public async Task A_refused_base_or_a_dead_network_sends_nothing_usable()
    {
        // A host outside the allowed set fails before any send, so the handler records nothing.
        var host = await Assert.ThrowsAsync<MiddlewareException>(() => Client("https://api.translator.example").MeAsync(default));
        Assert.Equal(MiddlewareErrorCodes.BaseUrlHostNotAllowed, host.Code);
        Assert.Empty(requests);

        // The factory throws inside SendAsync, and the client turns this into a retryable network
        // error.
        answers.Enqueue(() => throw new HttpRequestException("down"));
        var network = await Assert.ThrowsAsync<MiddlewareException>(() => Client().MeAsync(default));
        Assert.Equal((MiddlewareErrorCodes.Network, false), (network.Code, network.Terminal));
    }

    [Fact]
    public async Task A_revoke_the_service_refuses_is_not_taken_for_done()
    {
        Answer(HttpStatusCode.InternalServerError);
        // The refresher takes its base from a delegate. A 500 on revoke must surface as
        // HttpRequestException instead of returning as if the token were revoked.
        var refresher = new Zenralix.App.Services.TokenRefresher(new Factory(new Handler(this)), () => new Uri("http://127.0.0.1:9"));

        await Assert.ThrowsAsync<HttpRequestException>(() => refresher.RevokeAsync("r1", default));
        Assert.Equal("http://127.0.0.1:9/v1/auth/revoke", Assert.Single(requests).RequestUri!.ToString());
    }

    [Fact]
    public async Task Only_a_holds_no_leg_refusal_ends_a_heartbeat()
    {
        // Four heartbeats consume these four answers in order. Only tenant_suspended ends the
        // heartbeat; a plain forbidden and a 500 both give Unknown, and a live body gives Live.
        Answer(HttpStatusCode.Forbidden, Envelope("tenant_suspended"));
        Answer(HttpStatusCode.Forbidden, Envelope("forbidden"));
        Answer(HttpStatusCode.OK, """{"live":true}""");
        Answer(HttpStatusCode.InternalServerError);
        var client = Client();

        Assert.Equal(HeartbeatAnswer.Ended, await client.HeartbeatAsync("s1", null, null));
        Assert.Equal(HeartbeatAnswer.Unknown, await client.HeartbeatAsync("s1", null, null));
        Assert.Equal(HeartbeatAnswer.Live, await client.HeartbeatAsync("s1", null, null));
        Assert.Equal(HeartbeatAnswer.Unknown, await client.HeartbeatAsync("s1", null, null));
        // Only the first URL is checked; every call here uses the same session id.
        Assert.Equal("http://127.0.0.1:9/v1/sessions/s1/heartbeat", requests[0].RequestUri!.ToString());
    }
}
