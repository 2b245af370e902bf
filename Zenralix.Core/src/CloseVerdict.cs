/*
 * Defines two immutable value records: one holds two close flags with an optional code and reason,
 * and the other holds an audio format's encoding, rate, channel count and content type.
 */
namespace Zenralix.Core;

public readonly record struct CloseVerdict
{
    public required bool Unexpected { get; init; }
    public required bool Reconnect { get; init; }
    public string? Code { get; init; }
    public string? Reason { get; init; }
}

public readonly record struct AudioFormat
{
    public required string Encoding { get; init; }
    public required int SampleRate { get; init; }
    public required int Channels { get; init; }
    public required string ContentType { get; init; }
}
