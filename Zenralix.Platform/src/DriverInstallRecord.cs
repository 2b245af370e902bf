namespace Zenralix.Platform;

/// <summary>
/// What one install left behind, so an uninstall can remove it.
/// </summary>
public sealed record DriverInstallRecord
{
    /// <summary>The user's default speaker before the install, to put back after removal.</summary>
    public string PlaybackName { get; init; }

    /// <summary>The user's default microphone before the install, to put back after removal.</summary>
    public string RecordingName { get; init; }

    /// <summary>The driver version that was installed.</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>The data directory the install used, if any.</summary>
    public string? DataDirectory { get; init; }

    /// <summary>The credential entry the install used, if any.</summary>
    public string? CredentialTarget { get; init; }

    /// <summary>The startup command the install registered, if any.</summary>
    public string? StartupCommand { get; init; }

    /// <summary>When the install finished -- for a diagnostics bundle, not for deciding anything.</summary>
    public DateTimeOffset RecordedAt { get; init; }
}
