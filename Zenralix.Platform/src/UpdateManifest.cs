namespace Zenralix.Platform;

/// <summary>Describes one released update: version, download url, hash, rollout share,
/// rollback flag, minimum driver version, size, optional expiry and the pinned driver component.</summary>
public sealed record UpdateManifest
{
    public required string Version { get; init; }
    public required Uri Url { get; init; }
    public required string Sha256 { get; init; }
    /// <summary>
    /// Defaults to 100 so a manifest without a rollout value reaches every user; the value is read
    /// as a share of users out of 100.
    /// </summary>
    public int Rollout { get; init; } = 100;
    public bool Rollback { get; init; }
    public string? MinDriverVersion { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Null means the update never expires.
    /// </summary>
    public DateTimeOffset? Expires { get; init; }
    public UpdateDriverComponent? Driver { get; init; }
}
