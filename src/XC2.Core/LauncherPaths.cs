namespace XC2.Core;

/// <summary>The launcher's per-user folders. Computed on each read, so they follow the environment.</summary>
public static class LauncherPaths
{
    /// <summary>
    /// Every property is recomputed on each read. None of them creates its folder; callers do that.
    /// </summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XC2PCEdition");
    public static string ConfigFile => Path.Combine(DataDir, "launcher.json");
    public static string MediaCacheDir => Path.Combine(DataDir, "media");
    public static string SaveBackupsDir => Path.Combine(DataDir, "save_backups");
    public static string WebViewDataDir => Path.Combine(DataDir, "WebView2");
}
