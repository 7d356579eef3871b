/*
 * Finds the project root, picks the game install folder and builds an InstallStatus snapshot of
 * that folder. Callers first get a root from FindProjectRoot, then pass it to ResolveInstallDir or
 * DiscoverInstallDirs to choose a folder, then pass both to Inspect. Inspect only reads the file
 * system and keeps no state between calls; the add-on name table is the one static data it shares.
 * Missing files become false flags, zero counts or empty strings rather than exceptions, except
 * where noted below.
 */
using System.Security.Cryptography;

namespace XC2.Core;

/// <summary>Locate pasta única de instalação e inspeção de estado.</summary>
public static class GameInstall
{
    public static string FindProjectRoot(string? hintPath = null)
    {
        // The bases are tried in order: the caller's hint, then the app's base folder, then the
        // current folder. The first match wins.
        var bases = new List<string>();
        if (!string.IsNullOrWhiteSpace(hintPath)) bases.Add(hintPath);
        bases.Add(AppContext.BaseDirectory);
        bases.Add(Environment.CurrentDirectory);

        foreach (var b in bases)
        {
            try
            {
                var d = new DirectoryInfo(b);
                // Each base checks itself and up to four ancestors. Started from bin/Debug/net8.0,
                // it checks that folder, then Debug, bin, the project folder and its parent. It
                // stops early at the file-system root, where Parent is null.
                for (int up = 0; up < 5 && d != null; up++, d = d.Parent)
                {
                    var g = Path.Combine(d.FullName, "games");
                    var w = Path.Combine(d.FullName, "work", "test");
                    var run = Path.Combine(d.FullName, "runtime");
                    var l = Path.Combine(d.FullName, "launcher", "XC2.Launcher.sln");
                    // Any single marker is enough: a data folder under games or work/test, one of
                    // the runtime executables, the game executable under games, or the launcher
                    // solution.
                    if (Directory.Exists(Path.Combine(g, "xenoblade2_data")) ||
                        Directory.Exists(Path.Combine(w, "xenoblade2_data")) ||
                        File.Exists(Path.Combine(run, "xenoblade2.exe")) ||
                        File.Exists(Path.Combine(run, "scarletnx.exe")) ||
                        File.Exists(Path.Combine(g, "xenoblade2.exe")) ||
                        File.Exists(l))
                        return d.FullName;
                }
            }
            catch { /* ignore */ }
        }

        // If nothing matches, the app base folder is returned with trailing separators removed,
        // even though it holds no markers.
        return Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public static string[] DiscoverInstallDirs(string projectRoot)
    {
        // Folders that contain the executable win. Only when neither has one does a merely
        // existing folder count. games always comes before work/test, and the result may be empty.
        var dirs = new List<string>();
        var g = Path.Combine(projectRoot, "games");
        var w = Path.Combine(projectRoot, "work", "test");
        if (File.Exists(Path.Combine(g, "xenoblade2.exe"))) dirs.Add(g);
        if (File.Exists(Path.Combine(w, "xenoblade2.exe"))) dirs.Add(w);
        if (dirs.Count == 0)
        {
            if (Directory.Exists(g)) dirs.Add(g);
            if (Directory.Exists(w)) dirs.Add(w);
        }
        return dirs.ToArray();
    }

    public static string ResolveInstallDir(LauncherConfig config, string projectRoot)
    {
        // A configured path is used only if the executable is actually in it. Otherwise an unset
        // or stale setting falls through to discovery.
        if (!string.IsNullOrWhiteSpace(config.InstallPath) && File.Exists(Path.Combine(config.InstallPath, "xenoblade2.exe")))
            return config.InstallPath;
        var found = DiscoverInstallDirs(projectRoot);
        if (found.Length > 0) return found[0];
        // The last resort is the games path, which may not exist. Callers must not assume the
        // returned folder is present.
        return Path.Combine(projectRoot, "games");
    }

    /// <summary>
    /// Keys are add-on file names and are matched without regard to case. Files that are not listed
    /// still appear in the report under a generic name.
    /// </summary>
    private static readonly Dictionary<string, (string FriendlyName, string Category)> KnownAddons =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["0100e95004039001.romfs"] = ("Torna — The Golden Country", "Expansão de História"),
            ["0100e95004039002.romfs"] = ("Pacote de Itens Úteis (Expansion Pass)", "Itens & Recompensas"),
            ["0100e95004039003.romfs"] = ("Novas Missões & Desafios", "Missões"),
            ["0100e95004039004.romfs"] = ("Novas Blades Raras & Challenge Battle", "Blades & Desafios"),
            ["0100e95004039005.romfs"] = ("Licença Expansion Pass (A)", "Chave de Conteúdo"),
            ["0100e95004039006.romfs"] = ("Licença Expansion Pass (B)", "Chave de Conteúdo"),
            ["0100e95004039063.romfs"] = ("Vozes em Japonês (Áudio Original)", "Pacote de Idioma"),
        };

