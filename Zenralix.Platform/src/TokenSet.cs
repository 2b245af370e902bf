namespace Zenralix.Platform;

/// <summary>
/// What a sign-in or a refresh hands back: the short-lived access token, the refresh token that
/// mints the next one, and who they belong to.
/// </summary>
public sealed record TokenSet
{
    public required string AccessToken { get; init; }

    /// <summary>The only part kept on disk: the access token lives in memory alone.</summary>
    public required string RefreshToken { get; init; }

    public DateTimeOffset AccessExpiresAt { get; init; }

    /// <summary>Keys the saved sign-in, so one machine can keep several agents.</summary>
    public string? UserId { get; init; }

    public string? Email { get; init; }

    public string? Role { get; init; }

    public string? TenantName { get; init; }
}
