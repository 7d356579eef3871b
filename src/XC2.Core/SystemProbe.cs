/*
 * Gathers the hardware facts behind HardwareInfo: the GPU with the most video memory from the
 * registry, the desktop size and refresh rate from the screen device context, and free space on
 * the system drive and the install drive. GPU and screen are read only on Windows. Each probe
 * catches its own failures and falls back to empty strings or zeros.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace XC2.Core;

/// <summary>GPU, screen and disk facts used for preset recommendations and the launch plan.</summary>
public sealed record HardwareInfo(
    string GpuName,
    string GpuVendor,
    double GpuVramGb,
    bool IsNvidiaRtx,
    int ScreenWidth,
    int ScreenHeight,
    int MonitorRefreshHz,
    double FreeCDriveGb,
    string InstallDriveLetter,
    double FreeInstallDriveGb,
    bool DiskBudgetOk);

/// <summary>Reads the hardware facts of this PC. What the platform lacks stays empty or 0; never throws.</summary>
public static class SystemProbe
{
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const double GiB = 1024.0 * 1024 * 1024;

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr hdc, int index);

    public static HardwareInfo Probe(string installDir)
    {
        var (gpuName, vendor, vramGb) = OperatingSystem.IsWindows() ? ProbeGpu() : ("", "", 0.0);
        var (width, height, refresh) = OperatingSystem.IsWindows() ? ProbeScreen() : (0, 0, 0);

        // On non-Windows systems the system drive is taken as "/". An install path that can't be
        // resolved leaves installRoot empty, which FreeGb reports as 0.
        var systemRoot = OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory) : "/";
        string installRoot = "";
        try { installRoot = Path.GetPathRoot(Path.GetFullPath(installDir)) ?? ""; } catch { }
        double freeSystem = FreeGb(systemRoot);
        double freeInstall = FreeGb(installRoot);

        bool rtx = vendor == "NVIDIA" && gpuName.Contains("RTX", StringComparison.OrdinalIgnoreCase);
        // The trailing separator is dropped, so "D:\" becomes "D:". A root of "/" trims to
        // nothing, so it is kept as "/".
        var driveLetter = installRoot.TrimEnd('\\', '/');
        if (driveLetter.Length == 0) driveLetter = installRoot;
        // The disk budget needs at least 20 GiB free on the system drive and 15 GiB on the install
        // drive. When both are the same drive, the one figure is checked against both limits.
        return new HardwareInfo(gpuName, vendor, vramGb, rtx, width, height, refresh,
            freeSystem, driveLetter, freeInstall, freeSystem >= 20 && freeInstall >= 15);
    }

    /// <summary>
    /// Returns free space in GiB, rounded to one decimal; an empty root or any DriveInfo failure
    /// gives 0.
    /// </summary>
    private static double FreeGb(string? root)
    {
        if (string.IsNullOrEmpty(root)) return 0;
        try { return Math.Round(new DriveInfo(root).AvailableFreeSpace / GiB, 1); }
        catch { return 0; }
    }

    // The display adapter with the most video memory, from the adapter class key of the registry.
    private static (string Name, string Vendor, double VramGb) ProbeGpu()
    {
        if (!OperatingSystem.IsWindows()) return ("", "", 0);
        (string Name, string Vendor, double VramGb) best = ("", "", 0);
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (cls is null) return best;
            foreach (var sub in cls.GetSubKeyNames())
            {
                // Only numbered adapter subkeys are read, and those without a DriverDesc are
                // skipped.
                if (!int.TryParse(sub, out _)) continue;
                using var key = cls.OpenSubKey(sub);
                if (key?.GetValue("DriverDesc") is not string name || string.IsNullOrWhiteSpace(name)) continue;
                var provider = key.GetValue("ProviderName") as string ?? "";
                // Video memory may be stored as a QWORD or as binary data. Binary of 8 or more
                // bytes is read as an int64 in machine byte order; anything else counts as 0.
                double vram = key.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long q => q / GiB,
                    byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0) / GiB,
                    _ => 0,
                };
                // The first named adapter is taken even with 0 VRAM. A later one replaces it only
                // with strictly more memory, so ties keep the earlier subkey.
                if (best.Name.Length == 0 || vram > best.VramGb)
                    best = (name.Trim(), VendorOf(name + " " + provider), Math.Round(vram, 1));
            }
        }
        catch (Exception ex) { LauncherLog.Write("probe: gpu: " + ex.Message); }
        return best;
    }

    /// <summary>
    /// Checks for NVIDIA, Intel, then AMD, case-insensitively, and the first hit wins; text
    /// matching none gives an empty vendor.
    /// </summary>
    private static string VendorOf(string text) =>
        text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVIDIA"
        : text.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel"
        : text.Contains("AMD", StringComparison.OrdinalIgnoreCase) || text.Contains("Advanced Micro", StringComparison.OrdinalIgnoreCase)
          || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? "AMD"
        : "";

    private static (int Width, int Height, int RefreshHz) ProbeScreen()
    {
        try
        {
            // GetDC with a null window returns the device context of the whole screen, which the
            // finally block releases.
            var hdc = GetDC(IntPtr.Zero);
            if (hdc == IntPtr.Zero) return (0, 0, 0);
            try { return (GetDeviceCaps(hdc, 118 /*DESKTOPHORZRES*/), GetDeviceCaps(hdc, 117 /*DESKTOPVERTRES*/), GetDeviceCaps(hdc, 116 /*VREFRESH*/)); }
            finally { ReleaseDC(IntPtr.Zero, hdc); }
        }
        catch (Exception ex)
        {
            LauncherLog.Write("probe: screen: " + ex.Message);
            return (0, 0, 0);
        }
    }
}
