using System.Diagnostics.CodeAnalysis;

namespace Zenralix.Platform;

/// <summary>
/// What launching the installed app, or removing its audio devices, leaves on this machine.
/// The installer registers Zenralix under <c>HKCU\...\Run</c>, writes a sign-in to Credential
/// Manager, and keeps settings, logs, usage counters, transcripts and a stable install id in
/// <c>%LOCALAPPDATA%\Zenralix</c>. Removing those devices removes none of it.
/// </summary>
/// <remarks>
/// Everything here is best effort: removing the devices is what these tools are for, and a
/// folder that will not delete still leaves the devices gone.
/// </remarks>
public sealed class AppFootprint
{
    /// <summary>
    /// Left in place when the caller asks to keep it, so the audio devices can still be put back
    /// later; every other name in OurFiles is always deleted.
    /// </summary>
    public const string DriverRecordFileName = "driver-install.json";
    public const string TranscriptFolderName = "transcripts";

    private readonly Func<CancellationToken, Task>? forgetCredentials;
    private readonly IStartupRegistry startup;
    private readonly string? executablePath;
    /// <summary>
    /// A null forgetCredentials means the saved sign-in is never touched, and the report then says
    /// CredentialsForgotten is false.
    /// </summary>
    public AppFootprint(Func<CancellationToken, Task>? forgetCredentials = null,
        IStartupRegistry? startup = null, string? executablePath = null)
    {
        this.forgetCredentials = forgetCredentials;
        this.startup = startup ?? new WindowsStartupRegistry();
        this.executablePath = executablePath ?? Environment.ProcessPath;
    }

    /// <param name="keepDriverRecord">leave <c>driver-install.json</c> so the audio can still be put back later</param>
    public async Task<FootprintRemovalReport> RemoveAsync(string? directory, DriverInstallRecord? record,
        bool keepDriverRecord, CancellationToken ct = default)
    {
        var removed = new List<string>();
        var failed = new List<string>();
        // A blank path, or one with invalid characters, deletes nothing, so a missing record
        // cannot send the deletes to the current folder.
        if (IsUsable(directory))
        {
            foreach (var name in OurFiles)
            {
                DeleteFile(Path.Combine(directory!, name), removed, failed);
            }

            DeleteTranscripts(Path.Combine(directory!, TranscriptFolderName), removed, failed);
            if (!keepDriverRecord)
            {
                DeleteFile(Path.Combine(directory!, DriverRecordFileName), removed, failed);
                // Only tried once the driver record itself went; a kept record always leaves the
                // folder in place.
                RemoveIfEmpty(directory!);
            }
        }
        else
        {
            failed.Add("Zenralix's data folder is not recorded, so nothing in it was removed.");
        }

        var forgotten = false;
        if (forgetCredentials is not null)
        {
            try
            {
                // Only the listed exceptions become a failed line; cancellation and anything else
                // propagate to the caller.
                await forgetCredentials(ct).ConfigureAwait(false);
                forgotten = true;
            }
            catch (Exception ex) when (ex is CredentialStoreException
                or ObjectDisposedException or InvalidOperationException)
            {
                failed.Add("the saved sign-in: " + ex.Message);
            }
        }

        // Only ever our own entry, and only if it is still the one we wrote.
        var startupDecision = StartupEntry.Decide(record?.StartupCommand, startup.Read("Zenralix"),
            executablePath);
        // Any decision other than Ours leaves the Run value alone, so a value the user or another
        // program changed is never deleted.
        if (startupDecision == StartupEntryDecision.Ours)
        {
            var error = startup.Delete("Zenralix");
            // Delete reports failure as a message rather than throwing; null or empty means it
            // went.
            if (!string.IsNullOrEmpty(error))
            {
                failed.Add("the start-with-Windows entry: " + error);
            }
        }

        return new FootprintRemovalReport
        {
            Removed = removed,
            Failed = failed,
            CredentialsForgotten = forgotten,
            Startup = startupDecision,
            DriverRecordKept = keepDriverRecord,
        };
    }

    /// <summary>
    /// The files Zenralix writes into its own folder. Nothing else is deleted there — the folder may
    /// one day hold something the user put there.
    /// </summary>
    public static readonly IReadOnlyList<string> OurFiles =
    [
        "settings.json",
        "startup.log", "session.log",
        "usage.jsonl", "settings.unreadable.json", "settings.json.tmp", "install-id",
    ];

    /// <summary>
    /// NotNullWhen lets the callers above use directory! only on the true branch.
    /// </summary>
    private static bool IsUsable([NotNullWhen(true)] string? path) =>
        !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;

    private static void DeleteFile(string path, List<string> removed, List<string> failed)
    {
        try
        {
            // A file that is already gone counts as neither removed nor failed.
            if (!File.Exists(path)) return;
            File.Delete(path);
            removed.Add(Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            failed.Add($"{Path.GetFileName(path)}: {ex.Message}");
        }
    }

    private static void DeleteTranscripts(string folder, List<string> removed, List<string> failed)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            var count = 0;
            // One locked transcript fails alone; the rest are still deleted and counted.
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                try
                {
                    File.Delete(file);
                    count++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed.Add($"{Path.GetFileName(file)}: {ex.Message}");
                }
            }

            // Reported as one line with a count, e.g. "transcripts (3)", instead of one line per
            // file.
            if (count > 0) removed.Add($"{TranscriptFolderName} ({count})");
            RemoveIfEmpty(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failed.Add("transcripts: " + ex.Message);
        }
    }

    private static void RemoveIfEmpty(string directory)
    {
        try
        {
            // Deletes only an empty folder, so anything the user put there keeps it, and the
            // folder with it.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
