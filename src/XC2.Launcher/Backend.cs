/*
 * Bridges the WebView2 UI and one game install. JSON messages from the UI enter through OnMessage
 * and are routed by kind and command name, mostly onto thread-pool tasks wrapped by Guard.
 * Handlers read and replace the shared fields (config, install, hardware, audio, artwork) and
 * report back through host.Post as "state", "toast", "go" or progress messages. Setup, AOT
 * recompile, DLSS, Unburger, the shader catalog and self-update each pair a running flag with a
 * CancellationTokenSource that a matching cancel command trips. Whenever the install folder
 * changes, GameInstall.Inspect runs again and the affected state slices are pushed again.
 */
using System.IO;
using System.Text.Json;
using XC2.Core;
using System.Diagnostics;
using System.Text.Json.Nodes;
using XC2.Launcher.Host;

namespace XC2.Launcher;

// The launcher's C# side: serves window commands and game state to the WebView2 UI, drives game
// launches, setup/install, DLSS, shader cache builds, saves, mods, Steam and updates.
public sealed class Backend
{
    private readonly WinHost host;          // the native window
    /// <summary>
    /// Content asks the delegates set in BindContentProviders for art, icons, music, sound effects
    /// and pack thumbnails whenever the UI requests them.
    /// </summary>
    private readonly Content content;       // serves on-the-fly assets to the UI
    private readonly string projectRoot;    // launcher install folder (content root)

    /// <summary>
    /// Changed by many commands. Each change is followed by config.Save() and usually a "config"
    /// state push, so the file and the UI stay in step.
    /// </summary>
    private LauncherConfig config;
    /// <summary>
    /// Always replaced as a whole by a fresh GameInstall.Inspect result, never edited in place.
    /// OnReady's background hash check depends on this, because it compares object references to
    /// notice whether a newer inspection has landed.
    /// </summary>
    private InstallStatus install;
    /// <summary>
    /// Probe result used by preset syncing, plan building and preset recommendation. It is probed
    /// again on refresh, on an install switch and after a successful setup.
    /// </summary>
    private HardwareInfo hardware;
    private GameAudio audio;               // BGM/SFX provider
    private GameArtwork artwork;           // artwork cache
    /// <summary>
    /// The single runner for the lifetime of the backend. Its Exited event drives OnGameExited,
    /// which closes the session that LaunchGame opened.
    /// </summary>
    private readonly GameRunner runner = new();
    /// <summary>
    /// Shared by setup.start and aot.recompile. Both also share setupRunning and setupCts, so only
    /// one of the two can run at a time and setup.cancel stops either one.
    /// </summary>
    private readonly ISetupPipeline setupPipeline = new NativeSetupPipeline();
    private CancellationTokenSource? setupCts;
    private bool setupRunning;
    /// <summary>
    /// Result of the last .nup inspection. It is echoed in every "setup" push, including during and
    /// after a run, so the UI keeps showing the package details.
    /// </summary>
    private SetupPreflightResult? lastSetupPreflight;
    /// <summary>
    /// The dlss, unburger and shader pairs below follow one pattern. The flag is set on the calling
    /// thread before the background task starts and is cleared in every completion branch of that
    /// task. Each cancel handler checks both the flag and the token source.
    /// </summary>
    private CancellationTokenSource? dlssCts;
    private bool dlssRunning;
    private CancellationTokenSource? unburgerCts;
    private bool unburgerRunning;
    private CancellationTokenSource? shaderCts;
    private bool shaderRunning;

    // ---- Auto-updater state ---------------------------------------------------------------------
    // Update check and download state; the UI only sees the metadata pushed from here.
    private CancellationTokenSource? updateCts;
    /// <summary>
    /// Stops overlapping checks: RunUpdateCheckAsync returns at once while this is set.
    /// </summary>
    private bool updateChecking;
    /// <summary>
    /// Read from many command threads as a lock-out for install-changing work while the apply task
    /// runs. It stays true after a successful launcher replacement, because the window closes at
    /// that point.
    /// </summary>
    private volatile bool updateApplying;
    /// <summary>
    /// Holds the release that update.apply installs and the URL that update.openReleases opens. It
    /// is also embedded in every updater state push.
    /// </summary>
    private UpdateCheckResult? lastUpdateCheck;
    /// <summary>
    /// Version passed in after a self-update. It is used only for the one-time toast in OnReady.
    /// </summary>
    private readonly string? justUpdatedVersion;

    /// <summary>
    /// Set by LaunchGame and cleared by OnGameExited. Guards also call GameRunner.IsGameRunning,
    /// because a game started outside this launcher never sets the flag.
    /// </summary>
    private bool playing;
    /// <summary>
    /// Profile summary and start time of the current session, echoed in every "playing" push.
    /// </summary>
    private string activeLaunchProfile = "";
    private DateTime playingSince;

    /// <summary>
    /// Only PropertyNamingPolicy is set, so object properties such as InstallDir reach the UI as
    /// installDir while dictionary keys pass unchanged. Send does not use these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Runs the steps in dependency order: resolve the folder from config, inspect it without
    /// hashes for a fast start, probe hardware against it, build audio and artwork on its romfs,
    /// then bind the providers. The hashed inspection is left to OnReady.
    /// </summary>
    public Backend(WinHost host, Content content, string projectRoot, LauncherConfig config, string? justUpdatedVersion = null)
    {
        this.host = host;
        this.content = content;
        this.projectRoot = projectRoot;
        this.config = config;
        this.justUpdatedVersion = justUpdatedVersion;

        var dir = GameInstall.ResolveInstallDir(config, projectRoot);
        install = GameInstall.Inspect(dir, projectRoot, computeHashes: false);
        hardware = SystemProbe.Probe(install.InstallDir);
        audio = new GameAudio(install.RomfsDir, LauncherPaths.MediaCacheDir);
        artwork = new GameArtwork(install.RomfsDir, LauncherPaths.MediaCacheDir);
        BindContentProviders();

        // Subscribed once; runner is readonly, so this handler lives as long as the backend.
        runner.Exited += OnGameExited;
    }

    // (Re)binds the on-the-fly asset providers to the CURRENT install & romfs.
    private void BindContentProviders()
    {
        content.VisualKitDir = install.VisualKitDir;
        content.ArtProvider = k => artwork.GetArtPng(k);
        content.IconProvider = n => artwork.GetIconPng(n);
        content.BgmProvider = id => audio.GetBgmOgg(id);
        content.SfxProvider = id => audio.GetSfxWav(id);
        content.PackThumbProvider = ResolvePackThumbnail;
    }

    // Returns a local preview file (png/jpg) for a resource pack id, if any ships one.
    private (byte[] Bytes, string Mime)? ResolvePackThumbnail(string packId)
    {
        if (string.IsNullOrWhiteSpace(packId) || packId.Contains("..") || packId.Contains('/') || packId.Contains('\\'))
            return null;
        var packDir = Path.Combine(install.LocalizationDir, packId);
        if (!Directory.Exists(packDir)) return null;
        // Candidates are checked in this order and the first existing file wins. A pack with both
        // thumb.png and cover.jpg yields thumb.png as image/png.
        foreach (var name in new[] { "preview.png", "preview.jpg", "thumb.png", "thumb.jpg", "cover.png", "cover.jpg", "banner.png", "banner.jpg" })
        {
            var p = Path.Combine(packDir, name);
            if (File.Exists(p))
            {
                // Every candidate that is not .png is a .jpg, so the extension alone picks the
                // MIME type.
                var mime = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                return (File.ReadAllBytes(p), mime);
            }
        }
        return null;
    }

    // ---- Inbound messages from the UI -----------------------------------------------------------
    public void OnMessage(string rawJson, string[] droppedFiles)
    {
        JsonNode? msg;
        // Malformed JSON is dropped without a log line or a toast.
        try { msg = JsonNode.Parse(rawJson); }
        catch { return; }
        if (msg is null) return;
        var t = (string?)msg["t"] ?? "";

        // OnReady does disk and process work, so it runs off the caller's thread.
        if (t == "ready") { Task.Run(OnReady); return; }

        if (t == "win")
        {
            switch ((string?)msg["a"])
            {
                // Window actions run inline on the calling thread. An unknown or missing "a" does
                // nothing.
                case "min": host.Minimize(); break;
                case "max": host.ToggleMaximize(); break;
                case "close": host.Close(); break;
            }
            return;
        }

        if (t == "drop")
        {
            // Only the first dropped path is used; the others are ignored, and an empty drop does
            // nothing.
            if (droppedFiles.Length > 0)
                Task.Run(() => Guard("drop", () => HandleDrop(droppedFiles[0], (string?)msg["context"] ?? "")));
            return;
        }

        if (t != "cmd") return;
        var cmd = (string?)msg["c"] ?? "";
        // Every command goes through Guard, so an exception becomes an error toast instead of an
        // unobserved task fault.
        Task.Run(() => Guard(cmd, () => DispatchCommand(cmd, msg)));
    }

