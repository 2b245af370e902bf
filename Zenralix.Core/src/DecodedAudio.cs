/*
 * Carries audio bytes with their content type, sample rate and optional language.
 */
namespace Zenralix.Core;

public readonly record struct DecodedAudio
{
	public required ReadOnlyMemory<byte> Bytes { get; init; }
	public required string ContentType { get; init; }
	public required int SampleRate { get; init; }
	public string? Language { get; init; }
}
