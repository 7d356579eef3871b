/*
 * Checks how GameRunner turns a preset and detected hardware into ini values, launch plans and
 * recommendations. The fake installs hold only the ini and, optionally, the two DLSS libraries.
 * SyncPresetToIni writes the file, while ApplyPresetToIni edits an in-memory IniSettings that the
 * test reads back directly.
 */
using XC2.Core;

namespace XC2.Tests;

public class PresetTests
{
    /// <summary>
    /// rtx picks an NVIDIA or an AMD card; diskOk false lowers the disk figures so that a low-disk
    /// warning appears.
    /// </summary>
    private static HardwareInfo Hw(bool rtx = false, double vram = 12, int w = 2560, int h = 1440, int hz = 144, bool diskOk = true) =>
        new(rtx ? "NVIDIA GeForce RTX 4070" : "AMD Radeon RX 7700", rtx ? "NVIDIA" : "AMD", vram, rtx, w, h, hz,
            diskOk ? 100 : 5, "D:", diskOk ? 100 : 3, diskOk);

    private static InstallStatus FakeInstall(bool dlss)
    {
        var dir = TestEnvironment.NewDir("preset");
        // Library files are written empty; only the ini has content, starting with upscale=auto.
        foreach (var f in dlss ? new[] { "xenoblade2.ini", "nvngx_dlss.dll", "snx_dlss.dll" } : new[] { "xenoblade2.ini" })
            File.WriteAllText(Path.Combine(dir, f), f == "xenoblade2.ini" ? "[Graphics]\nupscale=auto\n" : "");
        return GameInstall.Inspect(dir, dir);
    }

    [Fact]
    public void DlssPresetFallsBackToFsrWithoutRtxAndThePlanCarriesTheNativeSizes()
    {
        var config = new LauncherConfig { Preset = "120_4k_dlss_qual" };
        var withDlss = FakeInstall(dlss: true);

        // Without an RTX card the DLSS preset falls back to fsr3_quality, while its resolution and
        // frame limits still apply.
        GameRunner.SyncPresetToIni(withDlss, config, Hw(rtx: false));
        var ini = IniSettings.Load(withDlss.IniPath);
        Assert.Equal("fsr3_quality", ini.Get("Graphics", "upscale"));
        Assert.Equal("2.5", ini.Get("Graphics", "resolution"));
        Assert.Equal("120", ini.Get("Performance", "fps_limit"));
        Assert.Equal("120", ini.Get("Debug", "vi_refresh"));

        GameRunner.SyncPresetToIni(withDlss, config, Hw(rtx: true));
        Assert.Equal("dlss_quality", IniSettings.Load(withDlss.IniPath).Get("Graphics", "upscale"));
        // A null HardwareInfo is treated like a card without RTX.
        GameRunner.SyncPresetToIni(withDlss, config, null); // hardware not detected yet
        Assert.Equal("fsr3_quality", IniSettings.Load(withDlss.IniPath).Get("Graphics", "upscale"));

        var noDlss = FakeInstall(dlss: false);
        // An RTX card alone is not enough: without the DLSS libraries the upscaler is still FSR.
        GameRunner.SyncPresetToIni(noDlss, config, Hw(rtx: true));
        Assert.Equal("fsr3_quality", IniSettings.Load(noDlss.IniPath).Get("Graphics", "upscale"));

        var plan = GameRunner.BuildPlan(withDlss, config, Hw());
        Assert.Equal(withDlss.ExePath, plan.ExePath);
        // 4K presets list 3840x2160 and 3072x1728 in SNX_VK_NATIVE_SIZES; the 1080 preset sets no
        // environment variables at all.
        Assert.Equal("3840x2160,3072x1728", plan.EnvVars["SNX_VK_NATIVE_SIZES"]);
        Assert.Equal("3840x2160,3072x1728", GameRunner.BuildPlan(withDlss, new LauncherConfig { Preset = "60_4k_dlaa" }, Hw()).EnvVars["SNX_VK_NATIVE_SIZES"]);
        Assert.Empty(GameRunner.BuildPlan(withDlss, new LauncherConfig { Preset = "60_1080_dlaa" }, Hw()).EnvVars);
    }

    [Fact]
    public void CustomFpsIsClampedAndLeavingOriginalClearsItsMipBias()
    {
        var install = FakeInstall(dlss: false);
        var ini = IniSettings.Load(install.IniPath);

        // 500 fps is clamped to 240 for both keys; 0 passes through to fps_limit while vi_refresh
        // stays 240.
        GameRunner.ApplyPresetToIni(ini, install, new LauncherConfig { Preset = "custom", CustomXc2Fps = 500 }, Hw());
        Assert.Equal(("240", "240"), (ini.Get("Performance", "fps_limit"), ini.Get("Debug", "vi_refresh")));
        GameRunner.ApplyPresetToIni(ini, install, new LauncherConfig { Preset = "custom", CustomXc2Fps = 0 }, Hw());
        Assert.Equal(("0", "240"), (ini.Get("Performance", "fps_limit"), ini.Get("Debug", "vi_refresh")));

        GameRunner.ApplyPresetToIni(ini, install, new LauncherConfig { Preset = "original" }, Hw());
        Assert.Equal("0", ini.Get("Graphics", "upscale_mip_bias"));
        // The last argument names the previous preset, and leaving original resets
        // upscale_mip_bias from 0 to auto. Hw() has no RTX, so DLAA becomes fsr3_native.
        GameRunner.ApplyPresetToIni(ini, install, new LauncherConfig { Preset = "60_1080_dlaa" }, Hw(), "original");
        Assert.Equal("auto", ini.Get("Graphics", "upscale_mip_bias"));
        Assert.Equal(("1.875", "fsr3_native", "60", "60"),
            (ini.Get("Graphics", "resolution"), ini.Get("Graphics", "upscale"), ini.Get("Performance", "fps_limit"), ini.Get("Debug", "vi_refresh")));
    }

    [Fact]
    public void RecommendationPicksATierByVramAndScreenAndWarnsOnLowDisk()
    {
        var install = FakeInstall(dlss: true);

        // RTX with 12 GB at 2560x1440 and 144 Hz gets the high tier with DLSS.
        var high = GameRunner.RecommendPreset(Hw(rtx: true), install);
        Assert.Equal(("120_1440_dlaa", "Alto Desempenho", "NVIDIA DLSS 4.5 / DLAA"), (high.RecommendedPresetId, high.TierLabel, high.UpscalerLabel));
        Assert.Null(high.DiskWarning);

        // A 4K 60 Hz AMD card gets the 4K 60 preset with the FSR label, even though the install
        // has the DLSS libraries.
        var fourK = GameRunner.RecommendPreset(Hw(w: 3840, h: 2160, hz: 60), install);
        Assert.Equal(("60_4k_dlaa", "AMD FSR 3.1 (automático)"), (fourK.RecommendedPresetId, fourK.UpscalerLabel));

        // 6 GB of VRAM drops to the entry tier, and the low disk adds a warning naming 20 GiB.
        var light = GameRunner.RecommendPreset(Hw(vram: 6, diskOk: false), install);
        Assert.Equal(("60_1080_dlaa", "Entrada / 60 FPS"), (light.RecommendedPresetId, light.TierLabel));
        Assert.Contains("20 GiB", light.DiskWarning);

        // 8 GB at 1920x1080 lands in the balanced tier.
        var mid = GameRunner.RecommendPreset(Hw(vram: 8, w: 1920, h: 1080), install);
        Assert.Equal(("120_1080_dlaa", "Equilibrado"), (mid.RecommendedPresetId, mid.TierLabel));
    }
}