    /// <summary>
    /// Handlers report user errors by throwing, mostly InvalidOperationException with a Portuguese
    /// message, and this turns the message into a log line and an error toast. Exceptions inside a
    /// handler's own inner Task.Run do not reach here, which is why those bodies catch their own.
    /// </summary>
    private void Guard(string name, Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            LauncherLog.Write($"cmd '{name}' failed: {ex.Message}");
            Toast(ex.Message, "error", error: true);
        }
    }

    // Keeps the install's launcher-managed runtime in sync with the copy bundled in this launcher.
    private (int removed, int copied) SyncBundledRuntime(string installDir) =>
        LauncherUpdater.SyncBundledRuntimeIfOutdated(projectRoot, installDir,
            file => typeof(Backend).Assembly.GetManifestResourceStream("pc_ui/" + file));

    /// <summary>
    /// Order: warm the media caches, detect a running game, sync the runtime, paint the full state,
    /// verify hashes in the background, show any update toast, and schedule the automatic update
    /// check.
    /// </summary>
    private void OnReady()
    {
        audio.WarmupAsync(config.MusicTrack);
        artwork.WarmupAsync();
        // Detects the game by process, so a game started before the launcher opened is shown as
        // running.
        playing = GameRunner.IsGameRunning();

        // Silently keep the install's runtime in sync with the bundled copy.
        // Skipped if the game is running (its dll is loaded there).
        var runtimeSync = 0;
        // The sync is skipped while the game runs. A sync failure is only logged and never blocks
        // startup.
        if (!playing)
        {
            try
            {
                var syncResult = SyncBundledRuntime(install.InstallDir);
                // The assignment inside the condition records the count for the toast below. The
                // install is inspected again only when files were actually copied.
                if ((runtimeSync = syncResult.copied) > 0)
                    install = GameInstall.Inspect(install.InstallDir, projectRoot, computeHashes: false);
            }
            catch (Exception ex) { LauncherLog.Write($"runtime-sync startup warning: {ex.Message}"); }
        }

        // Pushed before hash verification so the first paint does not wait for hashing.
        PushFullState();
        // Verify hashes in the background once the shell is already painted.
        var shown = install;
        Task.Run(() =>
        {
            var verified = GameInstall.Inspect(shown.InstallDir, projectRoot, computeHashes: true);
            // The verified result replaces install only if no other command replaced it meanwhile.
            // If a refresh or an install switch landed first, their newer result stays and this
            // one is dropped without a push.
            if (Interlocked.CompareExchange(ref install, verified, shown) == shown)
                PushState("install", verified);
        });

        // A post-update toast takes precedence, so the runtime-sync toast is shown only on a
        // normal start.
        if (!string.IsNullOrWhiteSpace(justUpdatedVersion))
        {
            // When HintsNewerThanAot is set, both messages point the user to the AOT hints under
            // System settings.
            var hintsNote = install.HintsNewerThanAot
                ? $"Atualizado para {justUpdatedVersion}! Novos hints AOT disponíveis em Configurações › Sistema."
                : $"Launcher e runtime atualizados para {justUpdatedVersion} com sucesso!";
            Toast(hintsNote, "decide");
        }
        else if (runtimeSync > 0)
        {
            var note = install.HintsNewerThanAot
                ? $"Runtime atualizado automaticamente ({runtimeSync} arquivos). Novos hints AOT disponíveis em Configurações › Sistema."
                : $"Runtime da pasta do jogo sincronizado automaticamente com a versão v{LauncherUpdater.CurrentVersion} ({runtimeSync} arquivos).";
            Toast(note, "decide");
        }

        // Any non-whitespace value in XC2_LAUNCHER_SHOT suppresses the automatic update check.
        var headless = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("XC2_LAUNCHER_SHOT"));
        if (config.AutoCheckUpdates && !headless)
        {
            // Stagger so the first paint and the ready-state push land before the network call.
            Task.Run(async () =>
            {
                // Waits 1500 ms before the network call.
                await Task.Delay(1500);
                await RunUpdateCheckAsync(manual: false);
            });
        }
    }

    /// <summary>
    /// Maps command names to handlers; an unknown name falls through the switch and does nothing.
    /// Commands that need a game or update lock-out check it inside their own case or method.
    /// </summary>
    private void DispatchCommand(string cmd, JsonNode m)
    {
        // While an update is being applied, the install-changing commands listed here fail at
        // once. Play, drop and install switching make the same check in their own methods.
        if (updateApplying && cmd is "mods.activate" or "mods.install.pickZip" or "mods.install.pickFolder" or "setup.start" or "aot.recompile")
            throw new InvalidOperationException("Aguarde a atualização terminar antes de alterar a instalação.");
        switch (cmd)
        {
            case "refresh":
                // Unlike startup, refresh computes hashes synchronously, so it is the slow, full
                // re-check.
                install = GameInstall.Inspect(install.InstallDir, projectRoot, true);
                hardware = SystemProbe.Probe(install.InstallDir);
                PushFullState(true);
                Toast("Estado atualizado.", "cursor");
                break;
            // Id defaults to "120_1440_dlaa" when missing. A preset with TargetFps 0 leaves
            // CustomXc2Fps as it was; otherwise the FPS follows the preset.
            case "preset.set":
                {
                    var previousPreset = config.Preset;
                    var selectedPreset = LaunchPresets.Find((string?)m["id"] ?? "120_1440_dlaa");
                    config.Preset = selectedPreset.Id;
                    if (selectedPreset.TargetFps > 0)
                        config.CustomXc2Fps = selectedPreset.TargetFps;
                    config.Save();
                    // Writes to the ini only when the install is playable or an ini already
                    // exists. The previous preset is passed so the sync can see what changed.
                    if (install.IsReadyToPlay || File.Exists(install.IniPath))
                        GameRunner.SyncPresetToIni(install, config, hardware, previousPreset);
                    PushState("config", config);
                    PushIni();
                    PushState("launchPlan", GameRunner.BuildPlan(install, config, hardware));
                    break;
                }
            case "ini.refresh":
                PushIni();
                break;
            case "play":
                LaunchGame();
                break;
            case "game.focus":
                if (!runner.BringGameToFront()) Toast("Não foi possível localizar a janela do jogo.", "error", error: true);
                break;
            case "theme.set":
                {
                    var accent = (string?)m["accent"] ?? "aegis";
                    // Only the four named accents are accepted; any other value is stored as
                    // "aegis".
                    config.AccentTheme = accent is "aegis" or "pyra" or "mythra" or "torna" ? accent : "aegis";
                    config.Save();
                    PushState("config", config);
                    break;
                }
            case "sound.cycle":
                // Cycles off → low → med → high → off. Any unrecognised level, for example "foo",
                // also goes to "off", because it fails every comparison.
                config.SoundLevel = config.SoundLevel == "off" ? "low" : config.SoundLevel == "low" ? "med" : config.SoundLevel == "med" ? "high" : "off";
                config.Save();
                PushState("config", config);
                break;
            case "sound.set":
                // The level is stored as given; a missing level becomes "low".
                config.SoundLevel = (string?)m["level"] ?? "low";
                config.Save();
                PushState("config", config);
                break;
            case "music.toggle":
                // When sound is fully off, this turns sound on at "low" and forces music on
                // instead of flipping the music flag.
                if (config.SoundLevel == "off") { config.SoundLevel = "low"; config.MusicEnabled = true; }
                else config.MusicEnabled = !config.MusicEnabled;
                config.Save();
                PushState("config", config);
                break;
            case "music.track":
                {
                    // Track id defaults to "m01" and is warmed at once so playback can start from
                    // the cache.
                    var id = (string?)m["id"] ?? "m01";
                    config.MusicTrack = id;
                    config.Save();
                    audio.WarmupAsync(id);
                    PushState("config", config);
                    break;
                }
            case "saves.list":
                PushSaves();
                break;
            case "saves.backup":
                {
                    var manager = new SaveManager(install.SaveUserDir, projectRoot);
                    // The label may be null; the backup's resulting Label is shown in the toast.
                    var backup = manager.CreateBackup((string?)m["label"]);
                    PushSaves();
                    Toast("Cópia de segurança criada: " + backup.Label);
                    break;
                }
            case "saves.restore":
                {
                    // Restoring is blocked while the game runs, checked by both the session flag
                    // and process detection.
                    if (playing || GameRunner.IsGameRunning())
                        throw new InvalidOperationException("Feche o jogo antes de restaurar um save.");
                    var path = (string?)m["path"] ?? "";
                    var manager = new SaveManager(install.SaveUserDir, projectRoot);
                    var result = manager.RestoreFromFile(path);
                    PushSaves();
                    Toast("Save restaurado: " + result.LandmarkName + ". Uma cópia do anterior foi guardada.");
                    break;
                }
            case "saves.import.pickFile":
                {
                    if (playing || GameRunner.IsGameRunning())
                        throw new InvalidOperationException("Feche o jogo antes de importar um save.");
                    var file = host.PickFile("Selecionar save de Xenoblade Chronicles 2", "Save XC2 (*.sav)", "*.sav");
                    // A null from the picker means the user cancelled, so the case ends without a
                    // toast.
                    if (file is null) break;
                    var manager = new SaveManager(install.SaveUserDir, projectRoot);
                    var result = manager.RestoreFromFile(file);
                    PushSaves();
                    Toast("Save importado: " + result.LandmarkName + ".");
                    break;
                }
            case "saves.import.pickFolder":
                {
                    if (playing || GameRunner.IsGameRunning())
                        throw new InvalidOperationException("Feche o jogo antes de importar um save.");
                    var folder = host.PickFolder("Selecionar pasta com o save do jogo");
                    if (folder is null) break;
                    var manager = new SaveManager(install.SaveUserDir, projectRoot);
                    // The same RestoreFromFile call receives a folder path here, as it does for
                    // dropped save folders.
                    var result = manager.RestoreFromFile(folder);
                    PushSaves();
                    Toast("Save importado: " + result.LandmarkName + ".");
                    break;
                }
            case "saves.export":
                {
                    var folder = host.PickFolder("Escolher pasta de destino para exportar o save atual");
                    if (folder is null) break;
                    var manager = new SaveManager(install.SaveUserDir, projectRoot);
                    manager.ExportActiveToFolder(folder);
                    Toast("Save exportado com sucesso.");
                    break;
                }
            case "mods.list":
                PushMods();
                break;
            case "mods.activate":
                {
                    if (unburgerRunning) throw new InvalidOperationException("Aguarde a instalação do Unburger terminar.");
                    if (playing || GameRunner.IsGameRunning())
                        throw new InvalidOperationException("Feche o jogo antes de trocar pacotes de tradução ou mods.");
                    // An empty id restores the original game resources, as the toast below states.
                    var id = (string?)m["id"] ?? "";
                    new ModManager(install).SetActiveResourcePack(id);
                    // Ini and saves are pushed too, because save inspection depends on the active
                    // pack that IsJpNamesActive reads from the ini.
                    PushMods();
                    PushIni();
                    PushSaves();
                    Toast(string.IsNullOrEmpty(id) ? "Recursos originais do jogo restaurados." : "Pacote ativado com sucesso.");
                    break;
                }
            case "mods.install.pickZip":
                {
                    if (unburgerRunning) throw new InvalidOperationException("Aguarde a instalação do Unburger terminar.");
                    if (playing || GameRunner.IsGameRunning())
                        throw new InvalidOperationException("Feche o jogo antes de instalar mods.");
                    var zip = host.PickFile("Selecionar pacote de tradução ou mod (.zip)", "Arquivo ZIP (*.zip)", "*.zip");
                    if (zip is null) break;
                    var pack = new ModManager(install).InstallDroppedPack(zip);
                    PushMods();
                    PushIni();
                    PushSaves();
                    Toast("'" + pack.DisplayName + "' instalado com sucesso.");
                    break;
                }
            case "mods.install.pickFolder":
                {
                    if (unburgerRunning) throw new InvalidOperationException("Aguarde a instalação do Unburger terminar.");
                    if (playing || GameRunner.IsGameRunning())
                        throw new InvalidOperationException("Feche o jogo antes de instalar mods.");
                    var folder = host.PickFolder("Selecionar pasta do mod ou tradução");
                    if (folder is null) break;
                    var pack = new ModManager(install).InstallDroppedPack(folder);
                    PushMods();
                    PushIni();
                    PushSaves();
                    Toast("'" + pack.DisplayName + "' instalado com sucesso.");
                    break;
                }
            case "mods.unburger.download":
                HandleUnburgerDownload();
                break;
            case "mods.unburger.cancel":
                HandleUnburgerCancel();
                break;
            case "mods.unburger.openRepo":
                // Opens the pack's project page in the default browser through the shell.
                Process.Start(new ProcessStartInfo("https://unburger.example/Xenoblade-2-Unburger") { UseShellExecute = true });
                break;
            case "settings.save":
                SaveSettings(m);
                break;
            case "settings.resetRecommended":
                ResetRecommendedSettings();
                break;
            case "shaders.rebuild":
                RebuildShaderCache();
                break;
            case "shaders.buildCatalog":
                HandleShaderCatalogBuild();
                break;
            case "shaders.cancelBuild":
                HandleShaderCatalogCancel();
                break;
            case "dlss.download":
                HandleDlssDownload();
                break;
            case "dlss.cancel":
                HandleDlssCancel();
                break;
            case "dlss.pickLocal":
                HandleDlssPickLocal();
                break;
            case "steam.list":
                PushSteam();
                break;
            case "steam.add":
                HandleSteamAdd((string?)m["userId"] ?? "", (bool?)m["launchViaLauncher"] ?? true);
                break;
            case "steam.remove":
                HandleSteamRemove((string?)m["userId"] ?? "");
                break;
            case "shortcut.desktop":
                {
                    // Falls back to the launcher exe under projectRoot when the process path is
                    // unavailable.
                    var launcherExe = Environment.ProcessPath ?? Path.Combine(projectRoot, "Xenoblade2Launcher.exe");
                    // Prefer the visual kit's icon if available, fallback to crystal
                    var ico = install.VisualKitDir is { } vk
                        ? Path.Combine(vk, "01_atalhos", "xc2_pc_cristal.ico")
                        : artwork.EnsureCrystalIcon();
                    SteamIntegration.CreateDesktopShortcut(launcherExe, ico);
                    Toast("Atalho criado na Área de Trabalho.");
                    break;
                }
            case "system.logs":
                PushLogs();
                break;
            case "system.switchInstall":
                {
                    var path = (string?)m["path"] ?? "";
                    SwitchInstallDir(path);
                    break;
                }
            case "system.pickInstall":
                {
                    var dir = host.PickFolder("Selecionar pasta de instalação contendo xenoblade2.exe");
                    if (dir is null) break;
                    SwitchInstallDir(dir);
                    break;
                }
            case "open.folder":
                OpenFolder((string?)m["what"] ?? "install");
                break;
            case "open.log":
                OpenFileInShell(install.LogPath);
                break;
            case "open.ini":
                OpenFileInShell(install.IniPath);
                break;
            case "setup.pickNup":
                HandleSetupPickNup();
                break;
            case "setup.inspect":
                HandleSetupInspect((string?)m["nupPath"] ?? "", (string?)m["targetDir"]);
                break;
            case "setup.start":
                HandleSetupStart((string?)m["nupPath"] ?? "", (string?)m["targetDir"], (bool?)m["forceRecompileAot"] ?? false);
                break;
            case "setup.cancel":
                HandleSetupCancel();
                break;
            case "aot.recompile":
                HandleAotRecompile();
                break;
            case "update.check":
                // A manual check toasts whether or not an update exists. It runs on its own task,
                // so Guard never sees its exceptions, and RunUpdateCheckAsync catches its own.
                Task.Run(() => RunUpdateCheckAsync(manual: true));
                break;
            case "update.apply":
                HandleUpdateApply();
                break;
            case "update.cancel":
                HandleUpdateCancel();
                break;
            case "update.openReleases":
                // Opens the last checked release's URL, or the general releases page when no check
                // has run yet.
                Process.Start(new ProcessStartInfo(lastUpdateCheck?.ReleaseUrl ?? LauncherUpdater.ReleasesPageUrl("norsavo", "XC2Recomp")) { UseShellExecute = true });
                break;
            case "onboarding.complete":
                config.OnboardingCompleted = true;
                // Records that onboarding version 1 was completed.
                config.OnboardingVersion = 1;
                config.Save();
                PushState("config", config);
                break;
        }
    }

    /// <summary>
    /// Steps run in order: lock-out checks, runtime sync, preset written to the ini, plan built,
    /// process launched, state pushed, UI sent to the playing screen, window closed or minimized.
    /// </summary>
    private void LaunchGame()
    {
        if (updateApplying) throw new InvalidOperationException("Aguarde a atualização terminar antes de abrir o jogo.");
        if (!install.IsReadyToPlay)
            throw new InvalidOperationException("Instalação incompleta: verifique xenoblade2.exe, xenoblade2_code.dll e romfs.");
        // A runtime sync failure is only logged, so launching goes on with the files already in
        // place.
        try
        {
            var syncResult = SyncBundledRuntime(install.InstallDir);
            if (syncResult.copied > 0)
                install = GameInstall.Inspect(install.InstallDir, projectRoot, computeHashes: false);
        }
        catch (Exception ex)
        {
            LauncherLog.Write($"runtime-sync pre-launch warning: {ex.Message}");
        }
        GameRunner.SyncPresetToIni(install, config, hardware);
        var plan = GameRunner.BuildPlan(install, config, hardware);
        activeLaunchProfile = plan.ProfileSummary;
        playingSince = DateTime.Now;
        // If Launch throws, Guard shows the error and playing stays false, because the flag is set
        // only after a successful start.
        runner.Launch(plan);
        playing = true;
        PushIni();
        // The start time is sent as HH:mm:ss local time, together with the exact arguments passed
        // to the game.
        PushState("playing", new { active = true, profile = activeLaunchProfile, startedAt = playingSince.ToString("HH:mm:ss"), arguments = plan.Arguments });
        Send(new JsonObject { ["t"] = "go", ["s"] = "playing" });

        // CloseAfterLaunch wins when both options are on.
        if (config.CloseAfterLaunch)
            host.Close();
        else if (config.MinimizeOnLaunch)
            host.Minimize();
    }

    /// <summary>
    /// Raised through runner.Exited. It reloads everything the game may have written during the
    /// session (ini, saves, logs), sends the UI home and brings the window forward.
    /// </summary>
    private void OnGameExited(int exitCode, TimeSpan elapsed)
    {
        playing = false;
        PushState("playing", new { active = false, profile = activeLaunchProfile, exitCode });
        PushIni();
        PushSaves();
        PushLogs();
        Send(new JsonObject { ["t"] = "go", ["s"] = "home" });
        host.Activate();
        // Exit code 0 shows the elapsed time as hh:mm:ss, so 1 h 5 min 3 s reads "01:05:03". Any
        // other code gives an error toast that points to the logs.
        if (exitCode == 0)
            Toast($"Sessão encerrada ({elapsed:hh\\:mm\\:ss}). Progresso atualizado.");
        else
            Toast($"O jogo encerrou com código {exitCode}. Confira os logs em Configurações › Sistema.", error: true);
    }

    /// <summary>
    /// The payload may hold a "launcher" object and an "ini" object keyed "Section.key". Only
    /// fields that are present change anything. Preset and FPS rules are applied after the raw ini
    /// edits, and the ini is saved once at the end.
    /// </summary>
    private void SaveSettings(JsonNode m)
    {
        var oldPreset = config.Preset;
        var oldCustomFps = config.CustomXc2Fps;

        if (m["launcher"] is JsonObject l)
        {
            // Any preset string is resolved through LaunchPresets.Find, and the resolved Id is
            // what gets stored.
            if (l["preset"] != null) config.Preset = LaunchPresets.Find(l["preset"]!.ToString()).Id;
            // Non-numeric FPS is ignored. 0 is kept as 0, and other values are clamped to 30–240:
            // 10 → 30, -5 → 30, 144 → 144, 300 → 240.
            if (l["customXc2Fps"] != null
                && int.TryParse(l["customXc2Fps"]!.ToString(), out var cfps))
            {
                config.CustomXc2Fps = cfps == 0 ? 0 : Math.Clamp(cfps, 30, 240);
            }
            if (l["custom4kSelectiveScale"] != null) config.Custom4kSelectiveScale = (bool?)l["custom4kSelectiveScale"] ?? false;
            if (l["minimizeOnLaunch"] != null) config.MinimizeOnLaunch = (bool?)l["minimizeOnLaunch"] ?? false;
            if (l["closeAfterLaunch"] != null) config.CloseAfterLaunch = (bool?)l["closeAfterLaunch"] ?? false;
            if (l["autoCheckUpdates"] != null) config.AutoCheckUpdates = (bool?)l["autoCheckUpdates"] ?? true;
            // Theme, sound level and track are stored as given; unlike theme.set, no whitelist
            // applies here.
            if (l["accentTheme"] != null) config.AccentTheme = l["accentTheme"]!.ToString();
            if (l["soundLevel"] != null) config.SoundLevel = l["soundLevel"]!.ToString();
            if (l["musicEnabled"] != null) config.MusicEnabled = (bool?)l["musicEnabled"] ?? true;
            if (l["musicTrack"] != null) config.MusicTrack = l["musicTrack"]!.ToString();
            // Config is saved only when a launcher object was sent.
            config.Save();
        }

        // Loaded even without ini edits, because the preset and FPS branches below may write to
        // it.
        var ini = IniSettings.Load(install.IniPath);
        if (m["ini"] is JsonObject ji)
        {
            foreach (var kv in ji)
            {
                // Splits at the first dot: "Graphics.vsync" gives section Graphics and key vsync,
                // while "Display.a.b" gives key "a.b". Keys without a dot, or starting with one,
                // are skipped.
                var dot = kv.Key.IndexOf('.');
                if (dot <= 0) continue;
                var section = kv.Key[..dot];
                var key = kv.Key[(dot + 1)..];
                // A JSON null value is written as an empty string.
                var value = kv.Value?.ToString() ?? "";
                ini.Set(section, key, value);
            }
        }

        // Changing to a non-custom preset overwrites CustomXc2Fps with the preset's target, or 60
        // when the preset has none. The preset is then applied to this in-memory ini after the
        // payload's own edits.
        if (config.Preset != oldPreset && config.Preset != "custom")
        {
            // Apply selected preset hardware profile defaults and reset active Custom FPS slider to target profile FPS
            var selectedPreset = LaunchPresets.Find(config.Preset);
            var targetFps = selectedPreset.TargetFps > 0 ? selectedPreset.TargetFps : 60;
            config.CustomXc2Fps = targetFps;
            config.Save();
            GameRunner.ApplyPresetToIni(ini, install, config, hardware, oldPreset);
        }
        else if (config.Preset == "custom" || config.CustomXc2Fps != oldCustomFps)
        {
            // Apply manual Custom FPS selector value
            var targetFps = config.CustomXc2Fps;
            // 0 writes fps_limit "0" and vi_refresh 240; 45 writes "45" and 60, because vi_refresh
            // never drops below 60; 144 writes "144" and 144.
            ini.Set("Performance", "fps_limit", targetFps == 0 ? "0" : targetFps.ToString());
            ini.Set("Debug", "vi_refresh", (targetFps == 0 ? 240 : targetFps > 60 ? targetFps : 60).ToString());
        }

        // One atomic save for all edits from this call.
        ini.SaveAtomic();

        PushState("config", config);
        PushIni();
        PushState("launchPlan", GameRunner.BuildPlan(install, config, hardware));
        var stillPlaying = playing || GameRunner.IsGameRunning();
        // Only the wording depends on whether the game is running; the same save happens either
        // way.
        Toast(stillPlaying
            ? "Configurações aplicadas ao vivo no jogo."
            : "Configurações salvas.");
    }

    /// <summary>
    /// Writes a fixed set of recommended ini values, then picks the preset from the monitor's
    /// refresh rate. The ini is saved before SyncPresetToIni runs.
    /// </summary>
    private void ResetRecommendedSettings()
    {
        var ini = IniSettings.Load(install.IniPath);
        ini.Set("Display", "docked", "1");
        ini.Set("Display", "window_mode", "borderless");
        ini.Set("Display", "output_resolution", "desktop");
        ini.Set("Graphics", "vsync", "1");
        ini.Set("Graphics", "anisotropy", "16");
        ini.Set("Graphics", "cloud_quality", "0");
        ini.Set("Graphics", "shadows", "1");
        ini.Set("Graphics", "upscale_sharpness", "0.1");
        ini.Set("Graphics", "upscale_mip_bias", "auto");
        ini.Set("Graphics", "dlss_preset", "auto");
        ini.Set("Graphics", "tonemap", "gt7");
        ini.Set("Graphics", "bloom_mode", "physical");
        ini.Set("Graphics", "contact_shadows", "1");
        ini.Set("Graphics", "env_shading", "1");
        ini.Set("Graphics", "gtao", "1");
        ini.Set("Graphics", "water_caustics", "1");
        ini.Set("Graphics", "ssgi", "1");
        ini.Set("Graphics", "ssr", "1");
        ini.Set("Performance", "show_fps", "0");
        ini.Set("Input", "amiibo", "0");
        ini.Set("Network", "discord_presence", "1");
        ini.SaveAtomic();

        // 100 Hz or more picks the 120 FPS preset, so 144 Hz gives "120_1440_dlaa" and 120, while
        // 75 Hz gives "60_1440_dlaa" and 60.
        config.Preset = hardware.MonitorRefreshHz >= 100 ? "120_1440_dlaa" : "60_1440_dlaa";
        config.CustomXc2Fps = hardware.MonitorRefreshHz >= 100 ? 120 : 60;
        config.Save();

        GameRunner.SyncPresetToIni(install, config, hardware);
        PushState("config", config);
        PushIni();
        PushState("launchPlan", GameRunner.BuildPlan(install, config, hardware));
        var stillPlaying = playing || GameRunner.IsGameRunning();
        Toast(stillPlaying
            ? "Padrões recomendados aplicados ao vivo no jogo."
            : "Padrões recomendados restaurados.");
    }

    /// <summary>
    /// Deleting the stamp file is all this does to the cache; the toast tells the user the rebuild
    /// happens on the next game start.
    /// </summary>
    private void RebuildShaderCache()
    {
        if (GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de recompilar o cache de shaders.");
        var marker = Path.Combine(install.ShaderCacheDir, "vk_precompile.stamp");
        // A missing stamp is simply skipped.
        if (File.Exists(marker)) File.Delete(marker);
        install = GameInstall.Inspect(install.InstallDir, projectRoot);
        PushState("install", install);
        Toast("O cache de shaders será reconstruído na próxima abertura do jogo.");
    }

    /// <summary>
    /// Checks the flags, sets dlssRunning, replaces the token source and pushes running=true, then
    /// downloads on a background task. On success, DLSS present on an RTX GPU triggers a preset
    /// sync.
    /// </summary>
    private void HandleDlssDownload()
    {
        if (dlssRunning) throw new InvalidOperationException("O download do NVIDIA DLSS já está em andamento.");
        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de instalar a biblioteca NVIDIA DLSS.");
        dlssRunning = true;
        // The previous token source is disposed before it is replaced.
        dlssCts?.Dispose();
        dlssCts = new CancellationTokenSource();
        var ct = dlssCts.Token;
        PushState("dlss", new { running = true });
        Task.Run(async () =>
        {
            try
            {
                var result = await DlssDownloader.DownloadOfficialAsync(install.InstallDir, prog =>
                {
                    Send(new JsonObject
                    {
                        ["t"] = "dlssProgress",
                        ["stage"] = prog.Stage,
                        ["percent"] = Math.Round(prog.Percent, 1),
                        ["detail"] = prog.Detail,
                        ["isDone"] = prog.IsDone,
                        ["isError"] = prog.IsError
                    });
                }, ct);
                // Cleared before the follow-up work; if that work throws, the general catch clears
                // it again and reports the error.
                dlssRunning = false;
                install = GameInstall.Inspect(install.InstallDir, projectRoot);
                if (install.HasDlss && hardware.IsNvidiaRtx)
                {
                    if (install.IsReadyToPlay || File.Exists(install.IniPath))
                        GameRunner.SyncPresetToIni(install, config, hardware);
                }
                // A full push is used because install status, preset and launch plan may all have
                // changed.
                PushFullState();
                Toast("NVIDIA DLSS v" + result.Version + " instalado e verificado! DLSS 4.5 / DLAA prontos.", "decide");
            }
            catch (OperationCanceledException)
            {
                dlssRunning = false;
                // Every cancel or failure ends with a progress message marked both done and error,
                // so the UI closes its progress view.
                Send(new JsonObject
                {
                    ["t"] = "dlssProgress",
                    ["stage"] = "Cancelado",
                    ["percent"] = 0,
                    ["detail"] = "Download do NVIDIA DLSS cancelado.",
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("dlss", new { running = false });
                Toast("Download do NVIDIA DLSS cancelado.", error: true);
            }
            catch (Exception ex)
            {
                dlssRunning = false;
                LauncherLog.Write($"dlss download failed: {ex.Message}");
                Send(new JsonObject
                {
                    ["t"] = "dlssProgress",
                    ["stage"] = "Erro",
                    ["percent"] = 0,
                    ["detail"] = ex.Message,
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("dlss", new { running = false });
                Toast("Erro ao baixar DLSS: " + ex.Message, error: true);
            }
        });
    }

    /// <summary>
    /// Only trips the token when a download is running and not already cancelling; otherwise it
    /// does nothing. Clearing the flag and reporting are left to the task's cancellation branch.
    /// </summary>
    private void HandleDlssCancel()
    {
        if (dlssRunning && dlssCts != null && !dlssCts.IsCancellationRequested)
        {
            dlssCts.Cancel();
            Toast("Cancelando download do DLSS...");
        }
    }

    /// <summary>
    /// Same background-job pattern as DLSS. It also requires the romfs to be present, since the
    /// pack installs against it.
    /// </summary>
    private void HandleUnburgerDownload()
    {
        if (unburgerRunning) throw new InvalidOperationException("O download do Xenoblade 2 Unburger já está em andamento.");
        if (playing || GameRunner.IsGameRunning()) throw new InvalidOperationException("Feche o jogo antes de baixar ou instalar o Unburger.");
        if (!install.HasRomfs) throw new InvalidOperationException("Instale o arquivo .nup da Switch 2 Edition 3.0.1 primeiro.");

        unburgerRunning = true;
        unburgerCts?.Dispose();
        unburgerCts = new CancellationTokenSource();
        var ct = unburgerCts.Token;
        PushState("unburger", new { running = true });

        Task.Run(async () =>
        {
            try
            {
                var result = await UnburgerDownloader.DownloadAndInstallLatestAsync(install, prog =>
                {
                    Send(new JsonObject
                    {
                        ["t"] = "unburgerProgress",
                        ["stage"] = prog.Stage,
                        ["percent"] = Math.Round(prog.Percent, 1),
                        ["detail"] = prog.Detail,
                        ["isDone"] = prog.IsDone,
                        ["isError"] = prog.IsError
                    });
                }, ct);

                unburgerRunning = false;
                // The active pack is compared with the installed pack id, ignoring case. A match
                // means an existing active copy was updated; otherwise the user is told to
                // activate it.
                var currentPack = IniSettings.Load(install.IniPath).Get("Display", "resource_pack", "");
                var wasActive = currentPack.Equals(result.PackId, StringComparison.OrdinalIgnoreCase);
                PushState("unburger", new { running = false });
                PushMods();
                PushIni();
                PushSaves();
                Toast(wasActive
                    ? "Unburger " + result.Version + " atualizado com sucesso!"
                    : "Unburger " + result.Version + " instalado! Clique em Ativar no card para usar.", "decide");
            }
            catch (OperationCanceledException)
            {
                unburgerRunning = false;
                Send(new JsonObject
                {
                    ["t"] = "unburgerProgress",
                    ["stage"] = "Cancelado",
                    ["percent"] = 0,
                    ["detail"] = "Download do Unburger cancelado.",
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("unburger", new { running = false });
                Toast("Download do Unburger cancelado.", error: true);
            }
            catch (Exception ex)
            {
                unburgerRunning = false;
                LauncherLog.Write($"unburger download failed: {ex.Message}");
                Send(new JsonObject
                {
                    ["t"] = "unburgerProgress",
                    ["stage"] = "Erro",
                    ["percent"] = 0,
                    ["detail"] = ex.Message,
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("unburger", new { running = false });
                Toast("Erro ao instalar Unburger: " + ex.Message, error: true);
            }
        });
    }

    private void HandleUnburgerCancel()
    {
        if (unburgerRunning && unburgerCts != null && !unburgerCts.IsCancellationRequested)
        {
            unburgerCts.Cancel();
            Toast("Cancelando download do Unburger...");
        }
    }

    /// <summary>
    /// Runs synchronously on the Guard task. It is refused while a DLSS download runs, and it only
    /// offers files matching nvngx_dlss*.dll.
    /// </summary>
    private void HandleDlssPickLocal()
    {
        if (dlssRunning) throw new InvalidOperationException("Aguarde o download do DLSS terminar.");
        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de instalar a biblioteca NVIDIA DLSS.");
        var file = host.PickFile(
            "Selecionar nvngx_dlss.dll oficial da NVIDIA",
            "NVIDIA DLSS (nvngx_dlss.dll)",
            "nvngx_dlss*.dll");
        if (file is null) return;
        // After importing, the same re-inspect and conditional preset sync as the download path.
        var result = DlssDownloader.InstallFromLocalFile(file, install.InstallDir);
        install = GameInstall.Inspect(install.InstallDir, projectRoot);
        if (install.HasDlss && hardware.IsNvidiaRtx)
        {
            if (install.IsReadyToPlay || File.Exists(install.IniPath))
                GameRunner.SyncPresetToIni(install, config, hardware);
        }
        PushFullState();
        Toast("NVIDIA DLSS v" + result.Version + " importado e verificado com sucesso!", "decide");
    }

    /// <summary>
    /// Same background-job pattern. It reads from the install's xenoblade2_data folder and writes
    /// xc2_shaders.snxs into the shader cache folder; both paths are fixed before the task starts.
    /// </summary>
    private void HandleShaderCatalogBuild()
    {
        if (shaderRunning) throw new InvalidOperationException("A geração do catálogo de shaders já está em andamento.");
        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de gerar o catálogo de shaders.");
        if (!install.HasRomfs) throw new InvalidOperationException("Instale o arquivo .nup primeiro para gerar o catálogo de shaders.");

        shaderRunning = true;
        shaderCts?.Dispose();
        shaderCts = new CancellationTokenSource();
        var ct = shaderCts.Token;
        PushState("shaderBuild", new { running = true });

        var dataDir = Path.Combine(install.InstallDir, "xenoblade2_data");
        var outPath = Path.Combine(install.ShaderCacheDir, "xc2_shaders.snxs");

        Task.Run(async () =>
        {
            try
            {
                var result = await ShaderCatalogBuilder.BuildAsync(dataDir, outPath, prog =>
                {
                    Send(new JsonObject
                    {
                        ["t"] = "shaderProgress",
                        ["stage"] = prog.Stage,
                        ["stageIndex"] = prog.StageIndex,
                        ["stageCount"] = prog.StageCount,
                        ["percent"] = Math.Round(prog.Percent, 1),
                        ["shadersFound"] = prog.ShadersFound,
                        ["detail"] = prog.Detail,
                        ["isDone"] = prog.IsDone,
                        ["isError"] = prog.IsError
                    });
                }, ct);

                shaderRunning = false;
                install = GameInstall.Inspect(install.InstallDir, projectRoot);
                PushFullState();
                // Shader count uses thousands separators and elapsed seconds one decimal, for
                // example "12,345 shaders (8.2s)" depending on culture.
                Toast($"Catálogo pronto: {result.UniqueShaders:N0} shaders ({result.ElapsedSeconds:F1}s). Pré-compilação ativa na próxima abertura!", "decide");
            }
            catch (OperationCanceledException)
            {
                shaderRunning = false;
                // Cancel and error messages report stage 0 of 4.
                Send(new JsonObject
                {
                    ["t"] = "shaderProgress",
                    ["stage"] = "Cancelado",
                    ["stageIndex"] = 0,
                    ["stageCount"] = 4,
                    ["percent"] = 0,
                    ["shadersFound"] = 0,
                    ["detail"] = "Geração do catálogo de shaders cancelada.",
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("shaderBuild", new { running = false });
                Toast("Geração do catálogo de shaders cancelada.", error: true);
            }
            catch (Exception ex)
            {
                shaderRunning = false;
                LauncherLog.Write($"shader catalog build failed: {ex.Message}");
                Send(new JsonObject
                {
                    ["t"] = "shaderProgress",
                    ["stage"] = "Erro",
                    ["stageIndex"] = 0,
                    ["stageCount"] = 4,
                    ["percent"] = 0,
                    ["shadersFound"] = 0,
                    ["detail"] = ex.Message,
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("shaderBuild", new { running = false });
                Toast("Erro ao gerar catálogo de shaders: " + ex.Message, error: true);
            }
        });
    }

    private void HandleShaderCatalogCancel()
    {
        if (shaderRunning && shaderCts != null && !shaderCts.IsCancellationRequested)
        {
            shaderCts.Cancel();
            Toast("Cancelando geração de shaders...");
        }
    }

    /// <summary>
    /// Picks the account whose UserId matches. An unmatched or empty id falls back to the first
    /// discovered account, and it throws only when none exist.
    /// </summary>
    private void HandleSteamAdd(string userId, bool launchViaLauncher)
    {
        var accounts = SteamIntegration.DiscoverAccounts();
        var account = accounts.FirstOrDefault(a => a.UserId == userId) ?? accounts.FirstOrDefault();
        if (account is null) throw new InvalidOperationException("Nenhuma conta Steam local encontrada neste PC.");

        // Via the launcher, the shortcut points at the launcher with empty options. Directly, it
        // points at the game exe with the launch plan's arguments built in at this moment, so
        // later preset changes are not reflected until it is added again.
        var exePath = launchViaLauncher
            ? (Environment.ProcessPath ?? Path.Combine(projectRoot, "Xenoblade2Launcher.exe"))
            : install.ExePath;
        var startDir = Path.GetDirectoryName(exePath) ?? install.InstallDir;
        // Prefer the visual kit's icon as the shortcut/library icon, fallback to crystal
        var icon = install.VisualKitDir is { } vk
            ? Path.Combine(vk, "01_atalhos", "xc2_pc_cristal.ico")
            : artwork.EnsureCrystalIcon();
        // Art comes from the visual kit when present, otherwise from a folder that artwork
        // prepares.
        var art = install.VisualKitDir ?? artwork.EnsureSteamArtDir();
        var launchOptions = launchViaLauncher
            ? ""
            : GameRunner.BuildPlan(install, config, hardware).Arguments;

        var (_, artCount) = SteamIntegration.AddOrUpdateShortcut(
            account.ShortcutsPath, account.GridDir, exePath, startDir, icon, art, launchOptions, false);
        PushSteam();
        Toast($"Adicionado à Steam ({account.PersonaName}) com {artCount} artes oficiais.");
    }

    /// <summary>
    /// Uses the same account fallback as add. The toast tells the user whether a shortcut was
    /// actually removed.
    /// </summary>
    private void HandleSteamRemove(string userId)
    {
        var accounts = SteamIntegration.DiscoverAccounts();
        var account = accounts.FirstOrDefault(a => a.UserId == userId) ?? accounts.FirstOrDefault();
        if (account is null) throw new InvalidOperationException("Conta Steam não encontrada.");
        var removed = SteamIntegration.RemoveShortcut(account.ShortcutsPath, false);
        PushSteam();
        Toast(removed ? "Removido da biblioteca Steam (" + account.PersonaName + ")." : "O atalho não estava presente na Steam.");
    }

    /// <summary>
    /// Validates the folder, then persists it before anything else. The runtime sync only warns on
    /// failure. It then inspects with hashes, probes hardware again, rebuilds audio and artwork on
    /// the new romfs and rebinds the providers.
    /// </summary>
    private void SwitchInstallDir(string dir)
    {
        if (updateApplying) throw new InvalidOperationException("Aguarde a atualização terminar antes de trocar a instalação.");
        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de trocar a pasta de instalação.");
        // The folder must contain xenoblade2.exe at its top level.
        if (!File.Exists(Path.Combine(dir, "xenoblade2.exe")))
            throw new FileNotFoundException("A pasta escolhida não contém o executável do jogo.", dir);
        config.InstallPath = dir;
        // Saved before inspection, so the new path stays in config even if a later step throws.
        config.Save();
        try { SyncBundledRuntime(dir); }
        catch (Exception ex) { LauncherLog.Write($"runtime-sync switch warning: {ex.Message}"); }
        install = GameInstall.Inspect(dir, projectRoot, computeHashes: true);
        hardware = SystemProbe.Probe(install.InstallDir);
        audio = new GameAudio(install.RomfsDir, LauncherPaths.MediaCacheDir);
        artwork = new GameArtwork(install.RomfsDir, LauncherPaths.MediaCacheDir);
        BindContentProviders();
        audio.WarmupAsync(config.MusicTrack);
        artwork.WarmupAsync();
        PushFullState(true);
        Toast("Pasta de instalação atualizada.");
    }

    /// <summary>
    /// A .nup is checked before the game-running test, so it can be inspected while playing.
    /// Anything else is routed to either the save importer or the mod installer.
    /// </summary>
    private void HandleDrop(string filePath, string context)
    {
        if (updateApplying) throw new InvalidOperationException("Aguarde a atualização terminar antes de alterar a instalação.");

        // A dropped .nup is inspected for the setup pipeline instead of going to the save/mod importers.
        if (filePath.EndsWith(".nup", StringComparison.OrdinalIgnoreCase))
        {
            HandleSetupInspect(filePath, null);
            // During onboarding the UI stays where it is; otherwise it switches to the system
            // screen.
            if (!string.Equals(context, "onboarding", StringComparison.OrdinalIgnoreCase))
                Send(new JsonObject { ["t"] = "go", ["s"] = "system" });
            return;
        }

        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de importar saves ou instalar mods.");

        // A drop counts as a save when it is a .sav file, a folder containing bf2savefile.sav, or
        // any drop made in the "saves" context. Everything else goes to the mod installer.
        if (filePath.EndsWith(".sav", StringComparison.OrdinalIgnoreCase)
            || (Directory.Exists(filePath) && File.Exists(Path.Combine(filePath, "bf2savefile.sav")))
            || context == "saves")
        {
            var manager = new SaveManager(install.SaveUserDir, projectRoot);
            var result = manager.RestoreFromFile(filePath);
            PushSaves();
            Toast("Save importado: " + result.LandmarkName + ".");
        }
        else
        {
            if (unburgerRunning) throw new InvalidOperationException("Aguarde a instalação do Unburger terminar antes de instalar outros mods.");
            var manager = new ModManager(install);
            var pack = manager.InstallDroppedPack(filePath);
            PushMods();
            PushIni();
            PushSaves();
            Toast("'" + pack.DisplayName + "' instalado com sucesso.");
        }
    }

    // ---- Setup / Install NUP pipeline -----------------------------------------------------------
    private void HandleSetupPickNup()
    {
        if (setupRunning) throw new InvalidOperationException("Uma instalação já está em andamento.");
        var file = host.PickFile(
            "Selecionar pacote Xenoblade Chronicles 2 Switch 2 Edition (.nup)",
            "Pacote NUP (*.nup)",
            "*.nup");
        if (file is not null)
            HandleSetupInspect(file, null);
    }

    /// <summary>
    /// An empty target falls back to projectRoot/games. The preflight is stored and pushed with the
    /// current running flag, so inspecting during a run does not hide the progress.
    /// </summary>
    private void HandleSetupInspect(string nupPath, string? targetDir)
    {
        if (string.IsNullOrWhiteSpace(nupPath)) throw new ArgumentException("Selecione um arquivo .nup válido.");
        var resolvedTarget = string.IsNullOrWhiteSpace(targetDir) ? Path.Combine(projectRoot, "games") : targetDir;
        var preflight = setupPipeline.Inspect(nupPath, resolvedTarget, projectRoot);
        lastSetupPreflight = preflight;
        PushState("setup", new { running = setupRunning, preflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
        // When not ready, the pipeline's BlockingReason is shown as an error, or a generic message
        // if it gave none.
        var msg = preflight.ReadyToRun
            ? $"Pacote validado: {preflight.Nup.GameTitle} v{preflight.Nup.DisplayVersion} ({preflight.Nup.PackageCount} pacotes)."
            : preflight.BlockingReason ?? "Pacote verificado com pendências.";
        Toast(msg, error: !preflight.ReadyToRun);
    }

    private void HandleSetupStart(string nupPath, string? targetDir, bool forceRecompileAot)
    {
        // Fast check for a clear message; the atomic exchange below is the real claim.
        if (setupRunning) throw new InvalidOperationException("A instalação inicial já está em andamento.");
        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de iniciar a instalação.");
        if (string.IsNullOrWhiteSpace(nupPath)) throw new ArgumentException("Selecione um arquivo .nup antes de iniciar.");
        var resolvedTarget = string.IsNullOrWhiteSpace(targetDir) ? Path.Combine(projectRoot, "games") : targetDir;
        // Sets the flag and returns its previous value in one step. If two start or recompile
        // requests race past the first check, only one gets false and proceeds.
        if (Interlocked.Exchange(ref setupRunning, true)) throw new InvalidOperationException("A instalação inicial já está em andamento.");
        setupCts?.Dispose();
        setupCts = new CancellationTokenSource();
        var ct = setupCts.Token;
        PushState("setup", new { running = true, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
        Task.Run(async () =>
        {
            try
            {
                var request = new SetupRequest(nupPath, resolvedTarget, projectRoot, forceRecompileAot, true, 15L * 1024 * 1024 * 1024);
                var result = await setupPipeline.RunAsync(request, prog =>
                {
                    Send(new JsonObject
                    {
                        ["t"] = "setupProgress",
                        ["stage"] = prog.Stage,
                        ["stageIndex"] = prog.StageIndex,
                        ["stageCount"] = prog.StageCount,
                        ["percent"] = Math.Round(prog.Percent, 1),
                        ["detail"] = prog.Detail,
                        ["logLine"] = prog.LogLine,
                        ["isDone"] = prog.IsDone,
                        ["isError"] = prog.IsError
                    });
                }, ct);
                setupRunning = false;
                // Success is judged by xenoblade2.exe appearing in the target. If it appears, the
                // target becomes the install and everything is rebuilt as in SwitchInstallDir,
                // without the runtime sync. If not, the current install is only inspected again.
                if (File.Exists(Path.Combine(resolvedTarget, "xenoblade2.exe")))
                {
                    config.InstallPath = resolvedTarget;
                    config.Save();
                    install = GameInstall.Inspect(resolvedTarget, projectRoot, computeHashes: true);
                    hardware = SystemProbe.Probe(install.InstallDir);
                    audio = new GameAudio(install.RomfsDir, LauncherPaths.MediaCacheDir);
                    artwork = new GameArtwork(install.RomfsDir, LauncherPaths.MediaCacheDir);
                    BindContentProviders();
                    audio.WarmupAsync(config.MusicTrack);
                    artwork.WarmupAsync();
                }
                else
                {
                    install = GameInstall.Inspect(install.InstallDir, projectRoot, computeHashes: true);
                }
                PushFullState(true);
                Toast(result.Summary);
            }
            catch (OperationCanceledException)
            {
                setupRunning = false;
                Send(new JsonObject
                {
                    ["t"] = "setupProgress",
                    ["stage"] = "Cancelado",
                    ["stageIndex"] = 0,
                    ["stageCount"] = 6,
                    ["percent"] = 0,
                    ["detail"] = "Instalação cancelada pelo usuário.",
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("setup", new { running = false, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
                Toast("Instalação cancelada.", error: true);
            }
            catch (Exception ex)
            {
                setupRunning = false;
                LauncherLog.Write($"setup failed: {ex.Message}");
                Send(new JsonObject
                {
                    ["t"] = "setupProgress",
                    ["stage"] = "Erro",
                    ["stageIndex"] = 0,
                    ["stageCount"] = 6,
                    ["percent"] = 0,
                    ["detail"] = ex.Message,
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("setup", new { running = false, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
                Toast("Erro na instalação: " + ex.Message, error: true);
            }
        });
    }

    private void HandleSetupCancel()
    {
        if (setupRunning && setupCts != null && !setupCts.IsCancellationRequested)
        {
            setupCts.Cancel();
            Toast("Cancelando instalação...");
        }
    }

    /// <summary>
    /// Shares setupRunning and setupCts with setup, so the two exclude each other and setup.cancel
    /// also stops a recompile. It requires the exefs/main folder.
    /// </summary>
    private void HandleAotRecompile()
    {
        if (setupRunning) throw new InvalidOperationException("Uma operação de instalação ou recompilação já está em andamento.");
        if (playing || GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de recompilar o código nativo (AOT).");
        if (!install.HasExefsForAot)
            throw new InvalidOperationException("Pasta exefs/main não encontrada nesta instalação.");
        if (Interlocked.Exchange(ref setupRunning, true)) throw new InvalidOperationException("Uma operação de instalação ou recompilação já está em andamento.");
        setupCts?.Dispose();
        setupCts = new CancellationTokenSource();
        var ct = setupCts.Token;
        PushState("setup", new { running = true, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
        Task.Run(async () =>
        {
            try
            {
                var result = await setupPipeline.RecompileAotOnlyAsync(install.InstallDir, projectRoot, prog =>
                {
                    Send(new JsonObject
                    {
                        ["t"] = "setupProgress",
                        ["stage"] = prog.Stage,
                        ["stageIndex"] = prog.StageIndex,
                        ["stageCount"] = prog.StageCount,
                        ["percent"] = Math.Round(prog.Percent, 1),
                        ["detail"] = prog.Detail,
                        ["logLine"] = prog.LogLine,
                        ["isDone"] = prog.IsDone,
                        ["isError"] = prog.IsError
                    });
                }, ct);
                setupRunning = false;
                install = GameInstall.Inspect(install.InstallDir, projectRoot, computeHashes: true);
                PushFullState(true);
                Toast(result.Summary, "decide");
            }
            catch (OperationCanceledException)
            {
                setupRunning = false;
                Send(new JsonObject
                {
                    ["t"] = "setupProgress",
                    ["stage"] = "Cancelado",
                    ["stageIndex"] = 0,
                    ["stageCount"] = 1,
                    ["percent"] = 0,
                    ["detail"] = "Recompilação AOT cancelada.",
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("setup", new { running = false, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
                Toast("Recompilação AOT cancelada.", error: true);
            }
            catch (Exception ex)
            {
                setupRunning = false;
                LauncherLog.Write($"aot recompile failed: {ex.Message}");
                Send(new JsonObject
                {
                    ["t"] = "setupProgress",
                    ["stage"] = "Erro",
                    ["stageIndex"] = 0,
                    ["stageCount"] = 1,
                    ["percent"] = 0,
                    ["detail"] = ex.Message,
                    ["isDone"] = true,
                    ["isError"] = true
                });
                PushState("setup", new { running = false, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable });
                Toast("Erro ao recompilar AOT: " + ex.Message, error: true);
            }
        });
    }

    // ---- Auto-updater: check + install ---------------------------------------------------------

    // Checks for a new release once, updates cached state, and (for a manual check) pushes a toast
    // either way so the user gets feedback.
    private async Task RunUpdateCheckAsync(bool manual)
    {
        if (updateChecking || updateApplying) return;
        updateChecking = true;
        PushUpdaterState();
        try
        {
            // The whole check is cancelled after 20 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var result = await LauncherUpdater.CheckForUpdatesAsync(cts.Token);
            lastUpdateCheck = result;
            updateChecking = false;
            PushUpdaterState();
            if (result.HasUpdate)
            {
                LauncherLog.Write($"updater: new version available {result.LatestTag} (current v{result.CurrentVersion})");
                if (manual) Toast("Nova versão " + result.LatestTag + " disponível! Clique em Atualizar agora.", "decide");
            }
            else if (manual)
            {
                // The updater can report an error in its result without throwing; a manual check
                // shows that as an error toast.
                if (!string.IsNullOrWhiteSpace(result.Error)) Toast(result.Error!, "error", error: true);
                else Toast("Você já está na versão mais recente (v" + result.CurrentVersion + ").", "cursor");
            }
        }
        catch (Exception ex)
        {
            updateChecking = false;
            LauncherLog.Write($"updater: check error: {ex.Message}");
            PushUpdaterState();
            if (manual) Toast("Falha ao verificar atualizações: " + ex.Message, "error", error: true);
        }
    }

    /// <summary>
    /// Refused while the game or any long job runs, and only when the cached check reports an
    /// update. The flags are read without a lock, and the apply works from the cached release
    /// object.
    /// </summary>
    private void HandleUpdateApply()
    {
        if (updateApplying) throw new InvalidOperationException("Uma atualização já está em andamento.");
        if (playing || GameRunner.IsGameRunning()) throw new InvalidOperationException("Feche o jogo antes de aplicar a atualização.");
        if (setupRunning || dlssRunning || shaderRunning || unburgerRunning)
            throw new InvalidOperationException("Aguarde a operação em andamento terminar antes de atualizar.");
        var release = lastUpdateCheck;
        if (release is null || !release.HasUpdate)
            throw new InvalidOperationException("Nenhuma atualização pendente. Clique em Verificar atualizações primeiro.");

        updateApplying = true;
        updateCts?.Dispose();
        updateCts = new CancellationTokenSource();
        var ct = updateCts.Token;
        PushUpdaterState();

        var progressCallback = new Action<UpdateProgress>(prog =>
        {
            Send(new JsonObject
            {
                ["t"] = "updateProgress",
                ["stage"] = prog.Stage,
                ["percent"] = Math.Round(prog.Percent, 1),
                ["detail"] = prog.Detail,
                ["isDone"] = prog.IsDone,
                ["isError"] = prog.IsError
            });
        });

        Task.Run(async () =>
        {
            try
            {
                // Both the launcher folder and the install folder are passed, along with the
                // current exe path.
                var result = await LauncherUpdater.DownloadAndApplyAsync(release, projectRoot, install.InstallDir, Environment.ProcessPath, progressCallback, ct);
                // When the launcher itself was replaced, the new exe is started with
                // "--updated-from <pid>" and "--updated-version <tag>". After a 900 ms wait and
                // the process start, the window closes with updateApplying still set.
                if (result.LauncherReplaced && !string.IsNullOrEmpty(result.NewLauncherPath))
                {
                    Toast($"Atualização {result.TargetTag} aplicada! Reiniciando o launcher...", "decide");
                    await Task.Delay(900);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = result.NewLauncherPath!,
                        WorkingDirectory = Path.GetDirectoryName(result.NewLauncherPath!) ?? projectRoot,
                        ArgumentList = { "--updated-from", Environment.ProcessId.ToString(), "--updated-version", result.TargetTag ?? "" },
                        UseShellExecute = false,
                    });
                    host.Close();
                }
                else
                {
                    updateApplying = false;
                    install = GameInstall.Inspect(install.InstallDir, projectRoot, computeHashes: true);
                    // RunUpdateCheckAsync refuses to run while applying, so this field still holds
                    // the applied release. The cached check is changed to show no update and the
                    // new version as current.
                    lastUpdateCheck = lastUpdateCheck! with { HasUpdate = false, CurrentVersion = release.LatestVersion };
                    PushFullState(true);
                    Toast(result.Summary, "decide");
                }
            }
            catch (OperationCanceledException)
            {
                updateApplying = false;
                Send(new JsonObject
                {
                    ["t"] = "updateProgress",
                    ["stage"] = "Cancelado",
                    ["percent"] = 0,
                    ["detail"] = "Download da atualização cancelado.",
                    ["isDone"] = true,
                    ["isError"] = true,
                });
                PushUpdaterState();
                Toast("Atualização cancelada.", error: true);
            }
            catch (Exception ex)
            {
                updateApplying = false;
                LauncherLog.Write($"updater: apply failed: {ex.Message}");
                Send(new JsonObject
                {
                    ["t"] = "updateProgress",
                    ["stage"] = "Erro",
                    ["percent"] = 0,
                    ["detail"] = ex.Message,
                    ["isDone"] = true,
                    ["isError"] = true,
                });
                PushUpdaterState();
                Toast("Erro ao atualizar: " + ex.Message, "error", error: true);
            }
        });
    }

    /// <summary>
    /// Trips the token only while an apply is running and not already cancelling.
    /// </summary>
    private void HandleUpdateCancel()
    {
        if (updateApplying && updateCts != null && !updateCts.IsCancellationRequested)
        {
            updateCts.Cancel();
            Toast("Cancelando atualização...");
        }
    }

    /// <summary>
    /// Shared by PushUpdaterState and PushFullState, so both send the same updater shape.
    /// </summary>
    private object BuildUpdaterPayload() => new
    {
        currentVersion = LauncherUpdater.CurrentVersion,
        checking = updateChecking,
        applying = updateApplying,
        releasesPageUrl = LauncherUpdater.ReleasesPageUrl("norsavo", "XC2Recomp"),
        check = lastUpdateCheck
    };

    private void PushUpdaterState() => PushState("updater", BuildUpdaterPayload());

    // ---- Backend operations ---------------------------------------------------------------------
    private void OpenFolder(string what)
    {
        var target = what switch
        {
            "install" => install.InstallDir,
            "saves" => install.SaveUserDir,
            "backups" => LauncherPaths.SaveBackupsDir,
            "localization" => install.LocalizationDir,
            "user_mods" => Directory.Exists(Path.Combine(projectRoot, "work", "user_mods"))
                ? Path.Combine(projectRoot, "work", "user_mods") : Path.Combine(projectRoot, "mods"),
            "root" => projectRoot,
            "shaders" => install.ShaderCacheDir,
            "data" => LauncherPaths.DataDir,
            _ => install.InstallDir
        };
        // Created first so Explorer can open folders the game has not made yet; the path is quoted
        // to survive spaces.
        Directory.CreateDirectory(target);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = true });
    }

    private void OpenFileInShell(string path)
    {
        // A missing file gives an error toast instead of a shell failure.
        if (!File.Exists(path))
        {
            Toast("Arquivo ainda não existe nesta instalação.", "error", error: true);
            return;
        }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    // ---- State pushes ---------------------------------------------------------------------------
    private bool IsJpNamesActive()
    {
        var manager = new ModManager(install);
        var ini = IniSettings.Load(install.IniPath);
        var currentPack = ini.Get("Display", "resource_pack", "");
        return manager.IsJpNamesPack(currentPack);
    }

    /// <summary>
    /// Gathers every slice the UI uses into one "state" message. The top-level keys match the ones
    /// that the single PushState calls use, so a full push and a partial push update the same UI
    /// fields.
    /// </summary>
    private void PushFullState(bool includeHashes = false)
    {
        var bgmTracks = audio.ListBgmTracks();
        var saveCatalog = new SaveManager(install.SaveUserDir, projectRoot).Inspect(IsJpNamesActive());
        var mods = new ModManager(install).Inspect();
        var ini = IniSettings.Load(install.IniPath);
        var iniMap = ini.ToFlatMap();
        var steam = SteamIntegration.DiscoverAccounts();
        var plan = GameRunner.BuildPlan(install, config, hardware);
        var hint = GameRunner.RecommendPreset(hardware, install);
        var payload = new
        {
            t = "state",
            config,
            install,
            hardware,
            hardwareHint = hint,
            presets = LaunchPresets.All,
            launchPlan = plan,
            bgmTracks,
            saves = saveCatalog,
            mods,
            ini = iniMap,
            steam,
            setupBackend = new { name = setupPipeline.StatusName, available = setupPipeline.IsAvailable },
            setup = new { running = setupRunning, preflight = lastSetupPreflight, backendName = setupPipeline.StatusName, backendAvailable = setupPipeline.IsAvailable },
            dlss = new { running = dlssRunning },
            unburger = new { running = unburgerRunning },
            shaderBuild = new { running = shaderRunning },
            updater = BuildUpdaterPayload(),
            playing = new { active = playing, profile = activeLaunchProfile, startedAt = playingSince.ToString("HH:mm:ss") },
            logs = new { game = GameRunner.ReadLogTail(install.LogPath, 90), fidelity = GameRunner.ReadLogTail(install.FidelityPath, 60), launcher = GameRunner.ReadLogTail(LauncherLog.LogPath, 60) }
        };
        host.Post(JsonSerializer.Serialize(payload, JsonOpts));
    }

    /// <summary>
    /// Each of these helpers rebuilds its slice from disk and pushes only that key.
    /// </summary>
    private void PushSaves()
        => PushState("saves", new SaveManager(install.SaveUserDir, projectRoot).Inspect(IsJpNamesActive()));

    private void PushMods()
        => PushState("mods", new ModManager(install).Inspect());

    private void PushIni()
        => PushState("ini", IniSettings.Load(install.IniPath).ToFlatMap());

    private void PushSteam()
        => PushState("steam", SteamIntegration.DiscoverAccounts());

    private void PushLogs()
        => PushState("logs", new { game = GameRunner.ReadLogTail(install.LogPath, 90), fidelity = GameRunner.ReadLogTail(install.FidelityPath, 60), launcher = GameRunner.ReadLogTail(LauncherLog.LogPath, 60) });

    /// <summary>
    /// The message is {"t":"state", key: value}. Dictionary keys are written as given, while the
    /// value's properties are camelCased by JsonOpts.
    /// </summary>
    private void PushState(string key, object value)
    {
        var payload = new Dictionary<string, object?> { ["t"] = "state", [key] = value };
        host.Post(JsonSerializer.Serialize(payload, JsonOpts));
    }

    /// <summary>
    /// Posts the node as is, without JsonOpts, so its keys must already be in the casing the UI
    /// expects.
    /// </summary>
    private void Send(JsonNode n) => host.Post(n.ToJsonString());

    /// <summary>
    /// "sfx" is included only when non-empty, while "error" is always sent, defaulting to false.
    /// </summary>
    private void Toast(string text, string? sfx = null, bool error = false)
    {
        var n = new JsonObject { ["t"] = "toast", ["text"] = text, ["error"] = error };
        if (!string.IsNullOrEmpty(sfx)) n["sfx"] = sfx;
        Send(n);
    }
}
