/*
 * Suggests a launch preset from detected hardware, writes a preset's graphics and frame-rate keys
 * into the game's INI, builds the environment and description for a launch, and starts and tracks
 * the game process. RecommendPreset maps GPU memory, screen size and refresh rate to a preset id
 * and resolves it through LaunchPresets. ApplyPresetToIni edits an IniSettings that is already
 * loaded, SyncPresetToIni wraps it with a load and an atomic save, and BuildPlan produces the
 * LaunchPlan that Launch consumes. Launch stores the started process under a lock, so the exit
 * handler clears it only if it is still current, then raises Exited with the exit code and run
 * time.
 */
using System.Diagnostics;
using System.IO;

namespace XC2.Core;

/// <summary>
/// Instance state exists only for Launch and its exit tracking; the recommendation, INI and log
/// helpers are static and need no instance.
/// </summary>
public sealed class GameRunner
{
    /// <summary>
    /// Guards activeProc, which Launch sets on the caller's thread and the Exited callback clears
    /// on whatever thread raises that event.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Most recently started game process; Launch sets it and the exit handler sets it back to
    /// null.
    /// </summary>
    private Process? activeProc;

    /// <summary>
    /// Raised after the game exits, with the exit code (-1 if it could not be read) and the
    /// wall-clock time since Launch started it.
    /// </summary>
    public event Action<int, TimeSpan>? Exited;

