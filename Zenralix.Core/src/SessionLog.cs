using System.Globalization;
using System.Text;

namespace Zenralix.Core;

/// <summary>
/// The timestamped log of everything a live session did.
/// </summary>
/// <remarks>
/// Lines are stamped in UTC. The file is deleted and started over once it grows past
/// <see cref="MaxBytes"/>.
/// </remarks>
public static class SessionLog
{
    /// <summary>The size past which the log file is started over.</summary>
    private const long MaxBytes = 2L * 1024 * 1024;

    /// <summary>
    /// A single gate serialises the size check, delete and append across threads, so a line can
    /// never land in a file that is being deleted.
    /// </summary>
    private static readonly System.Threading.Lock Gate = new();

    public static string? Path { get; private set; }

    /// <summary>
    /// Opens the log under <c>%LOCALAPPDATA%\Zenralix</c>. Idempotent; an IO failure leaves the log
    /// off rather than failing the caller.
    /// </summary>
    public static void Open(string? directory = null)
    {
        // The first successful Open fixes the path. Later calls with a different directory are
        // ignored.
        if (Path is not null)
        {
            return;
        }

        try
        {
            string folder = directory ?? System.IO.Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralix");
            _ = Directory.CreateDirectory(folder);
            Path = System.IO.Path.Combine(folder, "session.log");
            // Write swallows its own IO failures, so a failed first line leaves Path set. Only
            // directory creation or resolution failures turn the log off.
            Write("open", $"session log started, pid {Environment.ProcessId}");
        }
        catch (IOException)
        {
            Path = null;
        }
        catch (UnauthorizedAccessException)
        {
            Path = null;
        }
    }

    /// <summary>
    /// Appends one line: an ISO-8601 UTC stamp, a bracketed label, and the detail.
    /// </summary>
    public static void Write(string label, string? detail = null)
    {
        // Read once so the check and the write use the same value.
        string? path = Path;
        if (path is null)
        {
            return;
        }

        try
        {
            string line = Line(DateTimeOffset.UtcNow, label, detail);
            using Lock.Scope guard = Gate.EnterScope();
            FileInfo? file = new(path);
            // Rollover is checked before appending. The file can exceed MaxBytes by one line, and
            // the entry that triggers the delete becomes the first line of the new file.
            if (file.Exists && file.Length > MaxBytes)
            {
                File.Delete(path);
            }

            File.AppendAllText(path, line);
        }
        catch (IOException)
        {
            // The log is best-effort: an unwritable path must never fail the caller.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The line <see cref="Write"/> appends, pure so the format can be tested.</summary>
    internal static string Line(DateTimeOffset at, string label, string? detail)
    {
        // Line breaks in the detail become spaces so one entry stays one line.
        StringBuilder line = new StringBuilder()
            .Append(at.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))
            .Append(" [").Append(label).Append(']');
        if (!string.IsNullOrEmpty(detail))
        {
            line.Append(' ').Append(detail.Replace('\r', ' ').Replace('\n', ' '));
        }

        // AppendLine uses Environment.NewLine, so line endings follow the platform.
        return line.AppendLine().ToString();
    }
}
