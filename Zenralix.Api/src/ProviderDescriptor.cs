using Zenralix.Core;

namespace Zenralix.Api;

/// <summary>
/// Wire-safe summary of a provider adapter's advertised capability surface —
/// protocol constraints and default wire formats. Applied session state lives on
/// <see cref="AppliedConfig"/>. <see cref="Provider"/> and
/// <see cref="Transport"/> are always populated. The remaining
/// transport-specific fields are null where the transport does not produce them.
/// </summary>
public sealed record ProviderDescriptor
{
    /// <summary>The resolution arm name; always populated.</summary>
    public required string Provider { get; init; }

    /// <summary>The transport kind the caller dials over.</summary>
    public required string Transport { get; init; }

    /// <summary>The adapter's advertised protocol constraints and defaults.</summary>
    public required ProviderCapabilities Capabilities { get; init; }

    /// <summary>Default wire format the caller should capture audio in.</summary>
    public required AudioFormatDto InputFormat { get; init; }

    /// <summary>Default wire format the caller should expect for model audio output.</summary>
    public required AudioFormatDto OutputFormat { get; init; }

    /// <summary>The backend session handle to dial, when the transport has one.</summary>
    public string? SessionId { get; init; }

    /// <summary>The concrete dial destination, when the transport has one.</summary>
    public string? Url { get; init; }

    /// <summary>Handshake credential, when the transport uses one.</summary>
    public CredentialDto? Credential { get; init; }

    /// <summary>
    /// Ephemeral-token minting endpoint paired with
    /// <see cref="ClientSecret"/>; null where the arm has no minting endpoint.
    /// </summary>
    public string? NegotiationUrl { get; init; }

    /// <summary>
    /// Short-lived bearer token for <see cref="NegotiationUrl"/>.
    /// </summary>
    public string? ClientSecret { get; init; }
}
