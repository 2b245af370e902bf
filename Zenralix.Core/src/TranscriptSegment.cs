/*
 * Carries one piece of transcript text and its optional language.
 */
namespace Zenralix.Core;

public readonly record struct TranscriptSegment
{
	public required string Text { get; init; }
	public string? Language { get; init; }
}
