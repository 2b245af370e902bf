using System.IO.Compression;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// The payload the updater will INSTALL, examined where it will be installed
/// from. Pure code, so it can be pointed at a directory a test filled.
///
/// Everything below has to hold for any directory exactly as for a payload
/// the updater fetched itself and checked: the same three files, and a
/// catalogue chain to the hardware publisher before any of them become a
/// pnputil argument.
/// </summary>
public static class ReleasePayload
{
    private static readonly string[] PackageFiles =
        ["zenralix-audio.inf", "zenralix-audio.sys", "zenralix-audio.cat"];

    /// <summary>Examines <paramref name="directory"/>; a null version means the one it contains.</summary>
    public static (string? Version, string? Error) Check(string directory, string? expectedVersion = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);

        string[] present;
        try
        {
            present = FileNames(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, "payload_unreadable");
        }

        // An extra package is not harmless: pnputil /install takes the whole
        // directory, so one stray file onto the INF search path can mean
        // installing something this release did not sign.
        foreach (string file in present.Where(IsPackageExtension).Order(StringComparer.Ordinal))
        {
            if (!PackageFiles.Contains(file, StringComparer.Ordinal))
            {
                return (null, $"unexpected_{file}");
            }
        }
        foreach (string required in PackageFiles)
        {
            if (!present.Contains(required, StringComparer.Ordinal))
            {
                return (null, $"missing_{required}");
            }
        }

