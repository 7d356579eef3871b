/*
 * Checks that GameAudio lists BGM tracks with tags, duration and loop points read from Ogg Vorbis
 * headers, and that Content serves BGM and sound effects from it. Ogg builds a minimal three-page
 * stream and Page frames packets with Ogg lacing. An invalid file and a bare WAV header cover the
 * other cases.
 */
using System.Buffers.Binary;
using System.Text;
using XC2.Core;
using XC2.Launcher;

namespace XC2.Tests;

public class AudioTests
{
    [Fact]
    public void ACraftedOggListsWithTitleDurationAndLoopAndIsServedFromTheCache()
    {
        var romfs = TestEnvironment.NewDir("romfs");
        var bgm = Directory.CreateDirectory(Path.Combine(romfs, "sound", "bgm")).FullName;
        var se = Directory.CreateDirectory(Path.Combine(romfs, "sound", "se")).FullName;
        // A long vendor string makes the comment packet span several lacing segments.
        var ogg = Ogg(48000, 48000L * 95, new string('v', 300), "TITLE=Argentum", "ALBUM=Trade Guild", "LOOPSTART=96000", "LOOPLENGTH=4320000");
        // A file name that is not a clean id is listed and served under its sanitized id.
        File.WriteAllBytes(Path.Combine(bgm, "M-01.ogg"), ogg);
        File.WriteAllBytes(Path.Combine(bgm, "m00.ogg"), Ogg(44100, 44100L * 10, "enc"));
        File.WriteAllBytes(Path.Combine(bgm, "m02.ogg"), "not an ogg file"u8.ToArray());
        var wav = "RIFF\0\0\0\0WAVEfmt "u8.ToArray();
        File.WriteAllBytes(Path.Combine(se, "click.wav"), wav);
        var audio = new GameAudio(romfs, TestEnvironment.NewDir("media"));

        var tracks = audio.ListBgmTracks();

        // Ids come back sorted, with M-01.ogg listed as m01.
        Assert.Equal(["m00", "m01", "m02"], tracks.Select(t => t.Id));
        Assert.Equal(new BgmTrackInfo("m00", "m00.ogg", "m00", "", 10, 0, 10, true), tracks[0]);
        // From the crafted tags: 48000 × 95 samples at 48000 Hz is 95 s, LOOPSTART 96000 is 2 s,
        // and (96000 + 4320000) / 48000 = 92 s. The m00 track has no loop tags, so its values are
        // 0 and its full 10 s.
        Assert.Equal(new BgmTrackInfo("m01", "M-01.ogg", "Argentum", "Trade Guild", 95, 2, 92, true), tracks[1]);
        Assert.False(tracks[2].Available);

        var content = new Content { BgmProvider = id => audio.GetBgmOgg(id), SfxProvider = id => audio.GetSfxWav(id) };
        var served = content.Get("/media/bgm/m01.ogg")!.Value;
        Assert.Equal("audio/ogg", served.Mime);
        Assert.Equal(ogg, served.Data);
        // Getting the same bytes after the source is deleted shows that the first request was
        // cached.
        File.Delete(Path.Combine(bgm, "M-01.ogg"));
        Assert.Equal(ogg, content.Get("/media/bgm/m01.ogg")!.Value.Data);
        var sfx = content.Get("/media/sfx/click.wav")!.Value;
        Assert.Equal("audio/wav", sfx.Mime);
        Assert.Equal(wav, sfx.Data);
        Assert.Null(content.Get("/media/bgm/m99.ogg"));
    }

    /// <summary>Three Ogg pages: identification header, comment + setup headers, one audio packet at the end granule.</summary>
    private static byte[] Ogg(int rate, long samples, string vendor, params string[] comments)
    {
        // The identification packet holds type 1, the codec name, a channel count of 2 at offset
        // 11 and the sample rate at offset 12; the other fields stay zero.
        var id = new byte[30];
        id[0] = 1;
        "vorbis"u8.CopyTo(id.AsSpan(1));
        id[11] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(id.AsSpan(12), rate);
        var c = new List<byte> { 3 };
        c.AddRange("vorbis"u8.ToArray());
        void Text(string s) { var b = Encoding.UTF8.GetBytes(s); c.AddRange(BitConverter.GetBytes(b.Length)); c.AddRange(b); }
        Text(vendor);
        c.AddRange(BitConverter.GetBytes(comments.Length));
        foreach (var s in comments) Text(s);
        // Framing bit that closes the comment header.
        c.Add(1);
        // Page flags 2 and 4 mark the first and last page. The second page also carries a minimal
        // setup packet, and the last page's granule is the total sample count.
        return [.. Page(2, 0, id), .. Page(0, 0, c.ToArray(), [5, .. "vorbis"u8]), .. Page(4, samples, new byte[600])];
    }

    private static byte[] Page(byte flags, long granule, params byte[][] packets)
    {
        var lacing = new List<byte>();
        foreach (var p in packets)
            for (int n = p.Length; ; n -= 255) { lacing.Add((byte)Math.Min(n, 255)); if (n < 255) break; }
        var head = new byte[27];
        "OggS"u8.CopyTo(head);
        head[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(6), granule);
        // Serial number, sequence and checksum stay zero; byte 26 holds the segment count.
        head[26] = (byte)lacing.Count;
        return [.. head, .. lacing, .. packets.SelectMany(p => p)];
    }
}
