/*
 * Checks that archive textures come out of GameArtwork, through Content, as valid PNGs. A crafted
 * install holds two .wilay files, one of them Xbc1-wrapped. ReadPng walks each PNG's chunks,
 * checks every chunk's CRC-32, inflates the IDAT data and undoes the Sub filter on one row to read
 * its middle pixel.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using XC2.Core;
using XC2.Launcher;

namespace XC2.Tests;

public class ArtworkTests
{
    [Fact]
    public void ArchiveTexturesAreServedAsPngsWithValidChunks()
    {
        var install = Crafted.Install(
            new ArchiveFile("/menu/image/mnu094_rootmenu_base.wilay", Crafted.Wilay(200, 40, 10)),
            new ArchiveFile("/menu/image/mnu094_rootmenu_crystal.wilay", Crafted.Wilay(20, 90, 250), Xbc1: true));
        var artwork = new GameArtwork(install.RomfsDir, TestEnvironment.NewDir("media"));
        var content = new Content { ArtProvider = k => artwork.GetArtPng(k), IconProvider = n => artwork.GetIconPng(n) };

        var art = content.Get("/media/art/hex_bar.png");
        var icon = content.Get("/media/icon/cristal.png");

        Assert.Equal("image/png", art?.Mime);
        // The expected colours are the crafted RGB values in hex with full alpha: 200, 40, 10 give
        // C8 28 0A.
        Assert.Equal((8, 8, "C8280AFF"), ReadPng(art!.Value.Data, 0));
        Assert.Equal((128, 128, "145AFAFF"), ReadPng(icon!.Value.Data, 64));
        Assert.Null(content.Get("/media/art/not_a_key.png"));
    }

    /// <summary>Checks the signature and every chunk's CRC-32; returns the size and the middle pixel of row y (hex RGBA).</summary>
    private static (int W, int H, string Rgba) ReadPng(byte[] png, int y)
    {
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        var types = new List<string>();
        int w = 0, h = 0;
        var idat = new MemoryStream();
        // Each chunk spans 12 bytes plus its data: length, type, data and CRC.
        for (var at = 8; at < png.Length; at += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)))
        {
            var len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            // The CRC covers the type and the data, but not the length.
            Assert.Equal(Crc32(png.AsSpan(at + 4, 4 + len)), BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + len)));
            types.Add(Encoding.ASCII.GetString(png, at + 4, 4));
            if (types[^1] == "IHDR") (w, h) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 8)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 12)));
            if (types[^1] == "IDAT") idat.Write(png, at + 8, len);
        }
        // The exact list also rules out a PNG whose image data is split over several IDAT chunks.
        Assert.Equal(["IHDR", "IDAT", "IEND"], types);

        idat.Position = 0;
        var raw = new MemoryStream();
        new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
        // Each row is one filter byte followed by w × 4 RGBA bytes.
        var row = raw.ToArray().AsSpan(y * (1 + w * 4), 1 + w * 4).ToArray();
        Assert.Equal(1, row[0]); // Sub filter
        // Under the Sub filter each byte adds the byte one pixel (4 bytes) to its left, so
        // decoding starts at the second pixel's first byte, index 5. Byte addition wraps modulo
        // 256.
        for (var i = 5; i < row.Length; i++) row[i] += row[i - 4];
        // For w = 8 the middle pixel starts at 1 + 4 × 4 = 17.
        return (w, h, Convert.ToHexString(row, 1 + w / 2 * 4, 4));
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
