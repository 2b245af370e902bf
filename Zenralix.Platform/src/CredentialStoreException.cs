namespace Zenralix.Platform;

/// <summary>
/// The saved sign-ins could not be read or written. Callers treat it as "no saved sign-in"
/// rather than as a crash: the agent can always sign in again.
/// </summary>
public sealed class CredentialStoreException : Exception
{
    public CredentialStoreException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
