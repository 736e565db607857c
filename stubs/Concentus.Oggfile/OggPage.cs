// Stand-in for the Ogg framing used by Concentus.Oggfile: page writer/reader per RFC 3533 with the Ogg CRC-32.
using System.Buffers.Binary;

namespace Concentus.Oggfile;

internal static class OggPage
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        uint r = (uint)i << 24;
        for (int k = 0; k < 8; k++) r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
        return r;
    }).ToArray();

    public const byte Continued = 1, Bos = 2, Eos = 4;

    /// <summary>Writes one page holding whole packets (each must fit the 255-lacing-value limit together).</summary>
    public static void Write(Stream output, byte flags, long granule, uint serial, uint sequence, IReadOnlyList<byte[]> packets)
    {
        var lacing = new List<byte>();
        foreach (var p in packets)
        {
            for (int n = p.Length; n >= 255; n -= 255) lacing.Add(255);
            lacing.Add((byte)(p.Length % 255));
        }
        var page = new byte[27 + lacing.Count + packets.Sum(p => p.Length)];
        "OggS"u8.CopyTo(page);
        page[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), serial);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), sequence);
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        int pos = 27 + lacing.Count;
        foreach (var p in packets) { p.CopyTo(page, pos); pos += p.Length; }
        uint crc = 0;
        foreach (var b in page) crc = (crc << 8) ^ CrcTable[(crc >> 24) ^ b];
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), crc);
        output.Write(page);
    }

    public static int LacingCount(int packetLength) => packetLength / 255 + 1;

    /// <summary>Reads the next page header and body; null at end of stream.</summary>
    public static (byte Flags, long Granule, byte[] Lacing, byte[] Body)? Read(Stream input)
    {
        var header = new byte[27];
        if (input.ReadAtLeast(header, 27, false) < 27 || !header.AsSpan(0, 4).SequenceEqual("OggS"u8)) return null;
        var lacing = new byte[header[26]];
        input.ReadExactly(lacing);
        var body = new byte[lacing.Sum(l => l)];
        input.ReadExactly(body);
        return (header[5], BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6)), lacing, body);
    }
}
