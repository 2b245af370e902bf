namespace Zenralix.Session;

/// <summary>
/// What a caller declares when it brings a leg: who the caller speaks and who
/// it listens as.
/// </summary>
public sealed record LegRequest
{
    /// <summary>The language the caller speaks.</summary>
    public string? SourceLanguage { get; init; }

    /// <summary>The language the caller listens in.</summary>
    public required string TargetLanguage { get; init; }

    /// <summary>The voice gender the caller asks for.</summary>
    public string? VoiceGender { get; init; }

    /// <summary>
    /// The caller-chosen reference the server stamps on every Event it relays for
    /// this leg. The leg is opened after it is declared, so this is the one handle
    /// by which a caller can tell its own legs apart in the shared Event stream.
    /// </summary>
    public required string CallId { get; init; }
}
