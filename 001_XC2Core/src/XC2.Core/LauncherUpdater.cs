namespace XC2.Core;

// SCAFFOLD: replaced by the real implementation (issue 3).
public static class LauncherUpdater
{
    public static string CurrentVersion => throw new NotImplementedException();
    public static string ReleasesPageUrl(string owner, string repo) => throw new NotImplementedException();
    public static Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct, string? apiUrlOverride = null, HttpMessageHandler? handler = null) => throw new NotImplementedException();
    public static Task<UpdateApplyResult> DownloadAndApplyAsync(UpdateCheckResult release, string projectRoot, string installDir, string? processPath,
        Action<UpdateProgress> onProgress, CancellationToken ct, HttpMessageHandler? handler = null) => throw new NotImplementedException();
    public static void RecoverInterruptedUpdate(string root) => throw new NotImplementedException();
    public static void CleanupPreviousBinary(string? processPath) => throw new NotImplementedException();
    public static void WaitForPreviousProcess(int pid, int timeoutMs) => throw new NotImplementedException();
    public static (int removed, int copied) SyncBundledRuntimeIfOutdated(string projectRoot, string installDir, Func<string, Stream?> openBundled) => throw new NotImplementedException();
}
