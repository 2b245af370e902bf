namespace Zenralix.Platform;

/// <summary>
/// The single-use authorisation code carried back on the loopback
/// redirect, with the values needed to redeem it.
/// </summary>
public sealed record AuthCodeResult
{
    /// <summary>
    /// Redeem once only, together with CodeVerifier and the same RedirectUri.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>The PKCE verifier to send when redeeming the code.</summary>
    public required string CodeVerifier { get; init; }

    /// <summary>The port-bearing redirect the code is bound to; must match on redemption.</summary>
    public required Uri RedirectUri { get; init; }
}
