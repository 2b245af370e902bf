/*
 * Shows that a transcript policy read from the tenant applies only to the account it was bound to,
 * that wire values are matched exactly, and that transcript consent belongs to one user id.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class TranscriptPolicyTests
{
    [Fact]
    public void The_tenant_answer_applies_only_to_the_account_it_was_read_for()
    {
        var policy = TranscriptPolicy.FromWire("allow", "allow").For("u1");
        var state = new AppState { Auth = new AuthState { Kind = AuthKind.SignedIn, UserId = "u1" }, TranscriptPolicy = policy };

        Assert.True(state.TranscriptPolicyNow.SavingAllowed);
        var other = state with { Auth = state.Auth with { UserId = "u2" } };
        // For any other account, TranscriptPolicyNow falls back to the Unread policy, which
        // forbids saving but allows visibility.
        Assert.Same(TranscriptPolicy.Unread, other.TranscriptPolicyNow);
        Assert.False(other.TranscriptPolicyNow.SavingAllowed);
        Assert.True(other.TranscriptPolicyNow.VisibilityAllowed);
    }

    /// <summary>
    /// Exact lowercase values are honoured. A mis-cased value still makes the policy Known but
    /// falls back to no saving and allowed visibility, and two nulls leave it unknown.
    /// </summary>
    [Theory]
    [InlineData(null, null, false, false, true)]
    [InlineData("allow", "forbid", true, false, false)]
    [InlineData("Allow", null, true, false, true)]
    [InlineData(null, "Forbid", true, false, true)]
    public void Wire_values_read_strictly(string? saving, string? visibility, bool known, bool save, bool visible)
    {
        var policy = TranscriptPolicy.FromWire(saving, visibility);
        Assert.Equal((known, save, visible), (policy.Known, policy.SavingAllowed, policy.VisibilityAllowed));
        // A policy bound to no user applies even to no user.
        Assert.False(policy.For(null).AppliesTo(null));
    }

    [Fact]
    public void Transcripts_are_saved_only_for_the_user_who_consented()
    {
        var settings = Settings.Defaults.WithTranscriptConsent(true, "u1");
        Assert.True(settings.SavesTranscriptsFor("u1"));
        Assert.False(settings.SavesTranscriptsFor("u2"));
        // Consent given with an empty user id does not enable transcript logging.
        Assert.False(Settings.Defaults.WithTranscriptConsent(true, "").TranscriptLoggingEnabled);
    }
}
