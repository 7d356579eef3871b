/*
 * Checks that IniSettings edits keep comments, blank lines and key order, write CRLF lines and
 * leave no temp files. It also checks that LauncherConfig saves camelCase JSON and falls back to
 * defaults for a broken or missing file.
 */
using XC2.Core;

namespace XC2.Tests;

public class SettingsTests
{
    [Fact]
    public void IniEditsKeepCommentsAndOrder()
    {
        var path = Path.Combine(TestEnvironment.NewDir("ini"), "xenoblade2.ini");
        File.WriteAllText(path, "; XC2 settings\n[Display]\ndocked = 1\n; pack\nresource_pack=default\n\n[Graphics]\n# upscaler\nupscale = auto\n");

        var ini = IniSettings.Load(path);
        // Section and key match regardless of case, so this updates the existing upscale line. The
        // edited line is written without spaces, while untouched lines keep theirs.
        ini.Set("graphics", "UPSCALE", "fsr3_quality");
        // A new key goes at the end of its section, before the blank line; a new section goes at
        // the end of the file, after a blank line.
        ini.Set("Display", "window_mode", "borderless");
        ini.Set("Audio", "volume", "80");
        ini.SaveAtomic();

        Assert.Equal(
            "; XC2 settings\r\n[Display]\r\ndocked = 1\r\n; pack\r\nresource_pack=default\r\nwindow_mode=borderless\r\n\r\n" +
            "[Graphics]\r\n# upscaler\r\nupscale=fsr3_quality\r\n\r\n[Audio]\r\nvolume=80\r\n",
            File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp.*"));

        var map = IniSettings.Load(path).ToFlatMap();
        // Five keys in all, each named Section.key: docked, resource_pack, window_mode, upscale
        // and volume.
        Assert.Equal(5, map.Count);
        Assert.Equal("1", map["Display.docked"]);
        Assert.Equal("fsr3_quality", map["Graphics.upscale"]);
        Assert.Equal("80", map["Audio.volume"]);
        Assert.Equal("x", IniSettings.Load(path).Get("Graphics", "missing", "x"));

        // With duplicate keys, Get must return the value Set just wrote.
        File.WriteAllText(path, "[Display]\nlanguage=1\nlanguage=2\n");
        ini = IniSettings.Load(path);
        ini.Set("Display", "language", "17");
        Assert.Equal("17", ini.Get("Display", "language"));
    }

    [Fact]
    public void ConfigRoundTripsAsCamelCaseJsonAndABrokenFileGivesDefaults()
    {
        // The sub folder does not exist yet, so Save must create it.
        var path = Path.Combine(TestEnvironment.NewDir("config"), "sub", "launcher.json");
        var config = new LauncherConfig { InstallPath = @"D:\Games\XC2", Preset = "60_4k_dlaa", CustomXc2Fps = 0, OnboardingCompleted = true, AccentTheme = "mythra" };

        config.Save(path);

        var json = File.ReadAllText(path);
        Assert.Contains("\"installPath\"", json);
        Assert.Contains("\"onboardingCompleted\": true", json);
        var back = LauncherConfig.Load(path);
        Assert.Equal((@"D:\Games\XC2", "60_4k_dlaa", 0, true, "mythra"), (back.InstallPath, back.Preset, back.CustomXc2Fps, back.OnboardingCompleted, back.AccentTheme));

        File.WriteAllText(path, "{ not json");
        // Unparseable JSON yields the default preset 120_1440_dlaa.
        Assert.Equal("120_1440_dlaa", LauncherConfig.Load(path).Preset);
        Assert.Null(LauncherConfig.Load(path + ".missing").InstallPath);
    }
}
