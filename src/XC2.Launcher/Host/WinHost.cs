/*
 * Hosts a web UI inside a native Win32 window and runs that window's message loop. Run registers
 * and sizes a borderless window, starts WebView2 without waiting for it, and then pumps messages
 * until WM_QUIT. Any thread can hand work to the window thread through Invoke, which adds it to a
 * concurrent queue and posts WM_RUN. The installed SynchronizationContext sends await
 * continuations through that same queue, so WebView2 calls, pageReady and earlyMessages are used
 * only on the window thread. Asset requests to the virtual host are answered from Content, and
 * outgoing messages are held back until the page reports that it is ready.
 */
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using XC2.Core;

namespace XC2.Launcher.Host;

// Win32 host for the launcher's web UI: one WebView2 inside our own window whose title bar is HTML.
// Messages go both ways as web messages; UI and media assets are served from Content over the
// `https://app.xc2/` virtual host. Navigation is locked to that host; external links go to the
// default browser via the OS.
public sealed partial class WinHost
{
    public const string VirtualHost = "app.xc2";
    public string Origin => $"https://{VirtualHost}/";
    /// <summary>
    /// The second argument holds the file-system paths of any CoreWebView2File objects sent with
    /// the message, or an empty array.
    /// </summary>
    public event Action<string, string[]>? Message;     // web UI → us (with optional host-picked files)
    public event Action? Closing;

