using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// The local usage-data file, <c>usage.jsonl</c>: one JSON line per event, stamped with this
/// install's random id and the event's wire name. It never leaves this machine by itself; sharing
/// goes through <see cref="UsageShare"/>. A failed write is kept in <see cref="LastError"/> for
/// the settings page instead of failing the thing being measured.
/// </summary>
public sealed class FileTelemetrySink(string path, string installId) : ITelemetrySink
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly Lock gate = new();
    private string installId = installId;

    public TelemetrySinkScope Scope => TelemetrySinkScope.ThisMachineOnly;

    public string Path { get; } = path;

    public string? LastError { get; private set; }

    public void Write(ZenralixEvent zenralixEvent)
    {
        ArgumentNullException.ThrowIfNull(zenralixEvent);
        var line = JsonSerializer.SerializeToNode(zenralixEvent, Json)!.AsObject();
        line["kind"] = ZenralixEventNames.Wire(zenralixEvent.Kind);
        lock (gate)
        {
            line["installId"] = installId;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, line.ToJsonString(Json) + "\n");
                LastError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LastError = ex.Message;
            }
        }
    }

    /// <summary>Starts the file over under a new install id, so nothing recorded from now on can
    /// be linked to what was recorded before.</summary>
    public void Reset(string newInstallId)
    {
        lock (gate)
        {
            installId = newInstallId;
            try
            {
                File.Delete(Path);
                LastError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LastError = ex.Message;
            }
        }
    }
}
