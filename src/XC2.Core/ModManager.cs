/*
 * Manages translation resource packs and user mods for one game install, locating everything
 * through the InstallStatus paths given to the constructor. Inspect lists pack folders under the
 * localization directory and mod folders under the project root. SetActiveResourcePack writes the
 * chosen pack and a matching language number into the INI. InstallDroppedPack copies or converts a
 * dropped zip or folder into a pack folder. Each pack's optional manifest.json, read by
 * ReadPackManifest, supplies its name, version, language and flags, and both changing operations
 * refuse to run while the game is running.
 */
using System.IO.Compression;
using System.Text.Json;

namespace XC2.Core;

/// <summary>
/// Resource pack + mod management.
/// </summary>
public sealed class ModManager
{
    private readonly InstallStatus install;

    public ModManager(InstallStatus install) => this.install = install;

    /// <summary>
    /// Builds a fresh snapshot from disk and the INI on every call, so packs added by
    /// InstallDroppedPack show up on the next call.
    /// </summary>
    public ModsOverview Inspect()
    {
        var ini = IniSettings.Load(install.IniPath);
        // The active pack id is compared case-insensitively below; an empty value marks no pack as
        // active, since every listed id is non-empty.
        var active = ini.Get("Display", "resource_pack", "");

        var packs = new List<ResourcePackInfo>();
        if (Directory.Exists(install.LocalizationDir))
        {
            foreach (var dir in Directory.EnumerateDirectories(install.LocalizationDir).OrderBy(d => d))
            {
                var id = Path.GetFileName(dir);
                // Skipping dot-prefixed names also hides the .tmp_ working folders that
                // InstallDroppedPack creates while extracting a zip.
                if (string.IsNullOrEmpty(id) || id.StartsWith('.')) continue;
                var (files, bytes) = MeasureDir(dir);
                var manifest = ReadPackManifest(dir);
                // Mirrors IsJpNamesPack: these two ids count as JP-name packs even when their
                // manifest has no jp_names flag.
                var jp = manifest.JpNames
                    || id.Equals("pt-br-jp", StringComparison.OrdinalIgnoreCase)
                    || id.Equals("en-unburger", StringComparison.OrdinalIgnoreCase);
                packs.Add(new ResourcePackInfo(
                    Id: id,
                    DisplayName: FormatPackName(id, manifest.DisplayName),
                    Directory: dir,
                    FileCount: files,
                    SizeBytes: bytes,
                    IsActive: id.Equals(active, StringComparison.OrdinalIgnoreCase),
                    Kind: "localization",
                    Version: manifest.Version,
                    LanguageId: manifest.LanguageId,
                    JpNames: jp,
                    SourceUrl: manifest.SourceUrl,
                    PreservesPcMenu: manifest.PreservesPcMenu));
            }
        }

        var availablePacks = new List<ResourcePackInfo>();
        var userMods = new List<ResourcePackInfo>();
        var modsParent = Path.Combine(install.ProjectRoot, "mods");
        // A "mods" folder under the project root takes precedence; work/user_mods is used only
        // when that folder is absent.
        var userModsDir = Directory.Exists(modsParent)
            ? modsParent
            : Path.Combine(install.ProjectRoot, "work", "user_mods");
        if (Directory.Exists(userModsDir))
        {
            // Unlike localization packs, mods are listed in descending path order, are never
            // marked active and get no manifest data.
            foreach (var dir in Directory.EnumerateDirectories(userModsDir).OrderByDescending(d => d))
            {
                var id = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(id) || id.StartsWith('.')) continue;
                var (files, bytes) = MeasureDir(dir);
                userMods.Add(new ResourcePackInfo(
                    Id: id,
                    DisplayName: id,
                    Directory: dir,
                    FileCount: files,
                    SizeBytes: bytes,
                    IsActive: false,
                    Kind: "user_mod"));
            }
        }

