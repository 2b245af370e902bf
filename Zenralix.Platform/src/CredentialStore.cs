using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Platform;

/// <summary>
/// The agents' saved sign-ins: one Credential Manager entry per agent, holding its refresh token
/// and who it is, and a pointer entry naming the agent in use. Access tokens live in memory only
/// and are minted from the refresh token when they near expiry.
/// </summary>
/// <remarks>
/// A refresh is single-flight: callers that need a token while one is being minted wait for that
/// one. Each rotation carries a <c>rotation_attempt</c> id saved before the request, so a retry
/// after a crash or a lost answer repeats the same attempt instead of spending the token twice.
/// </remarks>
public sealed class CredentialStore : IDisposable
{
    /// <summary>A token closer than this to expiry is refreshed before use.</summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ITokenRefresher? refresher;
    private readonly string agentPrefix;
    private readonly string activeTarget;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private SavedAgent? current;
    private string? accessToken;
    private DateTimeOffset accessExpiresAt;
    private Task<string?>? refreshing;
    private bool disposed;

    /// <param name="refresher">mints access tokens; without one (the <c>--uninstall</c> console mode)
    /// the store can list and forget sign-ins but not refresh them</param>
    /// <param name="targetPrefix">the Credential Manager name every entry starts with</param>
    public CredentialStore(ITokenRefresher? refresher = null, string targetPrefix = "Zenralix")
    {
        this.refresher = refresher;
        agentPrefix = targetPrefix + "/agent/";
        activeTarget = targetPrefix + "/active";
    }

    public AuthState Auth { get; private set; } = new();

    /// <summary>Raised after every change of <see cref="Auth"/>, outside any lock.</summary>
    public event EventHandler<AuthState>? AuthChanged;

    /// <summary>Takes up the agent that was in use when the app last ran.</summary>
    /// <exception cref="CredentialStoreException">the saved sign-ins cannot be read</exception>
    public void Restore()
    {
        var agent = CredentialVault.Read(activeTarget) is { Length: > 0 } id ? Load(id) : null;
        Use(agent, null, default);
    }

    /// <summary>Saves a fresh browser sign-in and makes it the agent in use.</summary>
    public void SignIn(TokenSet tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        if (string.IsNullOrEmpty(tokens.UserId))
            throw new CredentialStoreException("The sign-in did not say which agent it is for.");
        var agent = SavedAgent.From(tokens);
        Save(agent);
        CredentialVault.Write(activeTarget, agent.UserId, agent.UserId);
        Use(agent, tokens.AccessToken, tokens.AccessExpiresAt);
    }

    /// <summary>Swaps to another saved agent without a browser sign-in; its token is refreshed on
    /// first use.</summary>
    public AuthState SwitchTo(string userId)
    {
        ArgumentException.ThrowIfNullOrEmpty(userId);
        var agent = Load(userId) ?? throw new CredentialStoreException("No sign-in is saved for that agent.");
        CredentialVault.Write(activeTarget, userId, userId);
        Use(agent, null, default);
        return Auth;
    }

    /// <summary>Every saved agent; an entry that cannot be read is left out.</summary>
    /// <exception cref="CredentialStoreException">the saved sign-ins cannot be listed</exception>
    public IReadOnlyList<KnownAgent> KnownAgents() =>
    [
        .. CredentialVault.Targets(agentPrefix)
            .Select(target => LoadReadable(target[agentPrefix.Length..]))
            .OfType<SavedAgent>()
            .Select(agent => new KnownAgent(agent.UserId, agent.Email ?? agent.UserId)),
    ];

    /// <summary>
    /// The access token for the agent in use, minted first when it is near expiry or when
    /// <paramref name="force"/> says the service refused it. Null when no one is signed in.
    /// </summary>
    /// <exception cref="AuthRejectedException">the service ended this sign-in</exception>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct, bool force = false)
    {
        Task<string?> flight;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (current is not { } agent) return null;
            if (!force && refreshing is null && accessToken is not null
                && accessExpiresAt - DateTimeOffset.UtcNow > ExpiryMargin)
                return accessToken;
            flight = refreshing ??= Task.Run(() => RefreshAsync(agent));
        }
        return await flight.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends the agent in use at the service and forgets it here. The local sign-out stands even
    /// when the service cannot be told: its session then lapses on its own.
    /// </summary>
    public async Task SignOutAsync(Func<string, CancellationToken, Task> logout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(logout);
        SavedAgent? agent;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            agent = current;
        }
        if (agent is null) return;
        try
        {
            await logout(agent.RefreshToken, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
        }
        finally
        {
            CredentialVault.Delete(agentPrefix + agent.UserId);
            CredentialVault.Delete(activeTarget);
            Use(null, null, default);
        }
    }

