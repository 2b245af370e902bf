namespace Zenralix.Platform;

/// <summary>
/// The sign-in could not be completed: a refusal from the portal, a
/// state that did not match, or no usable response.
/// </summary>
public sealed class AuthFlowException : Exception
{
    /// <summary>
    /// The message may be shown to the user, so it is written as plain text.
    /// </summary>
    public AuthFlowException(string message) : base(message)
    {
    }
}
