namespace Zenralix.Api;

/// <summary>
/// The session's effective applied config. Returned on
/// <see cref="MintResult"/>.
/// </summary>
public sealed record AppliedConfig
{
    /// <summary>Target languages as BCP47 tags; empty by default.</summary>
    public IReadOnlyList<string>? TargetLanguages { get; init; } = Array.Empty<string>();

    /// <summary>The session's source-audio content type.</summary>
    public required string SourceMediaContentType { get; init; }

    /// <summary>The resolved output mode.</summary>
    public required string OutputMode { get; init; }

    /// <summary>Whether the session is pool-capped.</summary>
    public bool PoolCapped { get; init; }
}
