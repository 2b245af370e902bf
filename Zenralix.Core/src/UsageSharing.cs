using System.Globalization;

namespace Zenralix.Core;

/// <summary>
/// The sharing condition: an optional deadline and the account it was given
/// for. Off by default.
/// </summary>
public sealed record UsageSharing
{
	/// <summary>
	/// Off. Every failure path lands here.
	/// </summary>
	public static UsageSharing Off { get; } = new();

	/// <summary>
	/// The deadline when it is still ahead of <paramref name="now"/> and the
	/// condition was given for <paramref name="userId"/>; otherwise null.
	/// </summary>
	public DateTimeOffset? UntilFor(string? userId, DateTimeOffset now)
	{
		// The deadline is exclusive: at exactly now sharing is already off.
		if (Until is not { } until || until <= now) return null;
		// An empty or null user never matches, so a stored UserId of null never grants sharing.
		return userId is { Length: > 0 } && string.Equals(UserId, userId, StringComparison.Ordinal)
			? until : null;
	}

	/// <summary>Keeps the deadline and names the account it was given for.</summary>
	public UsageSharing For(string? userId) => this with { UserId = userId };

	/// <summary>
	/// The mark one deadline is announced with: the user and the deadline in
	/// UTC, or null when either is missing.
	/// </summary>
	public static string? NoticeMark(string? userId, DateTimeOffset? until)
	{
		if (userId is not { Length: > 0 } || until is not { } when) return null;
		// Always UTC with milliseconds, so the same instant from any offset gives the same mark,
		// e.g. "u1|2030-01-02T03:04:05.000Z".
		return userId + "|" + when.ToUniversalTime().ToString(
			"yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
	}

	/// <summary>The deadline, or null when none is set.</summary>
	public DateTimeOffset? Until { get; init; }

	/// <summary>Who the deadline was given for.</summary>
	public string? UserId { get; init; }

	/// <summary>
	/// Rebuilds the condition from its stored deadline. Anything that cannot be
	/// parsed is off, so a garbled stamp never turns sharing on.
	/// </summary>
	public static UsageSharing FromWire(string? until)
	{
		if (until is not { Length: > 0 }) return Off;
		if (!DateTimeOffset.TryParse(until, CultureInfo.InvariantCulture,
			DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
			out var t))
			return Off;
		// UserId is left null, so UntilFor returns null until For names the account.
		return new() { Until = t };
	}
}

/// <summary>
/// The neutral voice codes a client may request.
/// </summary>
public static class VoiceCatalog
{
	/// <summary>
	/// The selector for speaker matching.
	/// </summary>
	public const string SpeakerMatch = "match";

	/// <summary>
	/// Selectors that are always offered. <c>match</c> is withheld unless the
	/// server accepts it.
	/// </summary>
	public static readonly string[] Always = ["female", "male"];

	/// <summary>
	/// The codes that may be requested.
	/// </summary>
	public static IReadOnlyList<string> Codes(bool acceptsSpeakerMatch)
	{
		// Always is returned as the shared array; callers that cast it back could alter it for
		// everyone.
		if (!acceptsSpeakerMatch) return Always;
		return [.. Always, SpeakerMatch];
	}

	public static bool IsKnown(string? code) =>
		code is "female" or "male" or SpeakerMatch;

	/// <summary>
	/// The voice to request on a mint, or null to omit the field. <c>match</c>
	/// is withheld unless the server accepts it — same rule as
	/// <see cref="Codes"/>.
	/// </summary>
	public static string? ForMint(string? code, bool acceptsSpeakerMatch) =>
		IsKnown(code) && (code != SpeakerMatch || acceptsSpeakerMatch) ? code : null;
}
