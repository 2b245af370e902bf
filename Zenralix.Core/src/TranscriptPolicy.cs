using System;
namespace Zenralix.Core;
/// <summary>
///     What the organisation will allow a user to see or save.
///     Three states, not two, and the third is the one that protects the user: before the reader has
///     been pointed at a tenant this app may show them anything, because the user's own save
///     preference is still in force and "yes" is what a user who has never been asked has
///     implicitly chosen. A display that then hid the transcript would be a regression against that
///     shipped behaviour with no policy having asked for it. The moment a tenant answers — and an
///     unreadable answer is an answer, exactly as for usage sharing — the organisation's word is final.
/// </summary>
public sealed record TranscriptPolicy
{
    /// <summary>The policy before any tenant has been read: show, and defer to the user's own preference to save.</summary>
    public static TranscriptPolicy Unread { get; } = new()
    {
        Known = false,
        SavingAllowed = false,
        VisibilityAllowed = true
    };
    /// <summary>What an unconfigured tenant allows — today's behaviour, stated rather than implied.</summary>
    public static TranscriptPolicy Allowed { get; } = new()
    {
        Known = true,
        SavingAllowed = true,
        VisibilityAllowed = true
    };
    /// <summary>Whether the tenant has been consulted at all. False means no filter is to be applied.</summary>
    public bool Known { get; init; }
    /// <summary>Whether the transcript may be written to disk, by the tenant's account rather than the user's.</summary>
    public bool SavingAllowed { get; init; }
    /// <summary>
    ///     Whether the transcript may be shown to the user at all.
    ///     <b>Default true</b>, so a policy built without saying otherwise never hides the
    ///     transcript by accident.
    /// </summary>
    public bool VisibilityAllowed { get; init; } = true;
    /// <summary>Who this policy is for. A policy applied to anyone else exposes nothing — see <see cref="AppliesTo" />.</summary>
    public string? UserId { get; init; }
    /// <summary>
    ///     Reads the wire strings. Saving is allowed only by <c>allow</c>; visibility is refused only
    ///     by <c>forbid</c>. Both absent means the tenant has not answered.
    /// </summary>
    public static TranscriptPolicy FromWire(string? saving, string? visibility)
    {
        // Only both fields absent counts as unanswered; one field present makes the policy Known,
        // and the missing one then reads as not allowed for saving and allowed for visibility.
        if (saving == null && visibility == null)
            return Unread;
        // Ordinal comparison: only exactly "forbid" hides the transcript, so "Forbid" or any other
        // value leaves it visible.
        var visible = !string.Equals(visibility, "forbid", StringComparison.Ordinal);
        return new TranscriptPolicy
        {
            Known = true,
            VisibilityAllowed = visible,
            // a hidden transcript is not a saved one, whatever the saving fields say
            SavingAllowed = visible && string.Equals(saving, "allow", StringComparison.Ordinal)
        };
    }
    /// <summary>
    ///     Stamps the signed-in user onto the policy, so that a transcript carried across a sign-out
    ///     — the transient utterance ring (<c>TranscriptRetention</c>), which holds by value — is
    ///     recognised as someone else's and dropped.
    /// </summary>
    public TranscriptPolicy For(string? userId)
    {
        // `with` copies every other field, so Unread.For(id) stays unknown, still visible and
        // still not saving; only the owner changes.
        return this with
        {
            UserId = userId
        };
    }
    /// <summary>
    ///     Whether this policy was read for <paramref name="userId" /> — the question a store asks
    ///     before showing a transcript, because a <see cref="Unread" /> policy that reached it by
    ///     way of a sign-out must not make the next user's conversation visible. Fails shut on a
    ///     policy with no owner at all, which is what <see cref="Unread" /> is — the conservative
    ///     answer.
    /// </summary>
    public bool AppliesTo(string? userId)
    {
        // Null or empty owners never match, so a policy that was never stamped applies to no one,
        // and For(null) or For("") produces one that applies to no one either.
        return UserId is { Length: > 0 } owner && string.Equals(owner, userId, StringComparison.Ordinal);
    }
}
