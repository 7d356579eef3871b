using System.Buffers.Binary;

namespace XC2.Core;

public sealed partial class GameArtwork
{
    /// <summary>Writes one PNG chunk: big-endian length, type, data and the CRC-32 of type + data.</summary>
    private static void WritePngChunk(Stream s, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        s.Write(type);
        s.Write(data);

        // Standard PNG CRC-32: start from all ones, run over the type and then the data, and
        // invert the result at the end.
        uint crc = 0xFFFFFFFFu;
        foreach (var b in type) crc = PngCrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in data) crc = PngCrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc ^ 0xFFFFFFFFu);
        s.Write(word);
    }
}