        string inf = Path.Combine(directory, "zenralix-audio.inf");
        string? text;
        try
        {
            // DecodeInf returns null for an encoding it does not accept; that is reported as
            // inf_not_utf16 rather than as an exception.
            text = DriverPayload.DecodeInf(File.ReadAllBytes(inf));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, "inf_unreadable");
        }
        if (text is null)
        {
            return (null, "inf_not_utf16");
        }

        string? version = DriverPayload.ParseDriverVersion(text);
        if (version is null)
        {
            return (null, "no_driver_version");
        }
        if (expectedVersion is not null
            && !string.Equals(version, expectedVersion, StringComparison.Ordinal))
        {
            return (null, "driver_version_mismatch");
        }

        // This entry only carries what DriverPackageCheck needs from a payload: the URL, hash and
        // size are placeholders, since the bytes were already checked or never downloaded.
        UpdateDriverComponent entry = new()
        {
            Version = version,
            Url = new Uri("https://release.invalid/"),
            Sha256 = string.Empty,
            SizeBytes = 0,
            HardwareId = "ROOT\\ZenralixAudio",
            MinWindowsBuild = 22000,
        };
        string? reason = DriverPackageCheck.Verify(inf, entry);
        if (reason is not null)
        {
            return (null, reason);
        }

        // A null result means the catalogue verified against this exact publisher name; any other
        // value is prefixed and returned as the error.
        string? signer = ArtifactVerifier.VerifySigner(
            Path.Combine(directory, "zenralix-audio.cat"),
            "CN=Microsoft Windows Hardware Compatibility Publisher, O=Microsoft Corporation, L=Redmond, S=Washington, C=US");
        if (signer is not null)
        {
            return (null, $"catalog_{signer}");
        }

        return (version, null);
    }

    /// <summary>
    /// Installs a downloaded release into <paramref name="payloadDirectory"/> if
    /// it is one this machine should install: the package hashes to the manifest
    /// AND extracts to the three files AND says the version that was asked for.
    /// No copy is made unless all of that holds.
    ///
    /// The order is the point. Nothing is touched until every check has passed.
    /// </summary>
    public static (string? Version, string? Error) Stage(
        string archive,
        string sha256,
        long size,
        string expectedVersion,
        string payloadDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(archive);
        ArgumentException.ThrowIfNullOrEmpty(sha256);
        ArgumentException.ThrowIfNullOrEmpty(expectedVersion);
        ArgumentException.ThrowIfNullOrEmpty(payloadDirectory);

        // A payload directory that already holds package files is refused, so
        // two releases never end up side by side.
        bool alreadyStaged;
        try
        {
            alreadyStaged = FileNames(payloadDirectory).Any(IsPackageExtension);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, "payload_unreadable");
        }
        if (alreadyStaged)
        {
            return (null, "payload_not_empty");
        }

        // The archive's hash and size are checked before it is opened, so the extractor never
        // reads bytes the manifest did not describe.
        string? mismatch = ArtifactVerifier.VerifyBytes(archive, sha256, size);
        if (mismatch is not null)
        {
            return (null, mismatch);
        }

        // Unzip refuses an entry that names something outside its own
        // directory, so the only place this payload can land is that
        // directory -- which is then inspected instead of the real one, so a
        // refused extraction can never reach pnputil.
        DirectoryInfo scratch = Directory.CreateTempSubdirectory("zenralix-payload-");
        try
        {
            (string? driver, string? extractError) =
                Installers.ExtractDriver(archive, scratch.FullName);
            if (driver is null)
            {
                return (null, extractError ?? "archive_unreadable");
            }

            (string? version, string? error) = Check(scratch.FullName, expectedVersion);
            if (error is not null)
            {
                return (null, error);
            }

            // Into the payload's own directory, through File.Copy, so the
            // directory's security descriptor is the only one these bytes end
            // up under (not a scratch directory's inheritable rules).
            Directory.CreateDirectory(payloadDirectory);
            // overwrite: false makes a file that appeared since the emptiness check throw instead
            // of being replaced. Files copied before that throw stay in payloadDirectory.
            foreach (string name in PackageFiles)
            {
                File.Copy(
                    Path.Combine(scratch.FullName, name),
                    Path.Combine(payloadDirectory, name),
                    overwrite: false);
            }

            return (version, null);
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the result or exception from
            // the try block.
            try
            {
                scratch.Delete(recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Scratch is beneath the temp directory, which no installation path
                // ever reads from: a leftover here cannot become another driver.
            }
        }
    }

    /// <summary>
    /// Extracts one archive into a private scratch directory and runs the
    /// package check on the extracted INF, returning the version it declares.
    /// The scratch directory is removed before returning.
    /// </summary>
    public static (string? Version, string? Error) CheckArchive(string archive, UpdateDriverComponent entry)
    {
        ArgumentException.ThrowIfNullOrEmpty(archive);
        ArgumentNullException.ThrowIfNull(entry);

        DirectoryInfo scratch = Directory.CreateTempSubdirectory("zenralix-sign-");
        try
        {
            (string? driver, string? extractError) =
                Installers.ExtractDriver(archive, scratch.FullName);
            if (driver is null)
            {
                return (null, extractError ?? "archive_unreadable");
            }

            // The version is read from the extracted INF itself.
            string? found = null;
            try
            {
                string? text = DriverPayload.DecodeInf(File.ReadAllBytes(driver));
                // Unlike Check, comments are stripped here before the version is parsed, and a
                // null result only means the version is unknown.
                found = text is null ? null : DriverPayload.ParseDriverVersion(DriverPayload.WithoutComments(text));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable INF leaves the version unknown; the package
                // check below reports the reason.
            }
            // The version may be null while the package check still passes; callers need both
            // values.
            return (found, DriverPackageCheck.Verify(driver, entry));
        }
        finally
        {
            try
            {
                scratch.Delete(recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Scratch is beneath the temp directory, which no installation path
                // ever reads from: a leftover here cannot become another driver.
            }
        }
    }

    /// <summary>
    /// A missing directory reads as empty, so Stage treats it as unstaged and Check reports every
    /// required file missing.
    /// </summary>
    private static string[] FileNames(string directory) =>
        !Directory.Exists(directory)
            ? []
            : new DirectoryInfo(directory).GetFiles().Select(f => f.Name).ToArray();

    private static bool IsPackageExtension(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".inf" or ".sys" or ".cat";
}
