using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Zenralix.Platform;

/// <summary>
/// Where the signed manifest comes from and what verifies it.
/// </summary>
public static class UpdateChannel
{
    /// <summary>
    /// HTTPS, not merely signed: the manifest is small public metadata, and
    /// there is no reason to give a network observer an update-timing signal.
    /// </summary>
    public static Uri ManifestUrl => new("https://updates.vendor.example/desktop/latest.json");

    /// <summary>
    /// SubjectPublicKeyInfo DER, base64, P-256.
    /// </summary>
    public static string PublicKey =>
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELPnAUtl7Gi8cgnRnMH52IdLhYfQcijqWuRGmAIykUzSwo43qAl+jXpnOBAg3X8nqhd1Zc/yp78G5/Dyzh0HQug==";

    /// <summary>
    /// False when no key is set; surfaced to the user as "this build cannot
    /// update" rather than hidden.
    /// </summary>
    public static bool IsConfigured => ManifestUrl is not null && PublicKey is { Length: > 0 };
}

/// <summary>
/// The driver component a release ships, named in the manifest.
/// </summary>
public sealed record UpdateDriverComponent
{
    /// <summary>The component's own version string, verbatim.</summary>
    public required string Version { get; init; }

    /// <summary>
    /// Url, Sha256, SizeBytes, HardwareId and MinWindowsBuild are all required, so a component
    /// cannot be built without every one of them.
    /// </summary>
    public required Uri Url { get; init; }

    /// <summary>
    /// The digest is kept as the manifest gives it; any comparison must agree on its text form.
    /// </summary>
    public required string Sha256 { get; init; }

    public required long SizeBytes { get; init; }

    /// <summary>The hardware ID the component is meant for.</summary>
    public required string HardwareId { get; init; }

    public required int MinWindowsBuild { get; init; }

    /// <summary>
    /// Left false when the manifest does not set it.
    /// </summary>
    public bool ExpectsRestart { get; init; }
}
