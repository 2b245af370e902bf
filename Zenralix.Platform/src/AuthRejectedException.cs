namespace Zenralix.Platform;

/// <summary>
/// The service refused the refresh token itself: this sign-in is over and only a new browser
/// sign-in brings the agent back. Distinct from a network fault, which may pass.
/// </summary>
public sealed class AuthRejectedException : Exception
{
    public AuthRejectedException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
