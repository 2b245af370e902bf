using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zenralix.Api;
using Zenralix.Platform;

namespace Zenralix.App.Services;

/// <summary>
/// Talks to the desktop middleware's Session endpoints: the refresh, the
/// logout that ends the desktop session at the service, and the revoke
/// that terminates the whole session family.
/// </summary>
public sealed class TokenRefresher : ITokenRefresher
{
	private readonly IHttpClientFactory factory;
	private readonly Func<Uri> origin;

	public TokenRefresher(IHttpClientFactory factory, Func<Uri> origin)
	{
		ArgumentNullException.ThrowIfNull(factory);
		ArgumentNullException.ThrowIfNull(origin);
		this.factory = factory;
		this.origin = origin;
	}

	public async Task LogoutAsync(string refreshToken, CancellationToken ct)
	{
		ArgumentException.ThrowIfNullOrEmpty(refreshToken);

		// Best-effort: a non-2xx answer is tolerated (the session family
		// may already be gone).
		HttpClient http = factory.CreateClient("zenralix-middleware");
		// The origin is resolved on every call rather than captured at construction, so a changed
		// origin applies to the next request.
		Uri uri = new(origin(), "v1/auth/logout");
		using HttpRequestMessage request = new(HttpMethod.Post, uri)
		{
			Content = JsonContent.Create(new LogoutBody(RefreshToken: refreshToken)),
		};
		using HttpResponseMessage ignored = await http.SendAsync(request, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Terminates the session family at the middleware. A transport
	/// fault or a refused request propagates to the caller.
	/// </summary>
	public async Task RevokeAsync(string refreshToken, CancellationToken ct)
	{
		ArgumentException.ThrowIfNullOrEmpty(refreshToken);

		HttpClient http = factory.CreateClient("zenralix-middleware");
		Uri uri = new(origin(), "v1/auth/revoke");
		using HttpRequestMessage request = new(HttpMethod.Post, uri)
		{
			Content = JsonContent.Create(new LogoutBody(RefreshToken: refreshToken)),
		};
		using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
	}

	public async Task<TokenSet> RefreshAsync(string refreshToken, string rotationAttempt, CancellationToken ct)
	{
		ArgumentException.ThrowIfNullOrEmpty(refreshToken);

		HttpClient http = factory.CreateClient("zenralix-middleware");
		Uri uri = new(origin(), "v1/auth/refresh");
		using HttpRequestMessage request = new(HttpMethod.Post, uri)
		{
			Content = JsonContent.Create(new RefreshBody(
				RefreshToken: refreshToken,
				RotationAttempt: rotationAttempt)),
		};
		using HttpResponseMessage response = await DesktopHttp.SendToServiceAsync(http, request, ct).ConfigureAwait(false);

		// A 401 or 403 is the service's refusal only when its body
		// carries the service's own error envelope; any other body on
		// those statuses is something other than the service answering.
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
		{
			// The body is read as bytes and decoded as UTF-8 regardless of the declared charset
			// before the envelope check.
			string? code = TokenJson.ServiceErrorCode(Encoding.UTF8.GetString(
				await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false)));
			if (code is null)
				throw TokenJson.NotTheService($"the token refresh (HTTP {(int)response.StatusCode})");

			// Only a body in the service's own error shape reaches here, so this exception means
			// the refresh token itself was refused, not that an intermediary answered.
			throw new AuthRejectedException(
				$"The service refused the refresh token ({(int)response.StatusCode} {code}).");
		}

		// Other non-success statuses throw before the body is read as tokens, so the token reader
		// only sees accepted answers.
		response.EnsureSuccessStatusCode();

		// Taken after the status check and before the body read, so expiry is measured from
		// receipt, not from when the request was sent.
		DateTimeOffset receivedAt = DateTimeOffset.UtcNow;
		// ONE envelope reader covers the whole gated answer — the sign-in
		// exchange reads its refresh token through the same seam.
		return TokenJson.Read(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), receivedAt);
	}

	// Wire bodies; the property names are the service's snake_case fields.
	private sealed record RefreshBody(
		[property: JsonPropertyName("refresh_token")] string RefreshToken,
		[property: JsonPropertyName("rotation_attempt")] string RotationAttempt);

	private sealed record LogoutBody(
		[property: JsonPropertyName("refresh_token")] string RefreshToken);
}
