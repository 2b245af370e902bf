using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenralix.Api;
using Zenralix.Platform;

namespace Zenralix.App.Services;

/// <summary>
/// Reads the service's token envelope — the seam between
/// <see cref="TokenJson"/>'s shape reading and the public error names.
/// </summary>
/// <remarks>
/// A token body is read only after the answer's status was accepted. A
/// body that is not a JSON object is not the service's answer at all —
/// a proxy, a waiting room or a captive portal rewriting the body — and
/// surfaces as an answer-shape fault rather than as a sign-out.
/// </remarks>
internal static partial class TokenJson
{
	/// <summary>
	/// Reads a successful sign-in exchange's body, which carries the
	/// refresh token the credential store keeps. The returned access
	/// token and user shape are not read from it. A body that is not a
	/// decodable exchange reply is not an exchange at all.
	/// </summary>
	public static string ReadExchangedRefreshToken(string body)
	{
		using JsonDocument document = ParseObject(body, "the sign-in exchange");
		return String(document.RootElement, "refresh_token")
			?? throw new HttpRequestException("The sign-in response carried no refresh_token.");
	}

	/// <summary>
	/// Reads a refresh reply into a token set. Both tokens must be present as JSON strings, or the
	/// reply throws; the user and tenant fields stay null when absent or of another kind.
	/// </summary>
	public static TokenSet Read(string body, DateTimeOffset receivedAt)
	{
		using JsonDocument document = ParseObject(body, "the token refresh");
		JsonElement root = document.RootElement;
		string accessToken = String(root, "access_token")
			?? throw new HttpRequestException("The response carried no access_token.");
		string refreshToken = String(root, "refresh_token")
			?? throw new HttpRequestException("The response carried no refresh_token.");
		// A missing or non-integer expires_in counts as zero, so the access token is already due
		// at receipt. With 3600 received at 12:00:00, it expires at 13:00:00.
		int expiresIn = root.TryGetProperty("expires_in", out JsonElement seconds)
			&& seconds.TryGetInt32(out int value) ? value : 0;

		string? userId = null, email = null, role = null;
		if (root.TryGetProperty("user", out JsonElement user) && user.ValueKind == JsonValueKind.Object)
		{
			userId = String(user, "id");
			email = String(user, "email");
			role = String(user, "role");
		}

		string? tenant = null;
		if (root.TryGetProperty("tenant", out JsonElement organisation) && organisation.ValueKind == JsonValueKind.Object)
			tenant = String(organisation, "name");

		return new TokenSet
		{
			AccessToken = accessToken,
			RefreshToken = refreshToken,
			AccessExpiresAt = receivedAt.AddSeconds(expiresIn),
			UserId = userId,
			Email = email,
			Role = role,
			TenantName = tenant,
		};
	}

	/// <summary>
	/// The public error code an owned document's body carries, or
	/// <see langword="null"/> when the body is not one.
	/// </summary>
	/// <remarks>
	/// The shape is the gate: a JSON object whose <c>error</c> is an
	/// object whose <c>code</c> reads as a public name (a lower-case
	/// letter followed by lower-case letters, digits or underscores). A
	/// body that is not JSON, or that takes another shape, reads as not
	/// one.
	/// </remarks>
	internal static string? ServiceErrorCode(string body)
	{
		// Only a JSON fault reads as "not one"; other exceptions propagate to the caller.
		try
		{
			using JsonDocument document = JsonDocument.Parse(body);
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("error", out JsonElement error)
				|| error.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			string? code = String(error, "code");
			// The anchored pattern rejects codes such as "Invalid", "1x" or "bad-code", so a
			// foreign body that happens to carry an error.code still reads as not the service's.
			return code is not null && ServiceCodeShape().IsMatch(code) ? code : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Marked not retryable: the body came from something other than the service, so resending the
	/// same request gives no new verdict.
	/// </summary>
	internal static MiddlewareException NotTheService(string what, Exception? inner = null) => new(
		"intermediary_response",
		"Something other than the Zenralix service answered " + what,
		inner,
		terminal: true);

	private static JsonDocument ParseObject(string body, string what)
	{
		JsonDocument document;
		try
		{
			document = JsonDocument.Parse(body);
		}
		catch (JsonException failure)
		{
			throw NotTheService(what + ": the body was not JSON", failure);
		}

		// A valid JSON scalar or array is still not the service's answer; the parsed document is
		// disposed here because the caller never receives it.
		if (document.RootElement.ValueKind != JsonValueKind.Object)
		{
			document.Dispose();
			throw NotTheService(what + ": the body was not a JSON object");
		}

		return document;
	}

	/// <summary>
	/// A property present with a non-string value (number, null, object) reads the same as a
	/// missing one.
	/// </summary>
	private static string? String(JsonElement element, string name)
		=> element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
			? value.GetString() : null;

	[GeneratedRegex(@"\A[a-z][a-z0-9_]*\z", RegexOptions.CultureInvariant)]
	private static partial Regex ServiceCodeShape();
}
