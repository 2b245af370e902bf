namespace Zenralix.Api;

/// <summary>DTO of an audio wire format: encoding, sample rate, channel count.</summary>
public sealed record AudioFormatDto
{
    /// <summary>The audio encoding name.</summary>
    public required string Encoding { get; init; }

    /// <summary>Samples per second.</summary>
    public required int SampleRate { get; init; }

    /// <summary>Number of audio channels.</summary>
    public required int Channels { get; init; }
}

/// <summary>DTO of the handshake credential: placement, parameter name, value.</summary>
public sealed record CredentialDto
{
    /// <summary>Credential placement, e.g. <c>"header"</c> or <c>"query"</c>.</summary>
    public required string Placement { get; init; }

    /// <summary>Header or query parameter name carrying the value.</summary>
    public required string Parameter { get; init; }

    /// <summary>The credential value.</summary>
    public required string Value { get; init; }
}
