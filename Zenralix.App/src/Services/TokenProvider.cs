using System;
using System.Threading;
using System.Threading.Tasks;
using Zenralix.Api;
using Zenralix.Platform;

namespace Zenralix.App.Services;

/// <summary>
/// The desktop's <see cref="IAccessTokenProvider"/>: the token the
/// credential store keeps, refreshed when it nears expiry.
/// </summary>
/// <remarks>
/// A session that can no longer refresh, or a store that can no longer
/// be read, answers <see langword="null"/> — the client carries the
/// request unauthenticated and the service's verdict (the canonical 401)
/// is what downstream reacts to.
/// </remarks>
public sealed class TokenProvider : IAccessTokenProvider
{
	private readonly CredentialStore credentials;

	public TokenProvider(CredentialStore credentials)
	{
		ArgumentNullException.ThrowIfNull(credentials);
		this.credentials = credentials;
	}

	public async ValueTask<string?> GetAccessTokenAsync(CancellationToken ct)
	{
		try
		{
			// Both kinds of failure become a null token, so the request goes out unauthenticated
			// and the service's 401 decides what happens next.
			return await credentials.GetAccessTokenAsync(ct).ConfigureAwait(false);
		}
		catch (AuthRejectedException)
		{
			return null;
		}
		catch (CredentialStoreException)
		{
			return null;
		}
	}

	/// <summary>
	/// RefreshAccessTokenAsync IS the rotate exchange, by the
	/// <see cref="IAccessTokenProvider"/> contract: the client landed
	/// the 401 this token drew — the stored token was what the service
	/// rejected — so the provider mints the replay's token unconditionally
	/// over <see cref="CredentialStore.GetAccessTokenAsync"/>'s
	/// <c>force</c>, one call per blocked request. <c>origin</c> must be
	/// present.
	/// </summary>
	/// <remarks>
	/// Thrown failures propagate to the client.
	/// </remarks>
	public async ValueTask<string?> RefreshAccessTokenAsync(Uri origin, CancellationToken ct)
	{
		// The origin is checked but not passed on; the forced call mints a fresh token however the
		// stored one looks, so each call is one rotate exchange.
		ArgumentNullException.ThrowIfNull(origin);
		return await credentials.GetAccessTokenAsync(ct, force: true).ConfigureAwait(false);
	}
}
