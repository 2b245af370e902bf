using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Zenralix.Platform;

/// <summary>
/// A random id for this installation, kept in <c>%LOCALAPPDATA%\Zenralix\install-id</c>: it names
/// the usage data this machine records, and nothing about the user.
/// </summary>
public static class InstallId
{
    private static readonly object Gate = new();
    private static string? current;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralix", "install-id");

    /// <summary>The saved id, made and saved on first use.</summary>
    public static string Current
    {
        get
        {
            lock (Gate)
            {
                return current ??= ReadSaved() ?? Save(NewId());
            }
        }
    }

    /// <summary>Replaces the id, so usage recorded from now on cannot be joined to the old one.</summary>
    public static string Reset()
    {
        lock (Gate)
        {
            return current = Save(NewId());
        }
    }

    /// <summary>
    /// A stable share 0..99 for an id and a release: the same pair always lands in the same
    /// bucket, on the app's side and the updater service's alike, and each release picks its own
    /// set of machines.
    /// </summary>
    public static int BucketFor(string rolloutId, string version)
    {
        ArgumentNullException.ThrowIfNull(rolloutId);
        ArgumentNullException.ThrowIfNull(version);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rolloutId + "\n" + version));
        return (int)(BinaryPrimitives.ReadUInt32BigEndian(hash) % 100);
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string? ReadSaved()
    {
        try
        {
            var text = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null;
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Best effort: an id that cannot be saved still serves this run.</summary>
    private static string Save(string id)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return id;
    }
}
