using Zenralix.Providers;

namespace Zenralix.Session;

/// <summary>How a leg came to be opened.</summary>
public enum LegConnectReason { Start, Rotate, Reconnect }

/// <summary>
/// The outcome of a request to start a session.
/// </summary>
public enum StartOutcome
{
    /// <summary>A leg opened and the session is running.</summary>
    Started,
    /// <summary>A call was already running; this request was rejected.</summary>
    AlreadyActive,
    /// <summary>
    /// Held has no description here; a caller must handle it apart from Started and AlreadyActive.
    /// </summary>
    Held,
}

/// <summary>
/// Resolves a translation leg's provider from the runtime-supplied <c>providerId</c>.
///
/// <para><c>null</c> means the provider is unknown; the caller surfaces a named error
/// rather than substituting another transport.</para>
/// </summary>
public interface ITransportRegistry
{
    /// <summary>
    /// Lookup is by the exact providerId the runtime supplied; null leaves the fallback decision to
    /// the caller.
    /// </summary>
    IVoiceTransport? Find(string providerId);

    /// <summary>Every registered transport.</summary>
    IReadOnlyList<IVoiceTransport> Known { get; }
}
