using System.Text.Json;
using System.Text.Json.Serialization;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// What the service last recorded about an apply, kept on disk so that a run the service did not
/// live to finish (a crash, or the MSI restarting the service) is settled on the next start.
/// </summary>
public sealed record Journal
{
    static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public UpdatePhase Phase { get; init; }

    /// <summary>The version the run is putting in.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>The driver version the run carries; empty when it carries none.</summary>
    public string DriverVersion { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    /// <summary>The highest version ever put in: the floor the downgrade guard holds to.</summary>
    public string HighestSeen { get; init; } = string.Empty;

    /// <summary>The account (SID on Windows) whose app asked for the run, and gets it back.</summary>
    public string RequestedBy { get; init; } = string.Empty;

    /// <summary>The journal at <paramref name="path"/>; an idle one when there is none to read.</summary>
    public static Journal Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<Journal>(File.ReadAllText(path), Options) ?? new Journal();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Journal();
        }
    }

    /// <summary>Written beside and moved over, so a reader never sees half a journal.</summary>
    public void Write(string path)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
        File.Move(temporary, path, overwrite: true);
    }
}