    /// <summary>
    /// Sorts GPUs into three tiers: VRAM up to 6.5 GB is light, 11 GB or more is high, and anything
    /// else, including an unknown VRAM of 0, is balanced. Example: 12 GB on a 2560×1440 144 Hz
    /// monitor is high tier, not 4K-class, 1440-class and high refresh, so the result is
    /// 120_1440_dlaa.
    /// </summary>
    public static HardwareRecommendation RecommendPreset(HardwareInfo hw, InstallStatus install)
    {
        // The DLSS label needs both an RTX GPU and DLSS present in the install; otherwise an Intel
        // GPU gets the FSR/XeSS label and every other GPU gets the plain FSR label. The label only
        // feeds the text and does not change the chosen preset.
        string upscaleLabel = hw.IsNvidiaRtx && install.HasDlss
            ? "NVIDIA DLSS 4.5 / DLAA"
            : (hw.GpuVendor.Equals("Intel", StringComparison.OrdinalIgnoreCase)
                ? "AMD FSR 3.1 / Intel XeSS"
                : "AMD FSR 3.1 (automático)");

        // 100 Hz or more counts as high refresh and unlocks the 120 FPS presets; 60 to 99 Hz stays
        // on 60 FPS presets.
        bool highRefresh = hw.MonitorRefreshHz >= 100;
        // Either dimension is enough, so a 3440-wide ultrawide counts as 4K-class even at 1440
        // height.
        bool is4kClass = hw.ScreenWidth >= 3440 || hw.ScreenHeight >= 2160;
        // Excluding 4K-class keeps the two flags from both being true; for example, 2560×1080 is
        // 1440-class by width alone.
        bool is1440 = !is4kClass && (hw.ScreenWidth >= 2560 || hw.ScreenHeight >= 1440);
        // A VRAM of 0 is treated as unknown and does not count as light; the 6.5 ceiling keeps 6
        // GB cards in this tier.
        bool isLightPc = hw.GpuVramGb > 0 && hw.GpuVramGb <= 6.5;

        // Shortens the name for display, e.g. "NVIDIA GeForce RTX 4070" becomes "RTX 4070"; a
        // blank name falls back to a generic phrase.
        string gpuShort = string.IsNullOrWhiteSpace(hw.GpuName)
            ? "sua placa de vídeo"
            : hw.GpuName.Replace("NVIDIA GeForce ", "", StringComparison.OrdinalIgnoreCase).Trim();

        string tier, presetId, reason;
        // Light GPUs get 1080p at 60 FPS whatever the monitor's size or refresh rate.
        if (isLightPc)
        {
            presetId = "60_1080_dlaa";
            tier = "Entrada / 60 FPS";
            reason = $"Para {gpuShort} ({hw.GpuVramGb:0.#} GB VRAM), 1080p a 60 FPS entrega ótima nitidez e estabilidade com {upscaleLabel}.";
        }
        else if (hw.GpuVramGb >= 11)
        {
            tier = "Alto Desempenho";
            if (is4kClass)
            {
                // On 4K-class screens only a high refresh rate picks the upscaled 120 FPS preset;
                // otherwise native 4K at 60 FPS.
                presetId = highRefresh ? "120_4k_dlss_qual" : "60_4k_dlaa";
                reason = highRefresh
                    ? $"Para {gpuShort} em monitor 4K {hw.MonitorRefreshHz} Hz, 4K Qualidade a 120 FPS combina nitidez máxima com alta fluidez."
                    : $"Para {gpuShort} em tela 4K {hw.MonitorRefreshHz} Hz, 4K Nativo a 60 FPS entrega o máximo de detalhe visual.";
            }
            else if (is1440)
            {
                presetId = highRefresh ? "120_1440_dlaa" : "60_1440_dlaa";
                reason = highRefresh
                    ? $"Para {gpuShort} em monitor 1440p {hw.MonitorRefreshHz} Hz, 1440p com {upscaleLabel} a 120 FPS aproveita toda a fluidez da tela."
                    : $"Para {gpuShort} em monitor 1440p {hw.MonitorRefreshHz} Hz, 1440p nativo trava a 60 FPS constantes.";
            }
            else
            {
                presetId = highRefresh ? "120_1080_dlaa" : "60_1080_dlaa";
                reason = highRefresh
                    ? $"Para {gpuShort} em monitor {hw.ScreenWidth}×{hw.ScreenHeight} {hw.MonitorRefreshHz} Hz, 1080p a 120 FPS garante fluidez máxima."
                    : $"Para {gpuShort} em monitor {hw.ScreenWidth}×{hw.ScreenHeight}, 1080p nativo com {upscaleLabel} mantém 60 FPS sólidos.";
            }
        }
        else
        {
            tier = "Equilibrado";
            // The balanced tier never goes above 1440p: any 1440 or 4K-class screen gets 1440p at
            // 60 FPS, even on a high-refresh monitor.
            if (is4kClass || is1440)
            {
                presetId = "60_1440_dlaa";
                reason = $"Para {gpuShort} no seu monitor {hw.ScreenWidth}×{hw.ScreenHeight}, 1440p a 60 FPS equilibra alta definição e estabilidade.";
            }
            else if (highRefresh)
            {
                presetId = "120_1080_dlaa";
                reason = $"Para {gpuShort} em monitor 1080p {hw.MonitorRefreshHz} Hz, 1080p a 120 FPS aproveita a taxa de atualização com folga.";
            }
            else
            {
                presetId = "60_1080_dlaa";
                reason = $"Para {gpuShort} em monitor 1080p {hw.MonitorRefreshHz} Hz, 1080p com {upscaleLabel} a 60 FPS oferece a melhor consistência.";
            }
        }

        string? diskWarning = null;
        // The disk warning is only added text and does not change the recommended preset.
        if (!hw.DiskBudgetOk)
            diskWarning = $"Espaço livre baixo (C: {hw.FreeCDriveGb:0.#} GiB · {hw.InstallDriveLetter} {hw.FreeInstallDriveGb:0.#} GiB). Recomendamos manter ao menos 20 GiB livres em C: e 15 GiB na unidade do jogo.";

        // Every id chosen above exists in the preset table, so Find returns the exact entry rather
        // than its first-entry fallback.
        var preset = LaunchPresets.Find(presetId);
        return new HardwareRecommendation(preset.Id, preset.Name, upscaleLabel, tier, reason, diskWarning);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    /// <summary>
    /// Matches by process name, so any running xenoblade2 counts, including one not started by this
    /// launcher; if enumeration throws, the result is false.
    /// </summary>
    public static bool IsGameRunning()
    {
        try
        {
            return Process.GetProcessesByName("xenoblade2").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    public static string ResolveUpscale(string upscale, InstallStatus install, HardwareInfo? hw)
    {
        // DLSS presets need the DLSS DLL and an RTX GPU; otherwise they fall back to FSR 3.1.
        if (upscale.StartsWith("dlss", StringComparison.OrdinalIgnoreCase))
        {
            // A null hw counts as not RTX, so without hardware info every DLSS mode is swapped.
            // The replace ignores case, e.g. dlss_quality becomes fsr3_quality; values not
            // starting with dlss, such as auto, pass through unchanged.
            if (!install.HasDlss || hw?.IsNvidiaRtx != true)
                return upscale.Replace("dlss", "fsr3", StringComparison.OrdinalIgnoreCase);
        }
        return upscale;
    }

    /// <summary>
    /// Changes ini in memory only, and SyncPresetToIni does the saving. Custom writes only the
    /// frame-rate keys, Original writes a fixed full set, and every other preset writes resolution,
    /// upscale and frame-rate keys while leaving the remaining graphics keys alone.
    /// </summary>
    public static void ApplyPresetToIni(IniSettings ini, InstallStatus install, LauncherConfig config, HardwareInfo? hw, string? previousPresetId = null)
    {
        var preset = LaunchPresets.Find(config.Preset);
        if (preset.Id == "custom")
        {
            int fps = config.CustomXc2Fps;
            // A custom cap of 0 means unlimited: fps_limit is 0 and vi_refresh is raised to 240.
            if (fps == 0)
            {
                ini.Set("Performance", "fps_limit", "0");
                ini.Set("Debug", "vi_refresh", "240");
                return;
            }
            // Values below 30, including negatives, become 30, values above 240 become 240, and
            // vi_refresh never drops below 60. Example: 45 gives fps_limit 45 and vi_refresh 60,
            // and 144 gives 144 for both.
            int cap = Math.Clamp(fps, 30, 240);
            ini.Set("Performance", "fps_limit", cap.ToString());
            ini.Set("Debug", "vi_refresh", (cap > 60 ? cap : 60).ToString());
            return;
        }

        if (preset.Id == "original")
        {
            // Switch 2 original defaults ("Configurações padrão do Switch 2" / "Reset all to defaults").
            ini.Set("Display", "docked", "1");
            ini.Set("Graphics", "resolution", "1");
            ini.Set("Graphics", "upscale", "auto");
            ini.Set("Graphics", "dlss_preset", "auto");
            ini.Set("Graphics", "upscale_mip_bias", "0");
            ini.Set("Graphics", "anisotropy", "0");
            ini.Set("Graphics", "cloud_quality", "0");
            ini.Set("Graphics", "image_follow", "0");
            ini.Set("Graphics", "shadows", "1");
            ini.Set("Graphics", "vsync", "1");
            ini.Set("Graphics", "tonemap", "native");
            ini.Set("Graphics", "bloom_mode", "native");
            ini.Set("Graphics", "contact_shadows", "0");
            ini.Set("Graphics", "env_shading", "0");
            ini.Set("Graphics", "gtao", "0");
            ini.Set("Graphics", "water_caustics", "0");
            ini.Set("Graphics", "ssgi", "0");
            ini.Set("Graphics", "ssr", "0");
            // Original stores the literal "game" in fps_limit instead of a number.
            ini.Set("Performance", "fps_limit", "game");
            ini.Set("Debug", "vi_refresh", "60");
            return;
        }

        string upscaleToUse = ResolveUpscale(preset.Upscale, install, hw);

        ini.Set("Graphics", "resolution", preset.ResolutionScale);
        ini.Set("Graphics", "upscale", upscaleToUse);
        // Original forces upscale_mip_bias=0; clear that when leaving Original.
        if (string.Equals(previousPresetId, "original", StringComparison.OrdinalIgnoreCase)
            && ini.Get("Graphics", "upscale_mip_bias", "auto") == "0")
        {
            // Only a mip bias still at 0 is reset; any other value is left as it is.
            ini.Set("Graphics", "upscale_mip_bias", "auto");
        }

        // The 60 fallback covers a TargetFps of 0. vi_refresh follows the target when it is above
        // 60, so 120 gives 120/120 and 60 gives 60/60.
        int targetFps = preset.TargetFps > 0 ? preset.TargetFps : 60;
        ini.Set("Performance", "fps_limit", targetFps.ToString());
        ini.Set("Debug", "vi_refresh", (targetFps > 60 ? targetFps : 60).ToString());
    }

    /// <summary>Persist preset defaults so the game picks them up without launching the launcher.</summary>
    public static void SyncPresetToIni(InstallStatus install, LauncherConfig config, HardwareInfo? hw, string? previousPresetId = null)
    {
        // Loading a missing INI gives an empty document, so this save creates the file with only
        // the keys the preset wrote.
        var ini = IniSettings.Load(install.IniPath);
        ApplyPresetToIni(ini, install, config, hw, previousPresetId);
        ini.SaveAtomic();
    }

    /// <summary>
    /// Reads the INI only to label a custom launch and never writes it. The plan always has empty
    /// arguments and uses the install directory as its working directory.
    /// </summary>
    public static LaunchPlan BuildPlan(InstallStatus install, LauncherConfig config, HardwareInfo? hw)
    {
        var preset = LaunchPresets.Find(config.Preset);
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string description;
        if (preset.Id == "custom")
        {
            int fps = config.CustomXc2Fps;
            // For custom, both selective-scale variables are set only when the user has enabled
            // the option.
            if (config.Custom4kSelectiveScale)
            {
                env["SNX_VK_EFFECT_SCALE_SIZES"] = "1024x576:2,512x288:2";
                env["SNX_VK_NATIVE_SIZES"] = "3840x2160,3072x1728";
            }
            var ini = IniSettings.Load(install.IniPath);
            // The description reflects what the INI currently holds, using these defaults for
            // absent keys; a negative fps gives no fps label.
            string upscaleLabel = ini.Get("Graphics", "upscale", "dlss_native");
            string resLabel = ini.Get("Graphics", "resolution", "1");
            string fpsLabel = fps == 0 ? " · Sem limite" : fps > 0 ? $" · {fps} FPS" : "";
            description = $"Personalizado · scale {resLabel} · upscale {upscaleLabel}{fpsLabel}";
        }
        else if (preset.Id == "original")
        {
            description = preset.ShortTag;
        }
        else
        {
            if (preset.Selective4kScale)
            {
                env["SNX_VK_EFFECT_SCALE_SIZES"] = "1024x576:2,512x288:2";
                env["SNX_VK_NATIVE_SIZES"] = "3840x2160,3072x1728";
            }
            else
            {
                // Without selective scaling, only the 2.5 and 3.75 scales get the native-sizes
                // variable; the 1.875 and 1.6667 presets start with no extra variables.
                bool needsNativeSizes = preset.ResolutionScale == "2.5" || preset.ResolutionScale == "3.75";
                if (needsNativeSizes)
                    env["SNX_VK_NATIVE_SIZES"] = "3840x2160,3072x1728";
            }
            description = preset.Name;
        }
        return new LaunchPlan(install.ExePath, install.InstallDir, "", env, description);
    }

    /// <summary>
    /// Refuses to start a second copy and starts the exe with the plan's variables added to the
    /// inherited environment. It returns the process id right away without waiting for the game to
    /// exit.
    /// </summary>
    public int Launch(LaunchPlan plan)
    {
        if (IsGameRunning())
            throw new InvalidOperationException("Xenoblade Chronicles 2 já está em execução.");

        if (!File.Exists(plan.ExePath))
            throw new FileNotFoundException("Executável xenoblade2.exe não encontrado.", plan.ExePath);

        var psi = new ProcessStartInfo
        {
            FileName = plan.ExePath,
            WorkingDirectory = plan.WorkingDir,
            Arguments = plan.Arguments,
            UseShellExecute = false,
        };
        // EnvironmentVariables applies only because UseShellExecute is false; a plan entry
        // replaces an inherited variable with the same name.
        foreach (var kv in plan.EnvVars)
            psi.EnvironmentVariables[kv.Key] = kv.Value;

        // Taken before Process.Start, so the reported elapsed time includes the game's startup.
        var startedAt = DateTime.UtcNow;
        var proc = Process.Start(psi) ?? throw new InvalidOperationException("Não foi possível iniciar xenoblade2.exe.");
        lock (gate)
            activeProc = proc;

        // Logs every environment variable of the plan, with its value, on one line.
        LauncherLog.Write($"run: started pid={proc.Id} args=\"{plan.Arguments}\" env=[{string.Join(", ", plan.EnvVars.Select(k => k.Key + "=" + k.Value))}]");

        // The handler is attached before EnableRaisingEvents is set, so it is in place by the time
        // exit notification is turned on.
        proc.Exited += (_, _) =>
        {
            int code = -1;
            // ExitCode can throw when it is unavailable; the code then stays -1.
            try { code = proc.ExitCode; } catch { }
            var elapsed = DateTime.UtcNow - startedAt;
            LauncherLog.Write($"run: exited pid={proc.Id} code={code} elapsed={elapsed:hh\\:mm\\:ss}");
            lock (gate)
            {
                // Clears the field only if no later launch has replaced it, so an old process
                // exiting cannot wipe out a newer one.
                if (ReferenceEquals(activeProc, proc))
                    activeProc = null;
            }
            // Raised outside the lock, on the thread that delivered the process exit.
            Exited?.Invoke(code, elapsed);
        };
        proc.EnableRaisingEvents = true;

        return proc.Id;
    }

    /// <summary>
    /// Focuses the first xenoblade2 process that has a main window, restoring the window first if
    /// it is minimized. It returns false when no process has a window or any call throws.
    /// </summary>
    public bool BringGameToFront()
    {
        try
        {
            var procs = Process.GetProcessesByName("xenoblade2");
            foreach (var p in procs)
            {
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);
                    SetForegroundWindow(p.MainWindowHandle);
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    public static string ReadLogTail(string path, int maxLines = 120)
    {
        if (!File.Exists(path))
            return "(Arquivo ainda não gerado)";

        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            var queue = new Queue<string>(maxLines + 1);
            while (reader.ReadLine() is { } line)
            {
                queue.Enqueue(line);
                if (queue.Count > maxLines)
                    queue.Dequeue();
            }
            return string.Join("\n", queue);
        }
        catch (Exception ex)
        {
            return "(Erro ao ler log: " + ex.Message + ")";
        }
    }
}
