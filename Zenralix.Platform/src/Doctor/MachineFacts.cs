using System.Runtime.InteropServices;

namespace Zenralix.Platform.Doctor;

// The device-local context: which OS, which architecture, which build produced this
// report, and whether it ran in a remote session.
public sealed record MachineFacts
{
    public required string AppVersion { get; init; }

    public required string Os { get; init; }

    public required string OsArchitecture { get; init; }

    public required string ProcessArchitecture { get; init; }

    public required bool IsRemoteSession { get; init; }

    public required DateTimeOffset GeneratedAt { get; init; }

    public static MachineFacts Read(string appVersion)
    {
        // `null`, empty or whitespace -- never a stray blank in the paste.
        string version = string.IsNullOrWhiteSpace(appVersion) ? "0.0.0" : appVersion;
        return new MachineFacts
        {
            AppVersion = version,
            Os = RuntimeInformation.OSDescription,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            IsRemoteSession = RemoteSession.IsRemote(),
            GeneratedAt = DateTimeOffset.UtcNow,
        };
    }
}
