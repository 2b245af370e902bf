/*
 * Lays out a WaveFormatEx followed by a sample field, channel mask and subformat GUID, with no
 * padding between fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenralix.Audio;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WaveFormatExtensible
{
    public WaveFormatEx Format;
    public ushort SamplesUnion;
    public uint ChannelMask;
    public Guid SubFormat;
}