        return new ModsOverview(active, install.LocalizationDir,
            packs.ToArray(), availablePacks.ToArray(), userMods.ToArray(), install.Addons);
    }

    /// <summary>True when pack expects Japanese item names in PC menus (PT under JP).</summary>
    public bool IsJpNamesPack(string? packId)
    {
        // Null, empty or whitespace ids give false without touching the disk.
        if (string.IsNullOrWhiteSpace(packId)) return false;
        if (packId.Equals("pt-br-jp", StringComparison.OrdinalIgnoreCase)
            || packId.Equals("en-unburger", StringComparison.OrdinalIgnoreCase))
            return true;
        var packDir = Path.Combine(install.LocalizationDir, packId);
        // A missing pack folder or manifest gives false through ReadPackManifest's default values.
        return ReadPackManifest(packDir).JpNames;
    }

    public void SetActiveResourcePack(string packId)
    {
        if (GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de alterar o pacote de recursos.");

        // Stays null when packId is empty, which clears the pack selection instead of choosing a
        // pack.
        PackManifestMeta? packManifest = null;
        if (!string.IsNullOrEmpty(packId))
        {
            var packDir = Path.Combine(install.LocalizationDir, packId);
            if (!Directory.Exists(packDir))
                throw new DirectoryNotFoundException($"Pacote '{packId}' não encontrado em localization/.");
            packManifest = ReadPackManifest(packDir);
        }

        var ini = IniSettings.Load(install.IniPath);
        ini.Set("Display", "resource_pack", packId);

        // Clearing the pack resets the language to "1". Otherwise the manifest's language wins;
        // failing that, ids starting with "pt" (e.g. "pt-br-jp") get 17 and "en-unburger" gets 0,
        // and any other id leaves the existing language entry as it was.
        if (string.IsNullOrEmpty(packId))
        {
            ini.Set("Display", "language", "1");
        }
        else
        {
            if (packManifest?.LanguageId is { } lang)
                ini.Set("Display", "language", lang.ToString());
            else if (packId.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
                ini.Set("Display", "language", "17");
            else if (packId.Equals("en-unburger", StringComparison.OrdinalIgnoreCase))
                ini.Set("Display", "language", "0");
        }
        ini.SaveAtomic();
        // The language is read back with a default of "1", so the log shows whatever the INI now
        // holds, even when this call left it unchanged.
        LauncherLog.Write($"mods: resource_pack set to '{packId}' (language={ini.Get("Display", "language", "1")})");
    }

    /// <summary>
    /// Accepts a .zip file or a folder; anything else, including a file with another extension,
    /// reaches the exception at the end. In both cases an ARH overlay conversion is tried first,
    /// and only when detection returns null is the content copied as a plain romfs pack. The
    /// returned info is never marked active.
    /// </summary>
    public ResourcePackInfo InstallDroppedPack(string sourcePath)
    {
        if (GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o jogo antes de instalar mods ou traduções.");

        Directory.CreateDirectory(install.LocalizationDir);

        if (File.Exists(sourcePath) && sourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using (var zipOv = ZipFile.OpenRead(sourcePath))
            {
                // Detection works on the already open archive; on a match the pack is built
                // directly from it and the method returns without extracting to disk.
                var spec = ArhOverlayBuilder.DetectFromZip(zipOv, Path.GetFileName(sourcePath));
                if (spec is not null)
                {
                    var built = ArhOverlayBuilder.BuildFromZip(install, zipOv, spec);
                    var (f, b) = MeasureDir(built.PackDir);
                    LauncherLog.Write($"mods: converted zip '{built.PackId}' ({built.ReplacedFiles} ARH entries, {b:N0} B)");
                    return new ResourcePackInfo(built.PackId, built.DisplayName, built.PackDir, f, b,
                        IsActive: false, Kind: "localization", Version: spec.Version,
                        LanguageId: built.LanguageId, JpNames: built.JpNames, SourceUrl: spec.SourceUrl,
                        PreservesPcMenu: built.PreservesPcMenu);
                }
            }

            // The plain-pack id comes from the zip's file name without its extension, passed
            // through SanitizePackId.
            var packId = ArhOverlayBuilder.SanitizePackId(Path.GetFileNameWithoutExtension(sourcePath));
            var destDir = Path.Combine(install.LocalizationDir, packId);
            var romfsDest = Path.Combine(destDir, "romfs");

            // The process id in the temp name keeps two running launchers from sharing one folder;
            // a leftover folder with the same name is cleared first.
            var tmpDir = Path.Combine(install.LocalizationDir, $".tmp_{packId}_{Environment.ProcessId}");
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            try
            {
                ExtractZipSafe(sourcePath, tmpDir);
                var srcRomfs = FindRomfsRoot(tmpDir);
                // An existing pack with the same id is deleted and replaced as a whole, not
                // merged.
                if (Directory.Exists(destDir)) Directory.Delete(destDir, true);
                Directory.CreateDirectory(romfsDest);
                CopyDirectorySafe(srcRomfs, romfsDest);
                CopyPackManifest(srcRomfs, destDir);
            }
            finally
            {
                // Runs whether or not extraction or copying threw, so the temp folder is removed
                // in both cases.
                if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            }

            var packManifest = ReadPackManifest(destDir);
            var (files, bytes) = MeasureDir(destDir);
            LauncherLog.Write($"mods: installed pack '{packId}' ({files} files, {bytes:N0} B)");
            return new ResourcePackInfo(packId, FormatPackName(packId, packManifest.DisplayName), destDir, files, bytes,
                IsActive: false, Kind: "localization", Version: packManifest.Version,
                LanguageId: packManifest.LanguageId, JpNames: packManifest.JpNames, SourceUrl: packManifest.SourceUrl,
                PreservesPcMenu: packManifest.PreservesPcMenu);
        }

        if (Directory.Exists(sourcePath))
        {
            var dirSpec = ArhOverlayBuilder.DetectFromDirectory(sourcePath);
            if (dirSpec is not null)
            {
                var built = ArhOverlayBuilder.BuildFromDirectory(install, dirSpec);
                var (f, b) = MeasureDir(built.PackDir);
                LauncherLog.Write($"mods: converted folder '{built.PackId}' ({built.ReplacedFiles} ARH entries, {b:N0} B)");
                return new ResourcePackInfo(built.PackId, built.DisplayName, built.PackDir, f, b,
                    IsActive: false, Kind: "localization", Version: dirSpec.Version,
                    LanguageId: built.LanguageId, JpNames: built.JpNames, SourceUrl: dirSpec.SourceUrl,
                    PreservesPcMenu: built.PreservesPcMenu);
            }

            // For folders the id comes from the folder's own name, passed through SanitizePackId.
            var packId = ArhOverlayBuilder.SanitizePackId(new DirectoryInfo(sourcePath).Name);
            var destDir = Path.Combine(install.LocalizationDir, packId);
            var romfsDest = Path.Combine(destDir, "romfs");
            var srcRomfs = FindRomfsRoot(sourcePath);
            // When the dropped folder already is the destination pack folder, copying is skipped,
            // because deleting destDir would delete the source itself; the pack is then only
            // re-read and measured.
            if (!Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath)).Equals(Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(destDir)) Directory.Delete(destDir, true);
                Directory.CreateDirectory(romfsDest);
                CopyDirectorySafe(srcRomfs, romfsDest);
                CopyPackManifest(srcRomfs, destDir);
            }

            var packManifest = ReadPackManifest(destDir);
            var (files, bytes) = MeasureDir(destDir);
            LauncherLog.Write($"mods: installed pack '{packId}' ({files} files, {bytes:N0} B)");
            return new ResourcePackInfo(packId, FormatPackName(packId, packManifest.DisplayName), destDir, files, bytes,
                IsActive: false, Kind: "localization", Version: packManifest.Version,
                LanguageId: packManifest.LanguageId, JpNames: packManifest.JpNames, SourceUrl: packManifest.SourceUrl,
                PreservesPcMenu: packManifest.PreservesPcMenu);
        }

        throw new InvalidOperationException("Arraste uma pasta de mod/tradução ou um arquivo .zip.");
    }

    /// <summary>
    /// Extrai o ZIP para <paramref name="destDir"/> impedindo “Zip Slip” (paths absolutos ou com ..).
    /// </summary>
    private static void ExtractZipSafe(string zipPath, string destDir)
    {
        // Trailing separators are trimmed and exactly one is added back, so the prefix check below
        // needs a real child path: with destination C:\x\tmp, an entry resolving to C:\x\tmpevil\a
        // does not start with C:\x\tmp\ and is rejected.
        var destFull = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var destPrefix = destFull + Path.DirectorySeparatorChar;

        Directory.CreateDirectory(destDir);
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Directory entries (ending in a slash) and entries that normalize to empty are
            // skipped; folders are created on demand for each file instead.
            var normalized = ArhOverlayBuilder.ValidateAndNormalizeArchivePath(entry.FullName);
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || string.IsNullOrEmpty(normalized))
                continue;

            var outPath = Path.GetFullPath(Path.Combine(destDir, normalized.Replace('/', Path.DirectorySeparatorChar)));
            // The first entry resolving outside the destination aborts the whole extraction; files
            // already written stay until the caller's cleanup removes them.
            if (!outPath.StartsWith(destPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Caminho inseguro fora do diretório destino: {entry.FullName}");

            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            entry.ExtractToFile(outPath, overwrite: true);
        }
    }

    /// <summary>
    /// Parsed view of manifest.json; the all-null, all-false value stands for a pack without a
    /// readable manifest.
    /// </summary>
    private sealed record PackManifestMeta(
        string? DisplayName,
        string? Version,
        int? LanguageId,
        bool JpNames,
        string? SourceUrl,
        bool PreservesPcMenu);

    /// <summary>
    /// Any failure, such as invalid JSON, an unreadable file or a root that is not an object,
    /// returns the default value for every field.
    /// </summary>
    private static PackManifestMeta ReadPackManifest(string packDir)
    {
        try
        {
            var path = Path.Combine(packDir, "manifest.json");
            if (!File.Exists(path)) return new(null, null, null, false, null, false);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            string? name = root.TryGetProperty("display_name", out var dn) && dn.ValueKind == JsonValueKind.String
                ? dn.GetString() : null;
            string? version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            // The language must be a JSON number; any other kind makes TryGetInt32 throw, and the
            // catch below then discards the whole manifest.
            int? lang = root.TryGetProperty("language", out var le) && le.TryGetInt32(out var lv) ? lv : null;
            // Only a JSON true sets the flag; the string "true" or the number 1 leaves it false,
            // and the same holds for preserves_pc_menu.
            bool jp = root.TryGetProperty("jp_names", out var jn) && jn.ValueKind == JsonValueKind.True;
            string? src = root.TryGetProperty("source_url", out var su) && su.ValueKind == JsonValueKind.String
                ? su.GetString() : null;
            bool pc = root.TryGetProperty("preserves_pc_menu", out var pcm) && pcm.ValueKind == JsonValueKind.True;
            return new(name, version, lang, jp, src, pc);
        }
        catch { return new(null, null, null, false, null, false); }
    }

    // A pack's manifest.json sits beside its romfs/ folder; ReadPackManifest reads it from the pack folder.
    private static void CopyPackManifest(string srcRomfs, string destDir)
    {
        // Copies only when the found root is literally named romfs, because only then is its
        // parent the pack folder; when FindRomfsRoot falls back to a plain folder, no manifest is
        // copied.
        var manifest = Path.Combine(Path.GetDirectoryName(srcRomfs)!, "manifest.json");
        if (Path.GetFileName(srcRomfs).Equals("romfs", StringComparison.OrdinalIgnoreCase) && File.Exists(manifest))
            File.Copy(manifest, Path.Combine(destDir, "manifest.json"), true);
    }

    /// <summary>
    /// Resolution order: a direct romfs child; else, when the folder holds exactly one subfolder
    /// and no files, that subfolder's romfs child or the subfolder itself; else the folder.
    /// Example: a zip holding only MyPack/romfs/... resolves to tmp/MyPack/romfs, while
    /// MyPack/data/... resolves to tmp/MyPack.
    /// </summary>
    private static string FindRomfsRoot(string dir)
    {
        var romfsSub = Path.Combine(dir, "romfs");
        if (Directory.Exists(romfsSub)) return romfsSub;
        var subs = Directory.GetDirectories(dir);
        if (subs.Length == 1 && Directory.GetFiles(dir).Length == 0)
        {
            var inner = Path.Combine(subs[0], "romfs");
            return Directory.Exists(inner) ? inner : subs[0];
        }
        return dir;
    }

    /// <summary>
    /// Recursive copy that overwrites existing targets and keeps the source tree's shape and names.
    /// </summary>
    private static void CopyDirectorySafe(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
        {
            var name = Path.GetFileName(f);
            var target = Path.Combine(dst, name);
            File.Copy(f, target, true);
        }
        foreach (var sub in Directory.EnumerateDirectories(src))
            CopyDirectorySafe(sub, Path.Combine(dst, Path.GetFileName(sub)));
    }

    /// <summary>
    /// Counts every file recursively; when enumeration fails, the totals gathered so far are
    /// returned, which is (0, 0) for a missing folder.
    /// </summary>
    private static (int files, long bytes) MeasureDir(string dir)
    {
        var files = 0; long bytes = 0;
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                files++; bytes += f.Length;
            }
        }
        catch { }
        return (files, bytes);
    }

    /// <summary>
    /// A non-blank manifest name is returned unchanged. Known ids map to fixed labels regardless of
    /// case; any other id has its underscores and hyphens turned into spaces, so "my_pack-v2"
    /// becomes "my pack v2".
    /// </summary>
    public static string FormatPackName(string id, string? manifestDisplayName = null)
    {
        if (!string.IsNullOrWhiteSpace(manifestDisplayName)) return manifestDisplayName;
        return id.ToLowerInvariant() switch
        {
            "ptbr" or "pt-br" or "pt_br" => "Tradução Português do Brasil (PT-BR)",
            "pt-br-jp" or "pt_br_jp" or "ptbr-jp" => "Tradução PT-BR (Nomes Originais JP)",
            "en-unburger" or "en_unburger" => "English — Unburger (Retradução JP)",
            _ => id.Replace('_', ' ').Replace('-', ' '),
        };
    }
}