    /// <summary>Revokes and forgets every saved agent, for the removal of the app's data.</summary>
    public async Task ForgetAllAgentsAsync(Func<string, CancellationToken, Task> revoke, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(revoke);
        ObjectDisposedException.ThrowIf(disposed, this);
        foreach (var target in CredentialVault.Targets(agentPrefix))
        {
            if (Load(target[agentPrefix.Length..]) is { } agent)
            {
                try
                {
                    await revoke(agent.RefreshToken, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (Unreachable(ex, ct))
                {
                }
            }
            CredentialVault.Delete(target);
        }
        CredentialVault.Delete(activeTarget);
        Use(null, null, default);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        lifetime.Cancel();
        lifetime.Dispose();
    }

    private async Task<string?> RefreshAsync(SavedAgent agent)
    {
        try
        {
            if (refresher is null) throw new InvalidOperationException("This store was opened without a refresher.");
            // Saved before the request, so a retry of a rotation that may have landed says so.
            if (agent.RotationAttempt is null)
            {
                agent = agent with { RotationAttempt = Guid.NewGuid().ToString("N") };
                Save(agent);
            }
            TokenSet tokens;
            try
            {
                tokens = await refresher.RefreshAsync(agent.RefreshToken, agent.RotationAttempt, lifetime.Token)
                    .ConfigureAwait(false);
            }
            catch (AuthRejectedException)
            {
                // The refresh token is dead: keep who it was, so the agent is told the session ended.
                CredentialVault.Delete(agentPrefix + agent.UserId);
                if (IsCurrent(agent)) Use(null, null, default, agent.ToAuth(AuthKind.Expired));
                throw;
            }
            var renewed = SavedAgent.From(tokens with
            {
                UserId = agent.UserId,
                Email = tokens.Email ?? agent.Email,
                Role = tokens.Role ?? agent.Role,
                TenantName = tokens.TenantName ?? agent.TenantName,
            });
            Save(renewed);
            if (IsCurrent(agent)) Use(renewed, tokens.AccessToken, tokens.AccessExpiresAt);
            return tokens.AccessToken;
        }
        finally
        {
            lock (gate) refreshing = null;
        }
    }

    private bool IsCurrent(SavedAgent agent)
    {
        lock (gate) return current?.UserId == agent.UserId;
    }

    /// <summary>Sets the agent in use and its token, and tells listeners when Auth changed.</summary>
    private void Use(SavedAgent? agent, string? token, DateTimeOffset expiresAt, AuthState? auth = null)
    {
        AuthState now;
        bool changed;
        lock (gate)
        {
            current = agent;
            accessToken = token;
            accessExpiresAt = expiresAt;
            now = auth ?? agent?.ToAuth(AuthKind.SignedIn) ?? new AuthState();
            changed = now != Auth;
            Auth = now;
        }
        if (changed) AuthChanged?.Invoke(this, now);
    }

    private void Save(SavedAgent agent) =>
        CredentialVault.Write(agentPrefix + agent.UserId, agent.Email ?? agent.UserId, JsonSerializer.Serialize(agent, Json));

    private SavedAgent? Load(string userId)
    {
        var text = CredentialVault.Read(agentPrefix + userId);
        try
        {
            return text is null ? null : JsonSerializer.Deserialize<SavedAgent>(text, Json);
        }
        catch (JsonException ex)
        {
            throw new CredentialStoreException("A saved sign-in is damaged.", ex);
        }
    }

    private SavedAgent? LoadReadable(string userId)
    {
        try
        {
            return Load(userId);
        }
        catch (CredentialStoreException)
        {
            return null;
        }
    }

    /// <summary>The service could not be told; the caller's own cancellation still propagates.</summary>
    private static bool Unreachable(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>What one Credential Manager entry holds: small enough for its 2.5 KB limit.</summary>
    private sealed record SavedAgent(string UserId, string RefreshToken, string? Email, string? Role,
        string? TenantName, string? RotationAttempt)
    {
        public static SavedAgent From(TokenSet tokens) =>
            new(tokens.UserId!, tokens.RefreshToken, tokens.Email, tokens.Role, tokens.TenantName, null);

        public AuthState ToAuth(AuthKind kind) =>
            new() { Kind = kind, UserId = UserId, Email = Email, Role = Role, TenantName = TenantName };
    }
}
