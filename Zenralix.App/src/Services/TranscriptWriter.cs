using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// Writes each completed call's partial transcript to local JSON Lines
/// files and deletes files past retention. Plain I/O: a write or purge
/// failure is logged and never interrupts calls.
/// </summary>
public sealed class TranscriptWriter : ITranscriptSink
{
    private const string Extension = ".jsonl";
    private const int MaxIdLength = 40;

    /// <summary>
    /// Only a file's first line is ever parsed, and it is a few hundred
    /// bytes; 4 KiB is generous.
    /// </summary>
    private const int HeaderLimit = 4096;
    private readonly string folder;

    public TranscriptWriter(string? folder = null)
    {
        // A null folder selects the per-user default path. The folder is created only when a write
        // or open needs it.
        this.folder = folder ?? DefaultFolder();
    }

    public string FolderPath => folder;

    /// <summary>
    /// Surfaced in Settings so a disabled store (LocalApplicationData
    /// invisible under service accounts, read-only medium) is not silent.
    /// </summary>
    public string? LastError { get; private set; }

    public static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenralix", "transcripts");

    public void Write(CallTranscript call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // An empty call with no lines and no errors leaves no file. It also skips the purge for
        // that call.
        if (call.Items.Count == 0 && call.ProviderErrors.Count == 0)
            return;

        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, FileName(call)), Render(call));
            // A successful write clears an earlier failure, so Settings shows only the latest
            // outcome.
            LastError = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            LastError = e.Message;
            StartupLog.Write("transcript-write", e);
        }
        // Runs even when the write failed, so a call still triggers the purge. The purge catches
        // its own I/O errors and returns quietly.
        PurgeExpired(call.RetentionDays);
    }

    /// <summary>
    /// Deletes expired files and reports how many. A file whose last write
    /// is older than the retention window is deleted. A more recent file
    /// that carries our own expiry stamp (<c>deleteAfter</c> in the header)
    /// is deleted once that stamp has passed; any other recent file is kept.
    /// The header read is bounded, so arbitrary dropped files stay cheap.
    /// </summary>
    public int PurgeExpired(int retentionDays) => PurgeExpired(retentionDays, DateTimeOffset.UtcNow);

    internal int PurgeExpired(int retentionDays, DateTimeOffset now)
    {
        // Retention is clamped to at least one day, so zero or a negative value cannot purge a
        // file written moments ago. For example, a now of 10 March with 30 days gives a cutoff of
        // 8 February.
        DateTime cutoffUtc = now.UtcDateTime.AddDays(-Math.Max(retentionDays, 1));
        int deleted = 0;
        try
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }

            // Only the top level is searched, and only .jsonl files, so other files and subfolders
            // in the folder are never touched.
            foreach (string file in Directory.EnumerateFiles(folder, $"*{Extension}", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // Kept only while it is inside the window and carries no stamp that has
                    // already passed. A missing or unreadable stamp never deletes a recent file,
                    // but a file older than the cutoff is deleted whatever its header says.
                    if (File.GetLastWriteTimeUtc(file) >= cutoffUtc &&
                        !(OwnDeleteAfter(file) is { } deleteAfter && deleteAfter <= now))
                    {
                        continue;
                    }

                    // Delete errors for a single file are caught below, so one locked file does
                    // not stop the rest of the purge.
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Locked or in use; it is retried on the next purge.
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            StartupLog.Write("transcript-purge", e);
        }

        return deleted;
    }

    /// <summary>
    /// The <c>deleteAfter</c> of a parseable first-line
    /// <see cref="CallHeader"/>; otherwise <see langword="null"/>. The
    /// bounded read guards dropped files with an enormous or newline-free
    /// first line.
    /// </summary>
    private static DateTimeOffset? OwnDeleteAfter(string path)
    {
        try
        {
            using StreamReader reader = new(path, Encoding.UTF8);
            var head = new char[HeaderLimit];
            int read = reader.ReadBlock(head, 0, head.Length);
            // Only the first line is parsed. If there is no newline within the block, the whole
            // block is tried, and a header cut off at the limit fails to parse, which yields null.
            int lineEnd = Array.IndexOf(head, '\n', 0, read);
            using JsonDocument record = JsonDocument.Parse(
                head.AsMemory(0, lineEnd < 0 ? read : lineEnd));
            JsonElement root = record.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out JsonElement kind)
                && kind.ValueKind == JsonValueKind.String
                && kind.ValueEquals("call")
                && root.TryGetProperty("deleteAfter", out JsonElement stamp)
                && stamp.ValueKind == JsonValueKind.String
                && stamp.TryGetDateTimeOffset(out DateTimeOffset deleteAfter)
                ? deleteAfter
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Opens the transcript folder in Explorer.</summary>
    public void OpenFolder()
    {
        Directory.CreateDirectory(folder);
        // UseShellExecute is required to hand a folder path to the shell. Without it, starting a
        // directory fails.
        var info = new ProcessStartInfo(folder) { UseShellExecute = true };
        using Process? _ = Process.Start(info);
    }

    private static string FileName(CallTranscript call)
    {
        string time = call.StartedAt.ToUniversalTime()
            .ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The start is shown in UTC with second precision, and the id is cut down to its safe
        // characters. Two calls can therefore share a name, and File.WriteAllText would then
        // overwrite the earlier file.
        return time + "-" + SafeId(call.CallId) + Extension;
    }

    /// <summary>
    /// Filename-safe rendering of the correlation id (a GUID or numeric
    /// call id in practice): ASCII letters, digits, '-', '_', capped.
    /// </summary>
    private static string SafeId(string callId)
    {
        var builder = new StringBuilder(MaxIdLength);
        foreach (char ch in callId)
        {
            // Checked before appending, so the id holds at most MaxIdLength characters. Characters
            // that are not allowed are dropped instead of replaced.
            if (builder.Length == MaxIdLength)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_')
            {
                builder.Append(ch);
            }
        }

        // An id with no allowed characters still yields a non-empty, valid file name.
        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    /// <summary>
    /// Null optional fields are left out of the record, and readers must treat a missing field as
    /// absent. WriteIndented must stay false so that each record stays on one line.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        // Transcripts are multilingual, human-read records; non-ASCII
        // text is kept unescaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// One header object then one object per line, in arrival order.
    /// Versionless records: readers ignore fields they do not know.
    /// </summary>
    private static string Render(CallTranscript call)
    {
        var text = new StringBuilder();
        Append(text, new CallHeader
        {
            CallId = call.CallId,
            AgentUserId = call.AgentUserId,
            AgentEmail = call.AgentEmail,
            StartedAt = call.StartedAt,
            EndedAt = call.EndedAt,
            Lines = call.Items.Count,
            TrimmedLines = call.TrimmedLines,
            Errors = call.ProviderErrors.Count,
            DroppedErrors = call.DroppedProviderErrors,
            RetentionDays = call.RetentionDays,
            // Stamped at write time: the absolute expiry survives later
            // retention edits (each file keeps the window it was born in).
            // Clamped to a day, as the purge is, so the purge after the write keeps it.
            DeleteAfter = call.EndedAt.AddDays(Math.Max(call.RetentionDays, 1)),
        });
        foreach (TranscriptItem item in call.Items)
        {
            Append(text, new Line
            {
                At = item.At,
                Speaker = Speaker(item.Direction),
                Words = Words(item.Leg),
                Language = item.Language,
                Final = item.Final,
                Text = item.Text,
            });
        }

        // Errors are written after all lines, not interleaved by time. Readers order records by
        // "at" when they need a timeline.
        foreach (ProviderErrorNote error in call.ProviderErrors)
        {
            Append(text, new ErrorRecord
            {
                At = error.At,
                Leg = Speaker(error.Direction),
                Code = error.Code,
                Terminal = error.Terminal,
                Message = error.Message,
                Raw = error.Raw,
            });
        }

        return text.ToString();
    }

    /// <summary>
    /// Record shapes written one per line.
    /// </summary>
    private sealed record CallHeader
    {
        /// <summary>
        /// The header's type value "call" is what OwnDeleteAfter matches, and renaming it would
        /// stop stamp-based purging of recent files.
        /// </summary>
        public string Type => "call";
        public required string CallId { get; init; }
        public string? AgentUserId { get; init; }
        public string? AgentEmail { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public required DateTimeOffset EndedAt { get; init; }
        public required int Lines { get; init; }
        public long TrimmedLines { get; init; }
        public required int Errors { get; init; }
        public long DroppedErrors { get; init; }
        public required int RetentionDays { get; init; }
        public required DateTimeOffset DeleteAfter { get; init; }
    }

    private sealed record Line
    {
        public string Type => "line";
        public required DateTimeOffset At { get; init; }
        public required string Speaker { get; init; }
        public required string Words { get; init; }
        public string? Language { get; init; }
        public required bool Final { get; init; }
        public required string Text { get; init; }
    }

    private sealed record ErrorRecord
    {
        public string Type => "error";
        public required DateTimeOffset At { get; init; }
        public required string Leg { get; init; }
        public string? Code { get; init; }
        public required bool Terminal { get; init; }
        public required string Message { get; init; }
        public string? Raw { get; init; }
    }

    private static void Append<T>(StringBuilder text, T record)
    {
        text.Append(JsonSerializer.Serialize(record, Options));
        text.Append('\n');
    }

    /// <summary>
    /// Anything other than Incoming maps to "agent".
    /// </summary>
    private static string Speaker(Direction direction) =>
        direction == Direction.Incoming ? "caller" : "agent";

    /// <summary>
    /// Unknown leg values are written through unchanged instead of rejected.
    /// </summary>
    private static string Words(string leg) => leg switch
    {
        "source" => "spoken",
        "target" => "translated",
        _ => leg,
    };
}
