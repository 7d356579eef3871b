namespace XC2.Core;

/// <summary>The launcher's own log: one timestamped line per event, safe from any thread, never throws.</summary>
public static class LauncherLog
{
    private static readonly object Gate = new();
    private static string? logDir;

    /// <summary>
    /// Until Init runs, writes go to LauncherPaths.DataDir.
    /// </summary>
    public static string LogPath => Path.Combine(logDir ?? LauncherPaths.DataDir, "launcher.log");

    public static void Init(string? dir)
    {
        lock (Gate)
        {
            logDir = dir ?? LauncherPaths.DataDir;
            try { Directory.CreateDirectory(logDir); } catch { /* logging must never take the launcher down */ }
        }
    }

    public static void Write(string line)
    {
        try
        {
            // The lock serializes appends within this process, so concurrent lines never
            // interleave. Any exception is swallowed below.
            lock (Gate)
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the launcher down */ }
    }
}
