using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Reflection;
using Zenralix.Core;

namespace Zenralix.Session;

/// <summary>
/// Spoken notices for the caller, embedded as 16-bit mono PCM WAV resources, one per language and voice.
/// </summary>
public static class CallerNotices
{
    /// <summary>
    /// No entry may contain '-', since Load splits the cache name at the first dash.
    /// </summary>
    public static readonly IReadOnlyList<string> Languages = ["de", "fr", "it", "en"];
    public static readonly IReadOnlyList<string> Voices = ["female", "male"];
    public const string FallbackLanguage = "en";
    public const string FallbackVoice = "female";

    internal const string ResourcePrefix = "Zenralix.Session.CallerNotice.";

    private static readonly ConcurrentDictionary<string, CallerNoticeClip> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The clip for this language and voice, falling back to <see cref="FallbackLanguage"/> and
    /// <see cref="FallbackVoice"/> when either is not bundled. Null when the resource is missing or damaged.
    /// </summary>
    public static CallerNoticeClip For(string language, string? voice)
    {
        string lang = LanguageTags.Base(language);
        // A null or unbundled base tag falls back to en.
        if (lang is null || !Languages.Contains(lang))
            lang = FallbackLanguage;
        // Matching is case-sensitive, so "Male" gets the fallback voice.
        string v = voice is not null && Voices.Contains(voice) ? voice : FallbackVoice;
        string name = lang + "-" + v;
        // A missing or damaged clip is cached as null too, so it is not retried; concurrent first
        // calls may each run Load, and one result is kept.
        return Cache.GetOrAdd(name, static name => Load(name)!);
    }

    private static CallerNoticeClip? Load(string name)
    {
        // A build that lost its embedded clips degrades to nothing rather than throwing.
        using var stream = typeof(CallerNotices).Assembly.GetManifestResourceStream(ResourcePrefix + name + ".wav");
        if (stream is null) return null;
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        // GetBuffer exposes the whole backing array, which can be longer than the bytes written.
        var parsed = ParseWav(mem.GetBuffer().AsSpan(0, (int)mem.Length));
        if (parsed is null) return null;
        var (pcm, rate) = parsed.Value;
        int dash = name.IndexOf('-', StringComparison.Ordinal);
        return new CallerNoticeClip(name[..dash], name[(dash + 1)..], pcm, rate);
    }

    /// <summary>
    /// Canonical 16-bit mono PCM WAV only. Returns null rather than guessing at anything else, so a damaged
    /// resource degrades to "no clip".
    /// </summary>
    internal static (short[] Pcm, int SampleRate)? ParseWav(ReadOnlySpan<byte> bytes)
    {
        // The RIFF size in bytes 4 to 8 is not checked; chunks are walked until the buffer ends.
        if (bytes.Length < 12 || !bytes[..4].SequenceEqual("RIFF"u8) || !bytes[8..12].SequenceEqual("WAVE"u8))
            return null;
        int rate = 0;
        bool haveFormat = false;
        int p = 12;
        while (p + 8 <= bytes.Length)
        {
            var id = bytes.Slice(p, 4);
            // Read as unsigned into a long, so even the largest size stays positive and fails the
            // bounds check below.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(p + 4, 4));
            int body = p + 8;
            if (size > bytes.Length - body) return null; // a chunk that runs off the end is damage, not padding
            if (id.SequenceEqual("fmt "u8))
            {
                // Longer fmt bodies carry extension bytes, which are skipped along with the rest
                // of the chunk.
                if (size < 16) return null;
                var fmt = bytes.Slice(body, 16);
                if (BinaryPrimitives.ReadUInt16LittleEndian(fmt[..2]) != 1 // PCM
                    || BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..4]) != 1 // mono
                    || BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..16]) != 16)
                    return null;
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..8]);
                // A zero rate leaves the format unset, so the data chunk is rejected and
                // Milliseconds never divides by zero.
                haveFormat = rate > 0;
            }
            else if (id.SequenceEqual("data"u8))
            {
                // Chunks are taken in file order, so data before fmt is rejected.
                if (!haveFormat || size < 2) return null;
                // Example: a size of 7 keeps 6 bytes, giving 3 samples.
                int samples = (int)size & ~1; // a dangling odd byte is padding, not an unpaired sample
                var data = bytes.Slice(body, samples);
                var pcm = new short[samples / 2];
                for (int i = 0; i < pcm.Length; i++)
                    pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * 2, 2));
                return (pcm, rate);
            }
            p = body + (int)size + ((int)size & 1); // chunks pad to even
        }
        // No data chunk means no clip.
        return null;
    }
}

/// <summary>
/// One caller-notice clip: 16-bit mono PCM at <see cref="SampleRate"/>.
/// </summary>
public sealed record CallerNoticeClip(string Language, string Voice, short[] Pcm, int SampleRate)
{
    /// <summary>Length of the clip in milliseconds.</summary>
    public int Milliseconds => (int)((long)Pcm.Length * 1000 / SampleRate);
}
