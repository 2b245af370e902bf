using System.Buffers.Text;
using System.Text;

namespace Zenralix.Platform;

/// <summary>
/// STAND-IN for Windows Credential Manager, compiled instead of
/// Zenralix.Platform/src/CredentialVault.cs when the build is not on Windows (see
/// Zenralix.Platform.csproj). Same members; each entry is one file under
/// <c>LocalApplicationData/Zenralix/credentials</c>, named by its target. Not protected the way
/// Credential Manager protects a secret: for running and testing off Windows only.
/// </summary>
internal static class CredentialVault
{
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralix", "credentials");

    public static void Write(string target, string userName, string secret) => Guard("save", () =>
    {
        Directory.CreateDirectory(Folder);
        // Replaced whole, as Credential Manager replaces an entry, so a reader never sees half of it.
        var temporary = FileOf(target) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, secret);
        File.Move(temporary, FileOf(target), overwrite: true);
        return 0;
    });

    public static string? Read(string target) =>
        Guard("read", () => File.Exists(FileOf(target)) ? File.ReadAllText(FileOf(target)) : null);

    public static void Delete(string target) => Guard("delete", () =>
    {
        File.Delete(FileOf(target));
        return 0;
    });

    public static IReadOnlyList<string> Targets(string prefix) => Guard("list", () =>
        Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder)
                .Where(path => !path.EndsWith(".tmp", StringComparison.Ordinal))
                .Select(path => Encoding.UTF8.GetString(Base64Url.DecodeFromChars(Path.GetFileName(path))))
                .Where(target => target.StartsWith(prefix, StringComparison.Ordinal))
                .ToList()
            : (IReadOnlyList<string>)[]);

    private static string FileOf(string target) =>
        Path.Combine(Folder, Base64Url.EncodeToString(Encoding.UTF8.GetBytes(target)));

    private static T Guard<T>(string what, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new CredentialStoreException($"Could not {what} a saved sign-in.", ex);
        }
    }
}
