/*
 * Builds a crafted install, zips a Switch 2 Unburger pack and runs ArhOverlayBuilder on it, then
 * reads the base and pack arh files back through Arh1Index. The pack arh keeps every file id and
 * points replaced files past the end of the base ard into bf2.ard.append. Other entries stay as
 * they were, and Switch 1 packs are refused.
 */
using System.IO.Compression;
using System.Text;
using XC2.Core;

namespace XC2.Tests;

public class OverlayTests
{
    [Fact]
    public void AnUnburgerSwitch2ZipBuildsAnArhThatPointsIntoTheAppend()
    {
        // b.bdat is stored as xbc1, so the checks below show that a replaced entry is written
        // uncompressed (Expanded and Flags 0).
        var install = Crafted.Install(
            new ArchiveFile("/bdat/jp/common/a.bdat", Encoding.ASCII.GetBytes("old a")),
            new ArchiveFile("/bdat/jp/common/b.bdat", Encoding.ASCII.GetBytes("old b"), Xbc1: true),
            new ArchiveFile("/menu/image/keep.wilay", Encoding.ASCII.GetBytes("menu")));
        // Entries under romfs/ub/common replace /bdat/jp/common in the base; unknown.bdat has no
        // base entry, so ReplacedFiles is 2.
        var zipPath = Crafted.Zip(Path.Combine(TestEnvironment.NewDir("zip"), "Xenoblade-2-Unburger-Switch2-v2.zip"),
            ("romfs/ub/common/a.bdat", Encoding.ASCII.GetBytes("new a, longer")),
            ("romfs/ub/common/b.bdat", Encoding.ASCII.GetBytes("new b")),
            ("romfs/ub/common/unknown.bdat", [1, 2, 3]));

        using var zip = ZipFile.OpenRead(zipPath);
        var spec = ArhOverlayBuilder.DetectFromZip(zip, Path.GetFileName(zipPath));
        var result = ArhOverlayBuilder.BuildFromZip(install, zip, spec!);

        Assert.Equal(("en-unburger", 2), (result.PackId, result.ReplacedFiles));
        var baseArh = new Arh1Index(Path.Combine(install.RomfsDir, "bf2.arh"));
        var packArh = new Arh1Index(Path.Combine(result.PackDir, "romfs", "bf2.arh"));
        var baseArdSize = new FileInfo(Path.Combine(install.RomfsDir, "bf2.ard")).Length;
        var append = File.ReadAllBytes(Path.Combine(result.PackDir, "romfs", "bf2.ard.append"));
        foreach (var (path, text) in new[] { ("/bdat/jp/common/a.bdat", "new a, longer"), ("/bdat/jp/common/b.bdat", "new b") })
        {
            var e = packArh.Lookup(path)!;
            Assert.Equal((baseArh.Lookup(path)!.Fid, 0u, 0u), (e.Fid, e.Expanded, e.Flags));
            // Offsets run across the base ard and then the append: an offset of baseArdSize + 16
            // reads the append from index 16.
            Assert.Equal(text, Encoding.ASCII.GetString(append, (int)((long)e.Offset - baseArdSize), (int)e.Size));
        }
        Assert.Equal(baseArh.Lookup("/menu/image/keep.wilay"), packArh.Lookup("/menu/image/keep.wilay"));
    }

    [Fact]
    public void ASwitch1PackIsRefused()
    {
        // A 64 KiB bdat whose declared header size equals the file size.
        var header = new byte[65536];
        header[0] = 50;        // 50 tables
        header[6] = 1;         // header size 0x10000 = the file size
        var dir = TestEnvironment.NewDir("zip");
        // One zip uses a romfs/bdat layout under a name without Switch2, the other holds the
        // crafted header; both must fail with a message naming Switch 1.
        foreach (var zipPath in new[]
                 {
                     Crafted.Zip(Path.Combine(dir, "Xenoblade-2-Unburger.zip"), ("romfs/bdat/jp/common/a.bdat", [1])),
                     Crafted.Zip(Path.Combine(dir, "traducao.zip"), ("romfs/bdat/gb/common_ms.bdat", header)),
                 })
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var ex = Assert.Throws<InvalidDataException>(() => ArhOverlayBuilder.DetectFromZip(zip, Path.GetFileName(zipPath)));
            Assert.Contains("Switch 1", ex.Message);
        }
    }
}
