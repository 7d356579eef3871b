/*
 * Starts the launcher and exits with 0 on a normal run or a handoff, 4 on a failed update recovery
 * and 3 when WebView2 is missing. It first waits for a previous process when started after an
 * update. A named mutex keeps a single instance, and a second instance brings the existing window
 * forward instead. After recovery and the runtime check, it builds Content, WinHost and Backend,
 * connects window messages to the backend and runs the window.
 */
global using System.Diagnostics;
using System.Runtime.InteropServices;
using XC2.Core;
using XC2.Launcher.Host;

namespace XC2.Launcher;

/// <summary>Launcher entry point: locates the game root, reads config, and opens the WebView2 shell.</summary>
internal static class Program
{
    /// <summary>
    /// Runs the main thread in a single-threaded apartment, which COM-based UI hosting such as
    /// WebView2 expects.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        LauncherLog.Init(null);
        bool dev = args.Any(a => a.Equals("--dev", StringComparison.OrdinalIgnoreCase));
        // Any non-blank value lets an extra instance start even while the mutex is held.
        bool allowScreenshotMultiInstance = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("XC2_LAUNCHER_SHOT"));
        int updatedFrom = ParseIntArg(args, "--updated-from");
        string? updatedVersion = ParseStringArg(args, "--updated-version");
        // This happens before the mutex is created, so the previous instance has a chance to exit
        // and release it first.
        if (updatedFrom > 0)
            LauncherUpdater.WaitForPreviousProcess(updatedFrom, 6000);

        // The using declaration holds the mutex until Main returns. The "Local\" prefix limits it
        // to the current session.
        using var singleInstance = new Mutex(true, @"Local\XC2PCEditionLauncherSingleInstance", out bool runsFirstInstance);
        if (!runsFirstInstance && !allowScreenshotMultiInstance)
        {
            // A repeat launch counts as success once the existing window is focused.
            FocusExistingLauncher();
            return 0;
        }

        var root = GameInstall.FindProjectRoot(null);

        try
        {
            LauncherUpdater.RecoverInterruptedUpdate(root);
            LauncherUpdater.CleanupPreviousBinary(Environment.ProcessPath);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("update recovery: " + ex.Message);
            // Type 0x10 shows the message box with the error icon.
            MessageBoxW(IntPtr.Zero, ex.Message, "Recuperação da atualização", 0x10);
            return 4;
        }

        if (WinHost.RuntimeVersion() is null)
        {
            const string text =
                "Microsoft Edge WebView2 Runtime não foi encontrado neste PC.\n" +
                "Instale o WebView2 Runtime da Microsoft para abrir o Launcher.";
            MessageBoxW(IntPtr.Zero, text, "Xenoblade Chronicles 2 · PC Edition", 0x10);
            return 3;
        }

        var cfg = LauncherConfig.Load(null);
        var content = new Content();
        var win = new WinHost(content, LauncherPaths.WebViewDataDir, dev, 1280, 800);
        var backend = new Backend(win, content, root, cfg, updatedVersion);
        // The handler is attached before Run so the backend receives every message from the page.
        win.Message += backend.OnMessage;
        LauncherLog.Write($"startup: v{LauncherUpdater.CurrentVersion}, root={root}, webview2={WinHost.RuntimeVersion()}");
        win.Run();
        return 0;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowW(string cls, string? title);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int cmd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);

    private static int ParseIntArg(string[] args, string flag)
    {
        // The loop stops one short of the end because a flag needs a following value. The first
        // pair that parses wins, so "--updated-from abc --updated-from 12" gives 12. With no match
        // the result is 0, which skips the update wait.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase) && int.TryParse(args[i + 1], out int value))
                return value;
        return 0;
    }

    private static string? ParseStringArg(string[] args, string flag)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[i + 1]))
                return args[i + 1];
        return null;
    }

    private static void FocusExistingLauncher()
    {
        // When no window with this class name exists, the method does nothing.
        var hwnd = FindWindowW("XC2PCLauncherWindow", null);
        if (hwnd == IntPtr.Zero) return;
        // Only a minimized window is restored; otherwise it is just brought to the foreground.
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9); // SW_RESTORE
        SetForegroundWindow(hwnd);
    }
}
