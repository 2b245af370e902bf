namespace Zenralix.Core;

/// <summary>
/// A connection-level provider error held for a participant.
/// </summary>
public sealed record ProviderErrorNote
{
	/// <summary>Which direction's backend failed</summary>
	public required Direction Direction { get; init; }

	/// <summary>When the client received the error event</summary>
	public required DateTimeOffset At { get; init; }

	/// <summary>
	/// The backend's error code verbatim (e.g. a rate-limit code); null when
	/// the error carried none
	/// </summary>
	public string? Code { get; init; }

	/// <summary>
	/// Whether the connection ended with this error; false means the
	/// connection is still live
	/// </summary>
	public required bool Terminal { get; init; }

	/// <summary>The backend's message verbatim</summary>
	public required string Message { get; init; }

	/// <summary>
	/// The frame's raw data, carried optionally for diagnostics
	/// </summary>
	public string? Raw { get; init; }
}
