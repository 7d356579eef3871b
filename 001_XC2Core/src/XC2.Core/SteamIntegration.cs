namespace XC2.Core;

// SCAFFOLD: replaced by the real implementation (issue 5).
public sealed record SteamAccount(string UserId, string PersonaName, string ShortcutsPath, string GridDir);

public static class SteamIntegration
{
    public static SteamAccount[] DiscoverAccounts(string? steamRoot = null) => throw new NotImplementedException();
    public static (uint AppId, int ArtCount) AddOrUpdateShortcut(string shortcutsPath, string gridDir, string exePath, string startDir,
        string? iconPath, string? artDir, string launchOptions, bool dryRun) => throw new NotImplementedException();
    public static bool RemoveShortcut(string shortcutsPath, bool dryRun) => throw new NotImplementedException();
    public static void CreateDesktopShortcut(string launcherExe, string? iconPath) => throw new NotImplementedException();
}
