// Stand-in: the WAV reading and writing the stand-in audio device needs. Not part of the product.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenralix.Stubs.Audio;

/// <summary>16-bit mono PCM WAV files: read whole, or written with the header patched at the end.</summary>
public static class WavFile
{
    private const int HeaderBytes = 44;

    /// <summary>Writes a whole file.</summary>
    public static void Write(string path, ReadOnlySpan<short> pcm, int sampleRate)
    {
        using var file = Create(path, sampleRate);
        file.Write(MemoryMarshal.AsBytes(pcm));
        Finish(file);
    }

    /// <summary>A file's samples and rate; anything but 16-bit mono PCM is refused.</summary>
    public static (short[] Pcm, int SampleRate) Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            throw new InvalidDataException($"{path} is not a WAV file");
        int rate = 0;
        for (var at = 12; at + 8 <= bytes.Length;)
        {
            var id = Encoding.ASCII.GetString(bytes, at, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4)), (uint)(bytes.Length - at - 8));
            var body = bytes.AsSpan(at + 8, size);
            if (id == "fmt ")
            {
                if (BinaryPrimitives.ReadUInt16LittleEndian(body) != 1 || BinaryPrimitives.ReadUInt16LittleEndian(body[2..]) != 1
                    || BinaryPrimitives.ReadUInt16LittleEndian(body[14..]) != 16)
                    throw new InvalidDataException($"{path} is not 16-bit mono PCM");
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
            }
            else if (id == "data")
            {
                return rate > 0 ? (MemoryMarshal.Cast<byte, short>(body[..(size & ~1)]).ToArray(), rate)
                    : throw new InvalidDataException($"{path} has no format before its data");
            }
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException($"{path} has no data");
    }

    /// <summary>Opens a file for writing with a header whose sizes <see cref="Finish"/> fills in.</summary>
    internal static FileStream Create(string path, int sampleRate)
    {
        var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        Span<byte> header = stackalloc byte[HeaderBytes];
        Encoding.ASCII.GetBytes("RIFF", header);
        Encoding.ASCII.GetBytes("WAVEfmt ", header[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], sampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);
        Encoding.ASCII.GetBytes("data", header[36..]);
        file.Write(header);
        return file;
    }

    /// <summary>Writes the RIFF and data sizes for what the file now holds, and flushes it.</summary>
    internal static void Finish(FileStream file)
    {
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(size, (int)file.Length - 8);
        file.Position = 4;
        file.Write(size);
        BinaryPrimitives.WriteInt32LittleEndian(size, (int)file.Length - HeaderBytes);
        file.Position = 40;
        file.Write(size);
        file.Flush();
    }
}
