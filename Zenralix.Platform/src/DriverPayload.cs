using System.Reflection;
using System.Text;

namespace Zenralix.Platform;

/// <summary>
/// The installer's payload. Resolved by name so a replaced or missing
/// driver is a clear failure at the install boundary rather than a path
/// assumption that breaks later.
///
/// The files live as embedded resources in this assembly under
/// Zenralix.Platform.Driver.*.
/// </summary>
public static class DriverPayload
{
    /// <summary>The driver's setup manifest.</summary>
    public const string InfName = "zenralix-audio.inf";

    /// <summary>The kernel driver.</summary>
    public const string SysName = "zenralix-audio.sys";

    /// <summary>The driver's catalog. If absent, <see cref="IsSigned"/> is false.</summary>
    public const string CatalogName = "zenralix-audio.cat";

    /// <summary>The installed device's hardware ID.</summary>
    public const string HardwareId = @"ROOT\ZenralixAudio";

    /// <summary>
    /// Internal, unlike the other names, so it is not part of the public surface.
    /// </summary>
    internal const string ServiceName = "ZenralixAudio";

    private const string ResourcePrefix = "Zenralix.Platform.Driver.";

    private static readonly Lazy<string[]> NamesLazy = new(ReadNames);
    private static readonly Lazy<string?> VersionLazy = new(ReadVersion);

    /// <summary>The embedded file names, without the resource prefix.</summary>
    public static IReadOnlyList<string> Names => NamesLazy.Value;

    /// <summary>
    /// Whether this build carries the driver.
    /// </summary>
    public static bool IsBundled => Has(InfName) && Has(SysName);

    /// <summary>
    /// Whether the build carries the driver's catalog.
    /// </summary>
    public static bool IsSigned => Has(CatalogName);

    /// <summary>
    /// The driver's version as its own INF declares it, for showing in About.
    /// Null when the build carries no driver or its INF says nothing
    /// parseable: the About page then says so rather than guessing.
    /// </summary>
    public static string? Version => VersionLazy.Value;

    public static Stream? Open(string name) =>
        typeof(DriverPayload).Assembly.GetManifestResourceStream(ResourcePrefix + name);

    /// <summary>
    /// Copies every payload file into <paramref name="directory"/>.
    /// </summary>
    public static void ExtractTo(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        foreach (string name in Names)
        {
            using Stream source = Open(name)
                ?? throw new InvalidOperationException("The driver payload lost " + name + ".");
            using FileStream target = File.Create(Path.Combine(directory, name));
            source.CopyTo(target);
        }
    }

    /// <summary>
    /// Decodes an INF's raw bytes to text, or null unless they are
    /// UTF-16 little-endian with a byte order mark.
    /// </summary>
    public static string? DecodeInf(ReadOnlySpan<byte> bytes)
    {
        // Needs an even length and a leading FF FE mark; any other encoding, or a stray trailing
        // byte, yields null.
        if (bytes.Length < 2 || bytes.Length % 2 != 0 || bytes[0] != 0xFF || bytes[1] != 0xFE)
            return null;
        // The mark is skipped so it does not become a leading character in the text.
        return Encoding.Unicode.GetString(bytes[2..]);
    }

    /// <summary>
    /// Removes INF comments. A comment may contain '"' and must not affect string state.
    /// </summary>
    public static string WithoutComments(string inf)
    {
        ArgumentNullException.ThrowIfNull(inf);
        var output = new StringBuilder(inf.Length);
        bool inString = false, inComment = false;
        foreach (char c in inf)
        {
            // A line end closes both states, so an unbalanced quote or a comment never runs into
            // the next line.
            if (c is '\n' or '\r') { inString = false; inComment = false; output.Append(c); continue; }
            if (inComment) continue;
            // A semicolon inside quotes is literal text; outside it starts a comment to end of
            // line.
            if (c == ';' && !inString) { inComment = true; continue; }
            // Quotes toggle only outside comments, since comment characters return earlier.
            if (c == '"') inString = !inString;
            output.Append(c);
        }
        return output.ToString();
    }

    /// <summary>
    /// Pulls the version out of an INF's <c>DriverVer</c> line: the part
    /// after the comma, cut at whitespace or an inline comment. The date
    /// half is not About's business.
    /// </summary>
    public static string? ParseDriverVersion(string infText)
    {
        ArgumentNullException.ThrowIfNull(infText);
        foreach (string raw in infText.Split('\n'))
        {
            string line = raw.Trim();
            if (!line.StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase)) continue;

            int equals = line.IndexOf('=', StringComparison.Ordinal);
            int comma = line.IndexOf(',', StringComparison.Ordinal);
            if (equals < 0 || comma < equals) continue;

            string value = line[(comma + 1)..].Trim();
            // Split on '\n' leaves '\r' on CRLF lines, so it also cuts the value.
            int cut = value.IndexOfAny([' ', '\t', ';', '\r']);
            if (cut >= 0) value = value[..cut];
            // The first DriverVer line with a comma decides; an empty version gives null rather
            // than trying later lines.
            return value.Length > 0 ? value : null;
        }
        return null;
    }

    /// <summary>
    /// Exact, case-sensitive match against the suffixes left after the prefix is stripped.
    /// </summary>
    private static bool Has(string name) => Array.IndexOf(NamesLazy.Value, name) >= 0;

    private static string[] ReadNames()
    {
        Assembly assembly = typeof(DriverPayload).Assembly;
        var names = new List<string>();
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            // Ordinal prefix check so other embedded resources are never extracted as driver
            // files.
            if (resource.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                names.Add(resource[ResourcePrefix.Length..]);
        }
        return names.ToArray();
    }

    private static string? ReadVersion()
    {
        using Stream? stream = Open(InfName);
        return stream is null ? null : VersionOf(stream);
    }

    /// <summary>Separate so a test can hand one directly.</summary>
    internal static string? VersionOf(Stream inf)
    {
        ArgumentNullException.ThrowIfNull(inf);
        // The whole INF is buffered because DecodeInf needs every byte to check the mark and even
        // length.
        using var copy = new MemoryStream();
        inf.CopyTo(copy);
        string? text = DecodeInf(copy.ToArray());
        return text is null ? null : ParseDriverVersion(text);
    }
}