    private readonly Content content;
    private readonly string webViewDataDir;
    private readonly bool devTools;
    /// <summary>
    /// The design size in 96-DPI units; Run scales it to the system DPI and the monitor's work
    /// area.
    /// </summary>
    private readonly int baseWidth, baseHeight;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(nint value);
    [DllImport("user32.dll")] static extern uint GetDpiForSystem();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint CreateWindowEx(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool UpdateWindow(nint h);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG msg, nint h, uint min, uint max);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] static extern nint DefWindowProc(nint h, uint msg, nint wp, nint lp);
    [DllImport("user32.dll")] static extern bool PostMessage(nint h, uint msg, nint wp, nint lp);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")] static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(nint mon, ref MONITORINFO mi);
    [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint act, uint p, ref RECT r, uint winini);
    [DllImport("user32.dll")] static extern nint LoadCursor(nint inst, int id);
    [DllImport("user32.dll")] static extern nint LoadIcon(nint inst, nint id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBoxW(nint h, string text, string caption, uint type);
    [DllImport("gdi32.dll")] static extern nint CreateSolidBrush(uint bgr);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(nint h, ref MARGINS m);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint h, int attr, ref int val, int sz);

    private delegate nint WndProc(nint h, uint msg, nint wp, nint lp);
    /// <summary>
    /// This value is in the WM_APP range, so it cannot clash with system messages; WindowProc
    /// treats it as a signal to drain the queue.
    /// </summary>
    private const uint WM_RUN = 0x8001;
    private nint hwnd;
    private WndProc? proc;
    private CoreWebView2Environment? env;
    private CoreWebView2Controller? ctl;
    private CoreWebView2? web;
    /// <summary>
    /// Filled from any thread by Invoke and drained only on the window thread when WM_RUN arrives.
    /// </summary>
    private readonly ConcurrentQueue<Action> queue = new();

    public WinHost(Content content, string webViewDataDir, bool devTools, int width = 1280, int height = 800)
    {
        this.content = content; this.webViewDataDir = webViewDataDir; this.devTools = devTools;
        baseWidth = width; baseHeight = height;
    }

    public static string? RuntimeVersion()
    {
        // Returns null when no WebView2 runtime is found or the lookup throws.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null); } catch { return null; }
    }

    public void Run()
    {
        SetProcessDpiAwarenessContext(new nint(-4)); // per-monitor V2
        var hi = GetModuleHandle(null);
        // The struct marshals this delegate as a native function pointer, and the field keeps it
        // from being garbage-collected while the window is still alive.
        proc = WindowProc;                           // keep delegate alive for the native callback
        var wc = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(), style = 0x0003, lpfnWndProc = proc, hInstance = hi,
            hCursor = LoadCursor(0, 32512 /* IDC_ARROW */), hbrBackground = CreateSolidBrush(0x002E1409) /* #09142e */,
            lpszClassName = "XC2PCLauncherWindow", hIcon = LoadIcon(hi, 32512 /* IDI_APPLICATION */), hIconSm = LoadIcon(hi, 32512),
        };
        // The class must be registered before CreateWindowEx uses its name.
        RegisterClassEx(ref wc);

        // Size like a normal desktop app: the design frame at the system DPI, only shrunk (never
        // enlarged) when it would not fit the monitor's work area.
        uint dpi = GetDpiForSystem();
        RECT work = default; SystemParametersInfo(0x0030 /*SPI_GETWORKAREA*/, 0, ref work, 0);
        double scale = dpi / 96.0;
        double maxW = work.right - work.left, maxH = work.bottom - work.top;
        // Worked example: at 144 DPI the scale starts at 1.5. On a 1920x1040 work area, the width
        // limit is 1766.4/1280 = 1.38 and the height limit is 956.8/800 = 1.196, so the scale
        // becomes 1.196 and the window is 1530x956.
        scale = Math.Min(scale, Math.Min((maxW * 0.92) / baseWidth, (maxH * 0.92) / baseHeight));
        int ww = (int)(baseWidth * scale), wh = (int)(baseHeight * scale);
        // The cast applies before the division, so centring uses integer halves; in the example
        // above x = 195 and y = 42.
        int x = work.left + (int)(maxW - ww) / 2, y = work.top + (int)(maxH - wh) / 2;

        const uint WS_CAPTION = 0x00C00000, WS_MINIMIZEBOX = 0x00020000, WS_MAXIMIZEBOX = 0x00010000, WS_SYSMENU = 0x00080000;
        // The caption, system menu and min/max styles give native snapping and taskbar behaviour,
        // even though WM_NCCALCSIZE removes the drawn caption.
        hwnd = CreateWindowEx(0, wc.lpszClassName, "Xenoblade Chronicles 2 · PC Edition", WS_CAPTION | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU,
            x, y, ww, wh, 0, 0, hi, 0);

        // Frameless (title bar is our own HTML): WM_NCCALCSIZE hands the whole window to the client area,
        // and the extended DWM frame keeps the native shadow; corners are rounded by DWM.
        var m = new MARGINS { cyBottomHeight = 1 };
        DwmExtendFrameIntoClientArea(hwnd, ref m);
        int darkMode = 1; DwmSetWindowAttribute(hwnd, 20 /*DWMWA_USE_IMMERSIVE_DARK_MODE*/, ref darkMode, 4);
        int corners = 2; /* DWMWCP_ROUND */ DwmSetWindowAttribute(hwnd, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref corners, 4);

        SetWindowPos(hwnd, 0, 0, 0, 0, 0, 0x27); // SWP_FRAMECHANGED | NOMOVE|NOSIZE|NOZORDER
        // From here on, await continuations on this thread are routed through Invoke. This is why
        // StartWebViewAsync resumes on the window thread, and it needs hwnd to be set first.
        SynchronizationContext.SetSynchronizationContext(new WinSyncContext(this));

        // Not awaited: its continuations run only after the message loop below starts pumping
        // WM_RUN.
        _ = StartWebViewAsync();
        ShowWindow(hwnd, 5 /*SW_SHOW*/);
        UpdateWindow(hwnd);

        // GetMessage returns 0 on WM_QUIT, which WM_DESTROY posts, and -1 on error; either one
        // ends the loop.
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        // The controller is closed only after the loop ends; any failure is ignored because the
        // process is shutting down.
        try { ctl?.Close(); } catch { }
    }

    private async Task StartWebViewAsync()
    {
        try
        {
            // --autoplay-policy: lets the web UI start media without a user gesture.
            var wvOpts = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required " +
                "--disable-features=msSmartScreenProtection");
            // A null browser folder selects the installed runtime; user data such as cache and
            // storage goes under webViewDataDir.
            env = await CoreWebView2Environment.CreateAsync(null, webViewDataDir, wvOpts);
            ctl = await env.CreateCoreWebView2ControllerAsync(hwnd);
            ctl.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 0x09, 0x14, 0x2E); // same as the window brush
            // This is called once here because WM_SIZE messages that arrive before the controller
            // exists are ignored by Resize.
            Resize();
            web = ctl.CoreWebView2;
            var settings = web.Settings;
            // The single devTools flag turns developer tools, context menus and browser shortcut
            // keys on or off together.
            settings.AreDevToolsEnabled = devTools;
            settings.AreDefaultContextMenusEnabled = devTools;
            settings.AreBrowserAcceleratorKeysEnabled = devTools;
            settings.IsZoomControlEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            // The title bar (min/max/close) is HTML: let WebView2 honour the page's `app-region` CSS.
            settings.IsNonClientRegionSupportEnabled = true;

            // Every request to the virtual host, in any resource context, is intercepted and
            // served by OnWebResourceRequested.
            web.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.WebResourceRequested += OnWebResourceRequested;
            web.WebMessageReceived += OnWebMessageReceived;
            // Pages never get a second WebView window; window.open and target links go to
            // OpenExternalUrl instead.
            web.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternalUrl(e.Uri); };
            // Any navigation outside Origin is cancelled, so the view stays on the virtual host;
            // only http and https targets are then opened outside.
            web.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; OpenExternalUrl(e.Uri); } };
            web.ProcessFailed += (_, e) => LauncherLog.Write($"webview failed: {e.ProcessFailedKind}");

            // The variable is appended verbatim after index.html; when it is unset, the plain page
            // loads.
            var start = Environment.GetEnvironmentVariable("XC2_LAUNCHER_START") ?? "";
            web.Navigate(Origin + "ui/index.html" + start);
            ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("webview startup error: " + ex);
            MessageBoxW(hwnd, "Não foi possível iniciar a interface do Launcher (Microsoft Edge WebView2).\n\n" + ex.Message, "Xenoblade Chronicles 2 PC Edition", 0x10);
            // Without a web view the launcher has no UI, so the process exits with code 3 after
            // the user sees the message.
            Environment.Exit(3);
        }
    }

    /// <summary>
    /// async void, because this is an event handler; callers cannot await it, and exceptions in the
    /// non-media branch are not caught here.
    /// </summary>
    private async void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var path = new Uri(e.Request.Uri).AbsolutePath;
        // Non-media assets are read synchronously on the window thread, and the handler returns
        // before its first await.
        if (!path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase))
        {
            var asset = content.Get(path);
            e.Response = asset is { } local
                ? env!.CreateWebResourceResponse(new MemoryStream(local.Data), 200, "OK", $"Content-Type: {local.Mime}\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *")
                : env!.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
            return;
        }
        // The deferral keeps WebView2 waiting for a response while the media asset loads on the
        // thread pool; it must be completed in every path, hence the finally.
        var deferral = e.GetDeferral();
        try
        {
            // After the await, execution resumes on the window thread through WinSyncContext, so
            // env and e.Response are used from the thread that owns them.
            var asset = await Task.Run(() => content.Get(path));
            e.Response = asset is { } ok
                ? env!.CreateWebResourceResponse(new MemoryStream(ok.Data), 200, "OK", $"Content-Type: {ok.Mime}\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *")
                : env!.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
        }
        catch (Exception ex)
        {
            LauncherLog.Write($"resource {path}: {ex.Message}");
            // Setting a response can itself fail, for example after teardown, so that error is
            // swallowed.
            try { e.Response = env!.CreateWebResourceResponse(null, 500, "Error", "Cache-Control: no-store"); } catch { }
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Becomes true once the page sends its ready message; after that, Post delivers messages
    /// directly instead of buffering them.
    /// </summary>
    private bool pageReady;

    /// <summary>
    /// Messages posted before the page is ready are kept here in order; they are flushed on ready
    /// so the page does not miss early state.
    /// </summary>
    private readonly List<string> earlyMessages = new();

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        // Non-string messages throw from TryGetWebMessageAsString, so the raw JSON text is used
        // for them.
        try { json = e.TryGetWebMessageAsString(); } catch { json = e.WebMessageAsJson; }
        var files = new List<string>();
        try
        {
            if (e.AdditionalObjects is not null)
                foreach (var o in e.AdditionalObjects)
                    if (o is CoreWebView2File f) files.Add(f.Path);
        }
        catch { }
        // This is a plain substring test, so it matches only the exact form "t":"ready" with no
        // spaces; every ready message flushes the buffer and can start the capture again.
        if (json.Contains("\"t\":\"ready\""))
        {
            pageReady = true;
            foreach (var m in earlyMessages) web!.PostWebMessageAsString(m); earlyMessages.Clear();
            if (Environment.GetEnvironmentVariable("XC2_LAUNCHER_SHOT") is { Length: > 0 } shot)
                _ = CaptureShotsAsync(shot);
        }
        // Subscribers are called for ready messages too, after the buffer has been flushed.
        Message?.Invoke(json, files.ToArray());
    }

    // Dev: XC2_LAUNCHER_SHOT="path.png[|delayMs[|js executed before capture]]" ; several specs separated by ';'.
    // Visual verification only; the launcher closes afterwards.
    private async Task CaptureShotsAsync(string spec)
    {
        try
        {
            // Example: "a.png;b.png|500" captures a.png after the default 1400 ms and b.png after
            // 500 ms, with no script for either.
            foreach (var item in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split('|');
                var file = parts[0].Trim();
                int delayMs = parts.Length > 1 && int.TryParse(parts[1], out var d) ? d : 1400;
                var js = parts.Length > 2 ? parts[2] : null;
                // The script runs before the delay, giving the page time to show its effect before
                // the capture.
                if (!string.IsNullOrWhiteSpace(js)) await web!.ExecuteScriptAsync(js);
                await Task.Delay(delayMs);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                using var fs = File.Create(file);
                await web!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                LauncherLog.Write($"shot captured: {file}");
            }
        }
        catch (Exception ex) { LauncherLog.Write("shot error: " + ex); }
        // This runs whether the captures succeed or not, so the launcher always closes after a
        // capture run.
        Close();
    }

    /// <summary>
    /// This always goes through Invoke, so pageReady and earlyMessages are read and changed only on
    /// the window thread.
    /// </summary>
    public void Post(string json) => Invoke(() => { if (web is not null && pageReady) web.PostWebMessageAsString(json); else earlyMessages.Add(json); });

    /// <summary>
    /// Safe to call from any thread. Before the window exists, the action is only queued and runs
    /// at the next WM_RUN.
    /// </summary>
    public void Invoke(Action action) { queue.Enqueue(action); if (hwnd != 0) PostMessage(hwnd, WM_RUN, 0, 0); }
    public void Minimize() => Invoke(() => ShowWindow(hwnd, 6 /*SW_MINIMIZE*/));
    /// <summary>
    /// IsZoomed is read inside the queued action, so the toggle uses the window state at the moment
    /// it runs.
    /// </summary>
    public void ToggleMaximize() => Invoke(() => ShowWindow(hwnd, IsZoomed(hwnd) ? 9 : 3 /*SW_RESTORE : SW_MAXIMIZE*/));
    /// <summary>
    /// This posts WM_CLOSE instead of destroying the window, so the Closing event and the normal
    /// WM_DESTROY to WM_QUIT shutdown order still apply.
    /// </summary>
    public void Close() => Invoke(() => PostMessage(hwnd, 0x0010 /*WM_CLOSE*/, 0, 0));
    /// <summary>
    /// A minimized window is restored first, because bringing it to the foreground alone would
    /// leave it minimized.
    /// </summary>
    public void Activate() => Invoke(() => { if (IsIconic(hwnd)) ShowWindow(hwnd, 9 /*SW_RESTORE*/); SetForegroundWindow(hwnd); });

    // The OS file dialog runs on the window's UI thread; the caller blocks until it has the answer.
    public string? PickFile(string title, string filterName, string pattern) => PickOnUiThread(title, false, filterName, pattern);
    public string? PickFolder(string title) => PickOnUiThread(title, true);
    private string? PickOnUiThread(string title, bool folder, string? filterName = null, string? pattern = null)
    {
        // The dialog runs as a queued action on the window thread, and this TaskCompletionSource
        // carries its result back to the thread that is waiting.
        var tcs = new TaskCompletionSource<string?>();
        // Any exception, including COM errors, is logged and reported as null, so the caller never
        // waits forever on a dialog that failed.
        Invoke(() => { try { tcs.SetResult(ShowOpenDialog(title, folder, filterName, pattern)); } catch (Exception e) { LauncherLog.Write("picker: " + e.Message); tcs.SetResult(null); } });
        // The calling thread blocks here until the queued dialog action has run and set the
        // result.
        return tcs.Task.GetAwaiter().GetResult();
    }

    private const uint FOS_FORCEFILESYSTEM = 0x40, FOS_FILEMUSTEXIST = 0x1000, FOS_PICKFOLDERS = 0x20, SIGDN_FILESYSPATH = 0x80058000;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct COMDLG_FILTERSPEC { public string pszName; public string pszSpec; }
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint n, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] specs);
        void SetFileTypeIndex(uint i); void GetFileTypeIndex(out uint i); void Advise(); void Unadvise(); void SetOptions(uint o); void GetOptions(out uint o);
        void SetDefaultFolder(IShellItem i); void SetFolder(IShellItem i); void GetFolder(out IShellItem i); void GetCurrentSelection(out IShellItem i);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string n); void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string n);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string t); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string t); void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
        void GetResult(out IShellItem i); void AddPlace(IShellItem i, int fdap); void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string e);
        void Close(int hr); void SetClientGuid(ref Guid g); void ClearClientData(); void SetFilter(nint f); void GetResults(out nint e); void GetSelectedItems(out nint e);
    }
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(); void GetParent(); void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name); void GetAttributes(); void Compare();
    }
    private string? ShowOpenDialog(string title, bool folder, string? filterName, string? pattern)
    {
        var dlg = (IFileOpenDialog)new FileOpenDialogRCW();
        try
        {
            dlg.GetOptions(out var o);
            // The existing options are kept and extended; in folder mode the file-type list below
            // is skipped.
            dlg.SetOptions(o | FOS_FORCEFILESYSTEM | (folder ? FOS_PICKFOLDERS : 0) | FOS_FILEMUSTEXIST);
            dlg.SetTitle(title);
            if (!folder && filterName is not null && pattern is not null)
                dlg.SetFileTypes(2, new[] { new COMDLG_FILTERSPEC { pszName = filterName, pszSpec = pattern }, new COMDLG_FILTERSPEC { pszName = "Todos os arquivos", pszSpec = "*.*" } });
            // Show returns a non-zero HRESULT when the user cancels or the dialog fails, and both
            // cases give null.
            if (dlg.Show(hwnd) != 0) return null;
            dlg.GetResult(out var item); item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
            return path;
        }
        finally { Marshal.ReleaseComObject(dlg); }
    }

    private static void OpenExternalUrl(string url)
    {
        // Targets other than http or https are dropped silently, so only web links reach the
        // shell.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private sealed class WinSyncContext : SynchronizationContext
    {
        WinHost host;
        public WinSyncContext(WinHost host) => this.host = host;
        /// <summary>
        /// Only Post is overridden, so async continuations go through the window's queue; Send
        /// keeps its base-class behaviour.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => host.Invoke(() => d(state));
    }

    private nint WindowProc(nint h, uint msg, nint wp, nint lp)
    {
        switch (msg)
        {
            case WM_RUN:
                // The queue is drained completely on each WM_RUN, so one posted message can run
                // actions from several Invoke calls.
                while (queue.TryDequeue(out var action))
                {
                    // One failing action is logged and does not stop the actions queued after it.
                    try { action(); }
                    catch (Exception ex) { LauncherLog.Write("ui dispatch: " + ex); }
                }
                return 0;
            // The client area fills the whole window (no native caption).
            case 0x0083 /*WM_NCCALCSIZE*/ when wp != 0:
                if (IsZoomed(h))  // maximized: don't stick out past the monitor work area
                {
                    var nc = Marshal.PtrToStructure<NCCALCSIZE_PARAMS>(lp);
                    var mon = MonitorFromWindow(h, 2 /*MONITOR_DEFAULTTONEAREST*/);
                    var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() }; GetMonitorInfo(mon, ref mi);
                    // A maximized window extends past the monitor by its frame size, so the client
                    // area is clamped to the work area; this also keeps the taskbar visible.
                    nc.rgrc0 = mi.rcWork; Marshal.StructureToPtr(nc, lp, false);
                }
                return 0;
            case 0x0005 /*WM_SIZE*/:
                // This resizes the web view and tells the page whether the window is maximized,
                // for example with {"t":"max","on":true}, so the HTML title bar can update its
                // button.
                Resize(); Post($"{{\"t\":\"max\",\"on\":{(IsZoomed(h) ? "true" : "false")}}}");
                return 0;
            case 0x0003 /*WM_MOVE*/:
                // Breaks instead of returning, so DefWindowProc still handles the move.
                ctl?.NotifyParentWindowPositionChanged();
                break;
            case 0x0006 /*WM_ACTIVATE*/:
                // The low word of wParam is 0 (WA_INACTIVE) when the window is deactivated and
                // non-zero for either kind of activation.
                bool on = (wp.ToInt64() & 0xFFFF) != 0;
                if (on) ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
                Post($"{{\"t\":\"focus\",\"on\":{(on ? "true" : "false")}}}");
                break;
            case 0x02E0 /*WM_DPICHANGED*/:
                var suggested = Marshal.PtrToStructure<RECT>(lp);
                // The rectangle that Windows suggests in lParam is applied as given, so the window
                // keeps its physical proportions on a monitor with a different DPI.
                SetWindowPos(h, 0, suggested.left, suggested.top, suggested.right - suggested.left, suggested.bottom - suggested.top, 0x14 /*SWP_NOZORDER | SWP_NOACTIVATE*/);
                return 0;
            case 0x0010 /*WM_CLOSE*/:
                // Subscribers run while the window still exists, before DestroyWindow.
                Closing?.Invoke();
                DestroyWindow(h);
                return 0;
            case 0x0002 /*WM_DESTROY*/:
                // This WM_QUIT ends the GetMessage loop in Run.
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProc(h, msg, wp, lp);
    }

    private void Resize()
    {
        // Does nothing until the controller exists; StartWebViewAsync calls this again once the
        // controller is created.
        if (ctl is null) return;
        GetClientRect(hwnd, out var r);
        // The web view always fills the entire client area, which WM_NCCALCSIZE has made equal to
        // the whole window.
        ctl.Bounds = new System.Drawing.Rectangle(0, 0, r.right - r.left, r.bottom - r.top);
    }

    /// <summary>
    /// These layouts are sequential so that they match the Win32 structures they are passed to or
    /// read from.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MARGINS { public int cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct NCCALCSIZE_PARAMS { public RECT rgrc0, rgrc1, rgrc2; public nint lppos; }
    [StructLayout(LayoutKind.Sequential)] private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int ptX, ptY; }
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }
}
