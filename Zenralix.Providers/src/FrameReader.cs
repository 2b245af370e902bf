using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.Providers;

// Small readers shared by the transports, so a provider's decode path reads a frame and never fails on one.
internal static class FrameReader
{
    // Extends an endpoint's query with one more, keeping whatever is already there.
    internal static Uri WithQueryParameter(Uri endpoint, string name, string value)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        var builder = new UriBuilder(endpoint);
        // Only the value is escaped, so the name must already be safe in a query.
        var pair = name + "=" + Uri.EscapeDataString(value);
        // UriBuilder.Query includes its leading '?', which is trimmed so it is not doubled when
        // the query is set again.
        var existing = builder.Query.TrimStart('?');
        builder.Query = existing.Length == 0 ? pair : existing + "&" + pair;
        return builder.Uri;
    }

    internal static string? ReadString(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    // The sample rate named inside a content type. A value that is not a number comes back as null.
    internal static int? RateFromContentType(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType))
            return null;

        // Takes the first "rate=" in the string, in any case, even when it sits inside another
        // parameter's name.
        var at = contentType.IndexOf("rate=", StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return null;

        var start = at + "rate=".Length;
        var end = start;
        // Reads only the digits straight after "rate=", so "rate=16000;x" gives 16000. A value
        // with no digits, a zero, or one too large for int gives null.
        while (end < contentType.Length && char.IsAsciiDigit(contentType[end]))
            end++;

        return end > start &&
               int.TryParse(contentType.AsSpan(start, end - start), System.Globalization.CultureInfo.InvariantCulture, out var rate) &&
               rate > 0
            ? rate
            : null;
    }

    // Decodes a base64 field to its bytes, null when the field is absent or malformed.
    internal static byte[]? DecodeBase64(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var element) &&
        element.ValueKind == JsonValueKind.String &&
        element.TryGetBytesFromBase64(out var bytes)
            ? bytes
            : null;

    // An audio payload in either of its shapes: one frame carries one base64 string, a real time frame a base64 string array.
    internal static ReadOnlyMemory<byte>? DecodeBase64Segments(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var element))
            return null;

        if (element.ValueKind == JsonValueKind.String)
            return element.TryGetBytesFromBase64(out var single) && single.Length != 0 ? single : (ReadOnlyMemory<byte>?)null;

        if (element.ValueKind != JsonValueKind.Array)
            return null;

        var parts = new List<byte[]>(element.GetArrayLength());
        var total = 0;
        // Array entries that are not strings, are not valid base64, or decode to nothing are
        // skipped and do not fail the whole payload.
        foreach (var child in element.EnumerateArray())
            if (child.ValueKind == JsonValueKind.String && child.TryGetBytesFromBase64(out var bytes) && bytes.Length != 0)
            {
                parts.Add(bytes);
                total += bytes.Length;
            }

        return total == 0 ? null : Concatenate(parts, total);
    }

    internal static ReadOnlyMemory<byte> Concatenate(List<byte[]> parts, int total)
    {
        // A single part is returned without copying; the caller gets the decoded array itself.
        if (parts.Count == 1)
            return parts[0];

        var owned = new byte[total];
        var at = 0;
        foreach (var part in parts)
        {
            part.CopyTo(owned, at);
            at += part.Length;
        }

        return owned;
    }

    // A string array of segments, or an array of objects with text and an optional language, which falls back to the frame's own.
    internal static IReadOnlyList<TranscriptSegment> ReadSegments(JsonElement parent, string name, string? frameLanguage)
    {
        // A missing or non-array field gives an empty list, never null.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
            return [];

        var segments = new List<TranscriptSegment>(element.GetArrayLength());
        foreach (var child in element.EnumerateArray())
        {
            if (child.ValueKind == JsonValueKind.String)
            {
                var text = child.GetString();
                if (!string.IsNullOrEmpty(text))
                    segments.Add(new TranscriptSegment { Text = text, Language = frameLanguage });
                continue;
            }

            // An entry that is neither a string nor an object with text is skipped, as are empty
            // texts.
            var value = ReadString(child, "text");
            if (!string.IsNullOrEmpty(value))
                segments.Add(new TranscriptSegment { Text = value, Language = ReadString(child, "language") ?? frameLanguage });
        }

        return segments;
    }
}
