using System;

namespace Zenralix.Core;

/// <summary>
/// Stable auth state owned by Core. Native auth adapters emit values; they do not
/// expose platform-specific token stores or credential implementation to callers.
/// </summary>
public sealed record AuthState
{
    public AuthKind Kind { get; init; } = AuthKind.SignedOut;
    public string? UserId { get; init; }
    public string? Email { get; init; }
    public string? TenantName { get; init; }
    public string? Role { get; init; }
    public bool AcceptsSpeakerMatch { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }

    /// <summary>
    /// Carries facts that survive a proxy account snapshot into a same-account
    /// authenticated snapshot.
    /// </summary>
    public AuthState CarryAccountFactsFrom(AuthState current)
    {
        // A null current would otherwise read as a different account.
        ArgumentNullException.ThrowIfNull(current);

        // Only an authenticated snapshot for the same non-empty user id takes the consent; a null,
        // empty or differing id, or an unauthenticated state, returns this unchanged so consent
        // never leaks across accounts.
        return Kind is not AuthKind.SignedOut
            && UserId is { Length: > 0 } userId
            && string.Equals(userId, current.UserId, StringComparison.Ordinal)
            ? this with { AcceptsSpeakerMatch = current.AcceptsSpeakerMatch }
            : this;
    }
}
