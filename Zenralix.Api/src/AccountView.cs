using Zenralix.Core;

namespace Zenralix.Api;

/// <summary>
/// The current account, reduced to what the device uses: role (owner
/// sees caller history; employee does not), e-mail, tenant name, usage
/// and the transcript and usage-sharing policies.
/// </summary>
public sealed record AccountView
{
    /// <summary>
    /// The value may still be empty, which ApplyTo treats as absent.
    /// </summary>
    public required string UserId { get; init; }
    public required string Email { get; init; }

    /// <summary>Wire values: "owner" or "employee".</summary>
    public required string Role { get; init; }

    public string? TenantName { get; init; }

    /// <summary>
    /// Null means the response carried no usage, and ApplyTo then keeps the held usage.
    /// </summary>
    public Zenralix.Core.UsageSummary? Usage { get; init; }

    /// <summary>
    /// Without a value from the service the policy stays Unread and sharing stays Off.
    /// </summary>
    public Zenralix.Core.TranscriptPolicy TranscriptPolicy { get; init; } =
        Zenralix.Core.TranscriptPolicy.Unread;

    public Zenralix.Core.UsageSharing UsageSharing { get; init; } =
        Zenralix.Core.UsageSharing.Off;

    /// <summary>
    /// Signs the app state in with this account. The user id comes from
    /// the response, falling back to the one already held when the
    /// response has none; usage is taken only when present, and the
    /// transcript and usage-sharing policies are scoped to the user.
    /// </summary>
    public AppState ApplyTo(
        AppState state,
        VoiceCapabilitiesView capabilities,
        DateTimeOffset seenAt)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(capabilities);

        // Only an empty or null id falls back; whitespace is taken as given.
        var userId = string.IsNullOrEmpty(UserId) ? state.Auth.UserId : UserId;

        // Every auth field except the user id is overwritten, so a null TenantName clears the held
        // one.
        return state with
        {
            Auth = state.Auth with
            {
                Kind = AuthKind.SignedIn,
                UserId = userId,
                Email = Email,
                Role = Role,
                TenantName = TenantName,
                LastSeenAt = seenAt,
                AcceptsSpeakerMatch = capabilities.AcceptsSpeakerMatch,
            },
            Usage = Usage ?? state.Usage,
            TranscriptPolicy = TranscriptPolicy.For(userId),
            UsageSharing = UsageSharing.For(userId),
        };
    }
}
