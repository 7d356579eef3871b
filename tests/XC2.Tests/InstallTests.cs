/*
 * Builds fake install folders from zero-filled files and checks what GameInstall finds in them:
 * readiness, mode label, addons, shader cache and short exe hash. It also checks which folder
 * ResolveInstallDir and DiscoverInstallDirs pick among the configured path, root/games and
 * root/work/test.
 */
using XC2.Core;

namespace XC2.Tests;

public class InstallTests
{
    /// <summary>
    /// Creates the parent folders and writes size zero bytes; size gives the addon files a length
    /// the test can check.
    /// </summary>
    private static void Touch(string path, int size = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
    }

    [Fact]
    public void AFakeInstallIsReadyToPlayWithNamedAddonsAndItsShaderCount()
    {
        var root = TestEnvironment.NewDir("install");
        var games = Path.Combine(root, "games");
        Touch(Path.Combine(games, "xenoblade2.exe"));
        Touch(Path.Combine(games, "xenoblade2_code.dll"));
        Touch(Path.Combine(games, "xenoblade2_data", "romfs", "bf2.ard"));
        // A known title id gets its name; the unknown one falls back to "Addon <id>" with category
        // DLC, and readme.txt is not listed at all.
        Touch(Path.Combine(games, "xenoblade2_data", "addons", "0100e95004039001.romfs"), 300);
        Touch(Path.Combine(games, "xenoblade2_data", "addons", "0100aaaa00000000.romfs"), 20);
        Touch(Path.Combine(games, "xenoblade2_data", "addons", "readme.txt"));
        // Catalog header: SNXS magic, 1 at offset 4 and 1234 at offset 8, the value expected in
        // ShaderCatalogCount.
        var header = new byte[16];
        "SNXS"u8.CopyTo(header);
        BitConverter.TryWriteBytes(header.AsSpan(4), 1);
        BitConverter.TryWriteBytes(header.AsSpan(8), 1234);
        // Two files end up in shader_cache, hence ShaderCacheFiles = 2.
        Touch(Path.Combine(games, "shader_cache", "x"));
        File.WriteAllBytes(Path.Combine(games, "shader_cache", "xc2_shaders.snxs"), header);

        var dir = GameInstall.ResolveInstallDir(new LauncherConfig(), root);
        var install = GameInstall.Inspect(dir, root, computeHashes: true);

        Assert.Equal(games, dir);
        Assert.True(install.IsReadyToPlay);
        Assert.Equal("Switch 2 Edition 3.0.1 · Produção (games)", install.ModeLabel);
        Assert.Equal(1234, install.ShaderCatalogCount);
        Assert.Equal(2, install.ShaderCacheFiles);
        Assert.Equal(12, install.ExeShortHash.Length);
        // Addons are expected in title-id order, so 0100aaaa… comes first.
        Assert.Collection(install.Addons,
            a => Assert.Equal(("0100aaaa00000000", "Addon 0100aaaa00000000", "DLC", 20L), (a.TitleId, a.DisplayName, a.Category, a.SizeBytes)),
            a => Assert.Equal(("0100e95004039001", "Torna — The Golden Country", 300L), (a.TitleId, a.DisplayName, a.SizeBytes)));

        // Without bf2.ard the same folder is no longer ready to play.
        File.Delete(Path.Combine(games, "xenoblade2_data", "romfs", "bf2.ard"));
        Assert.False(GameInstall.Inspect(dir, root).IsReadyToPlay);
    }

    [Fact]
    public void ResolvePrefersTheConfiguredInstallThenGamesThenWorkTest()
    {
        var root = TestEnvironment.NewDir("resolve");
        var games = Path.Combine(root, "games");
        var test = Path.Combine(root, "work", "test");
        // custom gets no exe until the end, so until then the configured path is passed over.
        var custom = TestEnvironment.NewDir("custom");
        var config = new LauncherConfig { InstallPath = custom };

        // Nothing anywhere: the default games folder.
        Assert.Empty(GameInstall.DiscoverInstallDirs(root));
        Assert.Equal(games, GameInstall.ResolveInstallDir(config, root));

        // Folders without the exe still count while no folder has one.
        Directory.CreateDirectory(games);
        Directory.CreateDirectory(test);
        Assert.Equal(new[] { games, test }, GameInstall.DiscoverInstallDirs(root));

        // A folder with the exe wins over one without.
        Touch(Path.Combine(test, "xenoblade2.exe"));
        Assert.Equal(new[] { test }, GameInstall.DiscoverInstallDirs(root));
        Assert.Equal(test, GameInstall.ResolveInstallDir(config, root));

        // The configured path is used only when it holds the exe.
        Touch(Path.Combine(custom, "xenoblade2.exe"));
        Assert.Equal(custom, GameInstall.ResolveInstallDir(config, root));
        Assert.Equal("Instalação Personalizada", GameInstall.Inspect(custom, root).ModeLabel);
    }
}
