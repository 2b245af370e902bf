/*
 * Token calls keyed by a refresh token: refresh with an optional rotation attempt, log out, or
 * revoke.
 */
namespace Zenralix.Platform;


public interface ITokenRefresher
{

    Task<TokenSet> RefreshAsync(string refreshToken, string? rotationAttempt, CancellationToken ct);


    Task LogoutAsync(string refreshToken, CancellationToken ct);


    Task RevokeAsync(string refreshToken, CancellationToken ct);
}
