/*
 * Exercises the driver-payload and artifact checks on real files under a per-test temporary
 * directory. Payload writes an INF, a sys file and a catalog into a fresh subdirectory, optionally
 * in the wrong encoding or with files removed, and Archive zips such a directory. The tests feed
 * these to ReleasePayload.Check, ReleasePayload.Stage, Installers.ExtractDriver and
 * ArtifactVerifier, and expect one named refusal per fault.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Zenralix.Platform;
using Zenralix.UpdaterService;

namespace Zenralix.Tests.UpdaterService;

/// <summary>The checks a driver payload and a downloaded artifact pass before anything installs them.</summary>
public sealed class ReleasePayloadTests : IDisposable
{
    const string Inf = "[Version]\r\nDriverVer = 01/01/2025,1.2.0.0 ; shipped\r\n[Models]\r\n%Device% = Install, ROOT\\ZenralixAudio\r\n";

    /// <summary>Off Windows nobody can vouch for the catalog, so the check ends there, closed.</summary>
    static readonly string CatalogRefusal = OperatingSystem.IsWindows() ? "catalog_untrusted_signature" : "catalog_unverified";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, which
    /// Dispose removes.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("zenralix-payload-test-").FullName;

    string Payload(string inf = Inf, bool utf16 = true, params string[] without)
    {
        var directory = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        // Encoding.Unicode writes UTF-16 little-endian, and its preamble adds the byte-order mark.
        // The utf16: false path writes UTF-8 with no mark.
        File.WriteAllBytes(Path.Combine(directory, DriverPayload.InfName),
            utf16 ? [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(inf)] : Encoding.UTF8.GetBytes(inf));
        File.WriteAllBytes(Path.Combine(directory, DriverPayload.SysName), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(directory, DriverPayload.CatalogName), [4, 5, 6]);
        // Deletion happens after all three files are written, so each name in without yields a
        // payload missing just that file.
        foreach (var name in without)
            File.Delete(Path.Combine(directory, name));
        return directory;
    }

    string Archive(string directory, params string[] extra)
    {
        var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Entries are flat and named by file name only. Extra names become empty entries at
        // whatever path they give.
        foreach (var file in Directory.GetFiles(directory))
            zip.CreateEntryFromFile(file, Path.GetFileName(file));
        foreach (var name in extra)
            zip.CreateEntry(name);
        return path;
    }

    static string Sha256Of(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void A_complete_payload_still_needs_its_catalog_vouched_for() =>
        Assert.Equal((null, CatalogRefusal), ReleasePayload.Check(Payload(), "1.2.0.0"));

    [Fact]
    public void A_payload_that_is_not_the_package_is_refused()
    {
        var stray = Payload();
        File.WriteAllText(Path.Combine(stray, "other.inf"), "");
        Assert.Equal("unexpected_other.inf", ReleasePayload.Check(stray).Error);
        Assert.Equal("missing_zenralix-audio.sys", ReleasePayload.Check(Payload(without: DriverPayload.SysName)).Error);
        Assert.Equal("inf_not_utf16", ReleasePayload.Check(Payload(utf16: false)).Error);
        // Renaming DriverVer leaves no version line at all, which fails even when no expected
        // version is passed.
        Assert.Equal("no_driver_version", ReleasePayload.Check(Payload(Inf.Replace("DriverVer", "Version"))).Error);
        Assert.Equal("driver_version_mismatch", ReleasePayload.Check(Payload(), "1.3.0.0").Error);
        Assert.Equal("hardware_id_mismatch", ReleasePayload.Check(Payload(Inf.Replace("ROOT\\ZenralixAudio", "ROOT\\Other"))).Error);
    }

    [Fact]
    public void Staging_copies_nothing_unless_every_check_passes()
    {
        var archive = Archive(Payload());
        var target = Path.Combine(root, "target");
        // A wrong 64-character hash is refused before anything else. The right hash gets as far as
        // the catalog refusal, and the target is left empty or absent.
        Assert.Equal("wrong_hash", ReleasePayload.Stage(archive, new string('0', 64), new FileInfo(archive).Length, "1.2.0.0", target).Error);
        Assert.Equal(CatalogRefusal, ReleasePayload.Stage(archive, Sha256Of(archive), new FileInfo(archive).Length, "1.2.0.0", target).Error);
        Assert.False(Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any());
        // A nested entry is enough for extraction to refuse the archive.
        Assert.Equal((null, "unexpected_entry"), Installers.ExtractDriver(Archive(Payload(), "nested/extra.inf"), target));
    }

    [Fact]
    public void An_artifact_must_be_exactly_the_signed_size_and_hash()
    {
        var path = Path.Combine(root, "app.msi");
        File.WriteAllBytes(path, [1, 2, 3, 4]);
        var sha = Sha256Of(path);
        Assert.Null(ArtifactVerifier.VerifyBytes(path, sha.ToLowerInvariant(), 4));
        Assert.Null(ArtifactVerifier.Verify(path, sha, 4));
        // A size off by one byte is refused even with the right hash.
        Assert.Equal("wrong_size", ArtifactVerifier.VerifyBytes(path, sha, 5));
        Assert.Equal("wrong_hash", ArtifactVerifier.Verify(path, new string('a', 64), 4));
        Assert.Equal("unreadable", ArtifactVerifier.VerifyBytes(path + ".gone", sha, 4));
    }

    public void Dispose() => Directory.Delete(root, recursive: true);
}