    public static InstallStatus Inspect(string installDir, string projectRoot, bool computeHashes = false)
    {
        var xenExe = Path.Combine(installDir, "xenoblade2.exe");
        var codeDll = Path.Combine(installDir, "xenoblade2_code.dll");
        var ini = Path.Combine(installDir, "xenoblade2.ini");
        var dataDir = Path.Combine(installDir, "xenoblade2_data");
        var romfs = Path.Combine(dataDir, "romfs");
        var saveRaw = Path.Combine(dataDir, "save", "user");
        var locDir = Path.Combine(dataDir, "localization");
        var addonsDir = Path.Combine(dataDir, "addons");
        var cacheDir = Path.Combine(installDir, "shader_cache");
        var logPath = Path.Combine(installDir, "xenoblade2.log");
        var fidelityPath = Path.Combine(installDir, "fidelity.txt");
        var controlNacp = Path.Combine(dataDir, "control", "control.nacp");

        bool exePresent = File.Exists(xenExe);
        bool codePresent = File.Exists(codeDll);
        bool romfsPresent = File.Exists(Path.Combine(romfs, "bf2.ard"));
        // DLSS counts as present only when both DLLs exist, and only then is its version looked
        // up.
        bool dlssPresent = File.Exists(Path.Combine(installDir, "nvngx_dlss.dll")) && File.Exists(Path.Combine(installDir, "snx_dlss.dll"));
        string? dlssVersion = dlssPresent ? DlssDownloader.GetInstalledVersion(installDir) : null;
        bool patchPresent = File.Exists(controlNacp) ||
                            File.Exists(Path.Combine(dataDir, "control.nacp"));
        bool iniPresent = File.Exists(ini);
        bool exefsPresent = File.Exists(Path.Combine(dataDir, "exefs", "main"));

        var hintsPath = Path.Combine(installDir, "xenoblade2.hints");
        int hintCount = 0;
        bool hintFresh = false;
        if (File.Exists(hintsPath))
        {
            try
            {
                // Only non-blank lines are counted. The hints are fresh when they were written
                // more than 15 seconds after the code DLL. A DLL at 12:00:00 with hints at
                // 12:00:10 gives false, and hints at 12:00:20 give true.
                hintCount = File.ReadLines(hintsPath).Count(l => !string.IsNullOrWhiteSpace(l));
                if (codePresent)
                    hintFresh = File.GetLastWriteTimeUtc(hintsPath) > File.GetLastWriteTimeUtc(codeDll).AddSeconds(15);
            }
            catch { /* ignore */ }
        }
        string exeSha = "", dllSha = "";
        // The time is local. DateTime.MinValue marks a missing executable.
        DateTime exeMtime = exePresent ? File.GetLastWriteTime(xenExe) : DateTime.MinValue;
        if (computeHashes)
        {
            // Hashing reads the whole file, so it runs only on request. Only the first 12 of the
            // 64 hex characters are kept.
            if (exePresent) exeSha = QuickSha256(xenExe).Substring(0, 12);
            if (codePresent) dllSha = QuickSha256(codeDll).Substring(0, 12);
        }

        int cacheFiles = 0;
        long cacheBytes = 0;
        int shaderCount = 0;
        bool gpuStampValid = false;
        if (Directory.Exists(cacheDir))
        {
            try
            {
                // Every file under the cache counts, including the shader file. An I/O error
                // partway through leaves the totals as far as they got.
                foreach (var f in new DirectoryInfo(cacheDir).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    cacheFiles++;
                    cacheBytes += f.Length;
                }
                var snxsPath = Path.Combine(cacheDir, "xc2_shaders.snxs");
                if (File.Exists(snxsPath))
                {
                    using var fs = File.OpenRead(snxsPath);
                    Span<byte> hdr = stackalloc byte[16];
                    // The shader count is read only when all 16 header bytes are read and they
                    // start with the SNXS tag. It is the 32-bit integer at offset 8, in the
                    // machine's byte order.
                    if (fs.Read(hdr) == 16 && hdr[0] == 'S' && hdr[1] == 'N' && hdr[2] == 'X' && hdr[3] == 'S')
                        shaderCount = BitConverter.ToInt32(hdr.Slice(8, 4));
                }
                gpuStampValid = File.Exists(Path.Combine(cacheDir, "vk_precompile.stamp")) &&
                                File.Exists(Path.Combine(cacheDir, "vk_pipelines.bin"));
            }
            catch { /* ignore */ }
        }

        var addons = new List<DlcAddonInfo>();
        if (Directory.Exists(addonsDir))
        {
            // Add-ons are sorted by path so the order stays stable. The title id is the file name
            // without its extension.
            foreach (var f in Directory.EnumerateFiles(addonsDir, "*.romfs").OrderBy(f => f))
            {
                var info = new FileInfo(f);
                var filename = info.Name;
                var titleId = Path.GetFileNameWithoutExtension(filename);
                if (!KnownAddons.TryGetValue(filename, out var friendly))
                    friendly = (FriendlyName: "Addon " + titleId, Category: "DLC");
                addons.Add(new DlcAddonInfo(filename, titleId, friendly.FriendlyName, friendly.Category, info.Length, Present: true));
            }
        }

        // The edition is chosen by comparing full paths without regard to case. work/test and
        // games get fixed labels, and any other folder is called custom.
        var installFull = Path.GetFullPath(installDir).TrimEnd('\\');
        var testFull = Path.GetFullPath(Path.Combine(projectRoot, "work", "test")).TrimEnd('\\');
        var gamesFull = Path.GetFullPath(Path.Combine(projectRoot, "games")).TrimEnd('\\');
        string edition;
        if (installFull.Equals(testFull, StringComparison.OrdinalIgnoreCase))
            edition = "Switch 2 Edition 3.0.1 · Teste Único (work/test)";
        else if (installFull.Equals(gamesFull, StringComparison.OrdinalIgnoreCase))
            edition = "Switch 2 Edition 3.0.1 · Produção (games)";
        else
            edition = "Instalação Personalizada";

        string? kitDir = null;
        // The first kit folder that exists wins, with assets/visual_kit checked before the work
        // kit. kitDir stays null if neither exists.
        foreach (var candidate in new[]
                 {
                     Path.Combine(projectRoot, "assets", "visual_kit"),
                     Path.Combine(projectRoot, "work", "visual_identity_kit", "v2_native", "kit"),
                 })
            if (Directory.Exists(candidate)) { kitDir = candidate; break; }

        return new InstallStatus(
            installDir, projectRoot, edition,
            exePresent, codePresent, romfsPresent, dlssPresent, patchPresent, iniPresent,
            xenExe, ini, romfs, saveRaw, locDir, addonsDir, cacheDir, logPath, fidelityPath,
            exeSha, dllSha, exeMtime, cacheFiles, cacheBytes, shaderCount, gpuStampValid, addons.ToArray(), kitDir,
            exePresent && codePresent && romfsPresent,
            DiscoverInstallDirs(projectRoot),
            dlssVersion,
            hintCount, hintFresh, exefsPresent);
    }

    public static string QuickSha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}
