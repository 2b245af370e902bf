/*
 * Exercises CredentialStore under a prefix unique to each test instance, and Dispose forgets every
 * agent saved under it. Tests open a second store over the same prefix to check what a later run
 * restores: the last signed-in agent, a switch, or a sign-out. The revoke callbacks write the
 * refresh tokens they receive into `logouts`, which shows which agents were revoked.
 */
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.Tests.Platform;

/// <summary>Runs against the Credential Manager stand-in, each test under its own entry names.</summary>
public sealed class CredentialStoreTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps each test's saved entries apart from every other test's.
    /// </summary>
    private readonly string prefix = "ZenralixTest-" + Guid.NewGuid().ToString("N");
    private readonly List<string> logouts = [];

    private static TokenSet Tokens(string user) => new()
    {
        AccessToken = "access-" + user,
        RefreshToken = "refresh-" + user,
        AccessExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        UserId = user,
        Email = user + "@example.test",
    };

    /// <summary>
    /// Each call builds a new store over the same prefix, as a fresh run of the app would.
    /// </summary>
    private CredentialStore Store() => new(null, prefix);

    public void Dispose()
    {
        using var store = Store();
        // Blocks on the async call because Dispose cannot await. The callback does nothing, so
        // cleanup adds nothing to `logouts`.
        store.ForgetAllAgentsAsync((_, _) => Task.CompletedTask, CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public async Task A_sign_in_is_saved_per_agent_and_restored_by_the_next_run()
    {
        using (var store = Store())
        {
            var changes = new List<AuthState>();
            store.AuthChanged += (_, auth) => changes.Add(auth);
            store.SignIn(Tokens("ann"));
            store.SignIn(Tokens("bob"));
            // Each SignIn raises AuthChanged once, in sign-in order.
            Assert.Equal(["ann", "bob"], changes.Select(a => a.UserId));
            Assert.Equal("access-bob", await store.GetAccessTokenAsync(CancellationToken.None));
        }

        using var next = Store();
        next.Restore();
        Assert.Equal((AuthKind.SignedIn, "bob", "bob@example.test"), (next.Auth.Kind, next.Auth.UserId, next.Auth.Email));
        // Labels are the agents' emails. Order makes the comparison independent of the order the
        // store lists them in.
        Assert.Equal(["ann@example.test", "bob@example.test"], next.KnownAgents().Select(a => a.Label).Order());
    }

    [Fact]
    public void Switching_needs_a_saved_agent_and_is_remembered()
    {
        using (var store = Store())
        {
            store.SignIn(Tokens("ann"));
            store.SignIn(Tokens("bob"));
            Assert.Equal("ann", store.SwitchTo("ann").UserId);
            // An agent that was never signed in cannot be switched to.
            Assert.Throws<CredentialStoreException>(() => store.SwitchTo("carol"));
        }

        using var next = Store();
        next.Restore();
        Assert.Equal("ann", next.Auth.UserId);
    }

    [Fact]
    public async Task Signing_out_forgets_only_that_agent_even_when_the_service_cannot_be_told()
    {
        using var store = Store();
        store.SignIn(Tokens("ann"));
        store.SignIn(Tokens("bob"));
        await store.SignOutAsync((token, _) =>
        {
            logouts.Add(token);
            // Throwing here mimics an unreachable service. SignOutAsync still signs out locally,
            // as the asserts below show.
            throw new HttpRequestException("offline");
        }, CancellationToken.None);

        // Only the current agent's refresh token is handed over for revocation. Ann's stays saved.
        Assert.Equal(["refresh-bob"], logouts);
        Assert.Equal(AuthKind.SignedOut, store.Auth.Kind);
        Assert.Null(await store.GetAccessTokenAsync(CancellationToken.None));
        Assert.Equal(["ann"], store.KnownAgents().Select(a => a.UserId));

        using var next = Store();
        next.Restore();
        Assert.Equal(AuthKind.SignedOut, next.Auth.Kind);
    }

    [Fact]
    public async Task Forgetting_all_agents_revokes_each_one()
    {
        using var store = Store();
        store.SignIn(Tokens("ann"));
        store.SignIn(Tokens("bob"));
        await store.ForgetAllAgentsAsync((token, _) =>
        {
            logouts.Add(token);
            return Task.CompletedTask;
        }, CancellationToken.None);

        // Sorted because only the set of revoked tokens matters, not the order they are revoked
        // in.
        Assert.Equal(["refresh-ann", "refresh-bob"], logouts.Order());
        Assert.Empty(store.KnownAgents());
        Assert.Equal(AuthKind.SignedOut, store.Auth.Kind);
    }
}
