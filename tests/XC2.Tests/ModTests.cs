/*
 * Installs language packs through ModManager into a crafted install. It checks the files copied
 * into LocalizationDir and the resource_pack and language keys written to the ini. It also checks
 * that a zip with a path-escaping entry is refused and leaves no files behind.
 */
using XC2.Core;

namespace XC2.Tests;

public class ModTests
{
    [Fact]
    public void AZipPackInstallsAndActivatesWithItsLanguage()
    {
        var install = Crafted.Install(new ArchiveFile("/bdat/a.bdat", [1]));
        var zip = Crafted.Zip(Path.Combine(TestEnvironment.NewDir("zip"), "pt-br.zip"),
            ("romfs/bf2.arh", [1, 2]), ("romfs/bf2.ard.append", [3, 4, 5]));
        var mods = new ModManager(install);

        // The pack id comes from the zip name without .zip, and activating pt-br writes language
        // 17.
        var pack = mods.InstallDroppedPack(zip);
        mods.SetActiveResourcePack(pack.Id);

        Assert.Equal("pt-br", pack.Id);
        Assert.Equal(new byte[] { 3, 4, 5 }, File.ReadAllBytes(Path.Combine(install.LocalizationDir, "pt-br", "romfs", "bf2.ard.append")));
        var ini = IniSettings.Load(install.IniPath);
        Assert.Equal(("pt-br", "17"), (ini.Get("Display", "resource_pack"), ini.Get("Display", "language")));
        Assert.True(mods.Inspect().Packs.Single().IsActive);
        // Installing again from the pack's own folder must leave its files intact.
        mods.InstallDroppedPack(Path.Combine(install.LocalizationDir, "pt-br"));
        Assert.Equal(new byte[] { 3, 4, 5 }, File.ReadAllBytes(Path.Combine(install.LocalizationDir, "pt-br", "romfs", "bf2.ard.append")));

        // With a manifest.json, display_name and language replace the defaults.
        var custom = mods.InstallDroppedPack(Crafted.Zip(Path.Combine(TestEnvironment.NewDir("zip"), "custom.zip"),
            ("manifest.json", "{\"display_name\":\"Tradução X\",\"language\":5}"u8.ToArray()), ("romfs/bf2.arh", [1])));
        mods.SetActiveResourcePack(custom.Id);
        Assert.Equal(("Tradução X", 5), (custom.DisplayName, custom.LanguageId));
        Assert.Equal("5", IniSettings.Load(install.IniPath).Get("Display", "language"));

        // An empty id clears resource_pack and sets language to 1, although the install began with
        // 2.
        mods.SetActiveResourcePack("");
        ini = IniSettings.Load(install.IniPath);
        Assert.Equal(("", "1"), (ini.Get("Display", "resource_pack"), ini.Get("Display", "language")));
    }

    [Fact]
    public void AZipSlipEntryIsRefused()
    {
        var install = Crafted.Install(new ArchiveFile("/bdat/a.bdat", [1]));
        var zip = Crafted.Zip(Path.Combine(TestEnvironment.NewDir("zip"), "evil.zip"),
            ("romfs/bf2.arh", [1]), ("romfs/../../escape.txt", [2]));

        Assert.Throws<InvalidDataException>(() => new ModManager(install).InstallDroppedPack(zip));
        // Nothing was extracted outside the pack, and no partial evil folder remains.
        Assert.False(File.Exists(Path.Combine(install.LocalizationDir, "escape.txt")));
        Assert.False(Directory.Exists(Path.Combine(install.LocalizationDir, "evil")));
    }
}
