/*
 * Checks that ShaderCatalogBuilder gathers shaders from plain archive entries, Xbc1-compressed
 * entries and loose romfs files into one deduplicated .snxs catalog. It also checks that the build
 * clears the old precompile stamp and reports progress, and that an install without shaders is
 * refused.
 */
using XC2.Core;

namespace XC2.Tests;

public class ShaderCatalogTests
{
    /// <summary>
    /// A seeded Random makes each code blob identical on every run.
    /// </summary>
    private static byte[] Code(int length, int seed)
    {
        var code = new byte[length];
        new Random(seed).NextBytes(code);
        return code;
    }

    [Fact]
    public async Task ArchiveAndLooseContainersYieldACatalogThatInspectCounts()
    {
        byte[] c1 = Code(128, 1), c2 = Code(160, 2), c3 = Code(200, 3);
        var install = Crafted.Install(
            new ArchiveFile("/shader/a.wishp", Crafted.ShaderContainer((1, c1), (1, c2))),
            new ArchiveFile("/model/b.wismt", Crafted.ShaderContainer((1, c2), (5, c3)), Xbc1: true));
        var dataDir = Path.Combine(install.InstallDir, "xenoblade2_data");
        Directory.CreateDirectory(Path.Combine(install.RomfsDir, "chr"));
        // A loose romfs file wrapped in Xbc1, adding the key (0, c3).
        File.WriteAllBytes(Path.Combine(install.RomfsDir, "chr", "c.wismt"), Crafted.Xbc1(Crafted.ShaderContainer((0, c3), (1, c2))));
        var outPath = Path.Combine(install.ShaderCacheDir, "xc2_shaders.snxs");
        Directory.CreateDirectory(install.ShaderCacheDir);
        // A stale stamp that the build is expected to delete.
        File.WriteAllText(Path.Combine(install.ShaderCacheDir, "vk_precompile.stamp"), "old");
        var progress = new List<ShaderCatalogProgress>();

        var result = await ShaderCatalogBuilder.BuildAsync(dataDir, outPath, progress.Add, CancellationToken.None);

        Assert.Equal(4, result.UniqueShaders); // each source adds one; (1, c2) is in all three, c3 under two stages
        Assert.Equal(4, GameInstall.Inspect(install.InstallDir, install.ProjectRoot).ShaderCatalogCount);
        var snxs = File.ReadAllBytes(outPath);
        // A 16-byte header, four 32-byte record headers and the code: 16 + 128 + 688 = 832 bytes.
        Assert.Equal(16 + 4 * 32 + 128 + 160 + 200 + 200, snxs.Length);
        Assert.Equal(c3, snxs[48..248]); // sorted by key: (0, c3) first, its code after the 32-byte record header
        Assert.False(File.Exists(Path.Combine(install.ShaderCacheDir, "vk_precompile.stamp")));
        Assert.All(progress, p => Assert.Equal(4, p.StageCount));
        Assert.True(progress[^1].IsDone);
    }

    [Fact]
    public async Task AnInstallWithoutShadersIsRefused()
    {
        var install = Crafted.Install(new ArchiveFile("/menu/image/a.wilay", Crafted.Wilay(1, 2, 3)));
        var outPath = Path.Combine(install.ShaderCacheDir, "xc2_shaders.snxs");

        // Null progress is accepted, and the failed build must leave no output file behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => ShaderCatalogBuilder.BuildAsync(
            Path.Combine(install.InstallDir, "xenoblade2_data"), outPath, null, CancellationToken.None));
        Assert.False(File.Exists(outPath));
    }
}
