/*
 * Gathers, backs up and restores Xenoblade Chronicles 2 save files. Inspect parses the active
 * bf2savefile.sav and irasavefile.sav. It lists snapshot folders from the backups directory and
 * the project's saves folder, flags those whose hash equals the active main save, and scans
 * emulator save roots. CreateBackup copies the active files into a timestamped folder with a
 * manifest.json whose label Inspect later reads back. RestoreFromFile auto-backs up a differing
 * active save before overwriting it. Every copy goes through CopyAtomic, and each write is
 * re-hashed afterwards.
 */
using System.IO;

namespace XC2.Core;

/// <summary>
/// Gerenciador de saves: detecta save ativo, valida integridade SHA-256,
/// cria/lista backups e restaura saves.
/// </summary>
public sealed class SaveManager
{
    private readonly string activeSaveDir;
    private readonly string projectRoot;
    private readonly string backupsDir;

    /// <summary>
    /// When backupsDir is null, LauncherPaths.SaveBackupsDir is used. The folder is created up
    /// front so that CreateBackup can add subfolders without further checks.
    /// </summary>
    public SaveManager(string activeSaveDir, string projectRoot, string? backupsDir = null)
    {
        this.activeSaveDir = activeSaveDir;
        this.projectRoot = projectRoot;
        this.backupsDir = backupsDir ?? LauncherPaths.SaveBackupsDir;
        Directory.CreateDirectory(this.backupsDir);
    }

    public SaveOverview Inspect(bool jpNames = false)
    {
        var bf2 = Path.Combine(activeSaveDir, "bf2savefile.sav");
        var ira = Path.Combine(activeSaveDir, "irasavefile.sav");
        ParsedSaveInfo? activeMain = File.Exists(bf2) ? SaveParser.ParseFile(bf2, portuguese: true, jpNames: jpNames) : null;
        ParsedSaveInfo? activeTorna = File.Exists(ira) ? SaveParser.ParseFile(ira, portuguese: true, jpNames: jpNames) : null;

        // Stays empty when there is no active main save, and the match flags below require a
        // non-empty hash, so no snapshot is marked as matching in that case.
        var hashActive = activeMain?.Sha256 ?? "";

        var snaps = new List<SaveSnapshotEntry>();
        // Keyed by full path, compared case-insensitively. If the project saves folder is the same
        // as backupsDir, each folder is listed once, as a "backup" entry, because that directory
        // is scanned first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (Directory.Exists(backupsDir))
        {
            // Folder names are sorted in descending ordinal order. CreateBackup names start with a
            // yyyyMMdd-HHmmss stamp, so the newest of those come first.
            foreach (var d in Directory.EnumerateDirectories(backupsDir).OrderByDescending(d => d))
            {
                var f = Path.Combine(d, "bf2savefile.sav");
                if (!File.Exists(f) || !seen.Add(Path.GetFullPath(f))) continue;

                // Uses the manifest label when present, otherwise the bare folder name.
                var displayName = ReadManifestLabel(d) ?? Path.GetFileName(d);
                var info = SaveParser.ParseFile(f, portuguese: true, jpNames: jpNames);
                snaps.Add(new SaveSnapshotEntry(
                    "bkp:" + Path.GetFileName(d),
                    displayName, "backup", f, info,
                    !string.IsNullOrEmpty(hashActive) && info.Sha256 == hashActive));
            }
        }

        // The second source is the "saves" folder under projectRoot. Its entries get the "local:"
        // id prefix and the "manual" kind.
        var projectBkp = Path.Combine(projectRoot, "saves");
        if (Directory.Exists(projectBkp))
        {
            foreach (var d in Directory.EnumerateDirectories(projectBkp).OrderByDescending(d => d))
            {
                var f = Path.Combine(d, "bf2savefile.sav");
                if (!File.Exists(f) || !seen.Add(Path.GetFullPath(f))) continue;

                var displayName = ReadManifestLabel(d) ?? Path.GetFileName(d);
                var info = SaveParser.ParseFile(f, portuguese: true, jpNames: jpNames);
                snaps.Add(new SaveSnapshotEntry(
                    "local:" + Path.GetFileName(d),
                    displayName, "manual", f, info,
                    !string.IsNullOrEmpty(hashActive) && info.Sha256 == hashActive));
            }
        }

        // Emulator save candidates
        var emuDirs = DetectEmulatorSaveDirs();
        // A candidate is kept only if its bf2savefile.sav parses as valid. An exception in one
        // folder skips only that folder.
        var emuCandidates = new List<EmulatorSaveCandidate>();
        foreach (var dir in emuDirs)
        {
            try
            {
                var f = Path.Combine(dir, "bf2savefile.sav");
                if (!File.Exists(f)) continue;
                var info = SaveParser.ParseFile(f, portuguese: true, jpNames: jpNames);
                if (!info.IsValid) continue;

                bool hasIra = File.Exists(Path.Combine(dir, "irasavefile.sav"));
                emuCandidates.Add(new EmulatorSaveCandidate(
                    InferEmulatorName(dir), dir, f, info, hasIra));
            }
            catch { /* skip unreadable dirs */ }
        }

        // Option files are reported only as present or absent. Snapshots keep their scan order:
        // backups first, then project saves.
        return new SaveOverview(
            activeMain, activeTorna,
            File.Exists(Path.Combine(activeSaveDir, "bf2option.sav")),
            File.Exists(Path.Combine(activeSaveDir, "iraoption.sav")),
            activeSaveDir, backupsDir,
            snaps.ToArray(), emuDirs, emuCandidates.ToArray());
    }

    public SaveSnapshotEntry CreateBackup(string? label = null)
    {
        var src = Path.Combine(activeSaveDir, "bf2savefile.sav");
        if (!File.Exists(src))
            throw new FileNotFoundException("Nenhum bf2savefile.sav ativo encontrado para backup.");

        var info = SaveParser.ParseFile(src, portuguese: true);
        // The stamp is local time to the second. Two backups with the same tag in the same second
        // share one folder, and the later copies overwrite the earlier ones.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The tag comes from the custom label or, when the label is blank, from the landmark name.
        // It is sanitized for use in a folder name.
        var tag = SanitizeName(string.IsNullOrWhiteSpace(label) ? info.LandmarkName : label!);
        var dst = Path.Combine(backupsDir, stamp + "_" + tag);
        Directory.CreateDirectory(dst);

        // Only bf2savefile.sav was required above; any of the other three that is missing is
        // simply not copied.
        foreach (var name in new[] { "bf2savefile.sav", "bf2option.sav", "iraoption.sav", "irasavefile.sav" })
        {
            var from = Path.Combine(activeSaveDir, name);
            if (File.Exists(from)) CopyAtomic(from, Path.Combine(dst, name));
        }

        // The default label is "landmark · playtime"; a custom label is trimmed. This label is
        // what ReadManifestLabel returns as the display name in Inspect.
        var manifest = new
        {
            label = string.IsNullOrWhiteSpace(label)
                ? $"{info.LandmarkName} · {info.PlayTimeFormatted}"
                : label!.Trim(),
            createdAt = DateTime.Now.ToString("O"),
            bf2Sha256 = info.Sha256,
            region = info.RegionName,
            landmark = info.LandmarkName,
            leader = info.LeaderName,
            blade = info.ActiveBladeName,
            level = info.LeaderLevel,
            playtime = info.PlayTimeFormatted,
            gold = info.Gold,
        };

        File.WriteAllText(Path.Combine(dst, "manifest.json"),
            System.Text.Json.JsonSerializer.Serialize(manifest,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // Verify SHA-256 of the snapshot we just wrote.
        var dstSav = Path.Combine(dst, "bf2savefile.sav");
        // The copy is parsed again and its hash compared with the source's. This compares exactly,
        // while RestoreFromFile compares ignoring case.
        var verify = SaveParser.ParseFile(dstSav, portuguese: true);
        if (verify.Sha256 != info.Sha256)
            throw new IOException("Falha na verificação SHA-256 do backup criado.");

        LauncherLog.Write($"saves: backup created at {dst} (sha={info.Sha256[..12]})");
        // Marked as matching the active save, since it was just copied from it.
        return new SaveSnapshotEntry("bkp:" + Path.GetFileName(dst), manifest.label, "backup", dstSav, verify, true);
    }

    public ParsedSaveInfo RestoreFromFile(string sourceSavPath)
    {
        if (GameRunner.IsGameRunning())
            throw new InvalidOperationException("Feche o Xenoblade Chronicles 2 antes de trocar ou restaurar saves.");

        // A folder is accepted and resolved to the bf2savefile.sav inside it, so a snapshot folder
        // can be passed directly.
        if (Directory.Exists(sourceSavPath))
        {
            var inner = Path.Combine(sourceSavPath, "bf2savefile.sav");
            if (!File.Exists(inner))
                throw new FileNotFoundException("A pasta selecionada não contém bf2savefile.sav.");
            sourceSavPath = inner;
        }

        if (!File.Exists(sourceSavPath))
            throw new FileNotFoundException("Arquivo de save não encontrado.", sourceSavPath);

        var info = SaveParser.ParseFile(sourceSavPath, portuguese: true);
        // Validity is checked before anything in the active folder is touched.
        if (!info.IsValid)
            throw new InvalidDataException("O arquivo selecionado não é um save válido de Xenoblade Chronicles 2 (magic/tamanho incompatível).");

        var active = Path.Combine(activeSaveDir, "bf2savefile.sav");
        // An auto-backup is made only when an active save exists and its hash differs from the
        // source. Restoring an identical save therefore creates no extra snapshot. If CreateBackup
        // throws, the restore stops before the active save is overwritten.
        if (File.Exists(active))
        {
            var h = GameInstall.QuickSha256(active);
            if (!h.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                CreateBackup("Auto-backup antes da troca");
        }

        // Needed when the active folder does not exist yet.
        Directory.CreateDirectory(activeSaveDir);
        // Only bf2savefile.sav is replaced; irasavefile.sav and the option files in the active
        // folder are left as they were.
        CopyAtomic(sourceSavPath, active);

        var post = SaveParser.ParseFile(active, portuguese: true);
        if (!post.Sha256.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Erro de integridade SHA-256 após gravar o save ativo.");

        LauncherLog.Write($"saves: restored {sourceSavPath} -> {active} (sha={post.Sha256[..12]})");
        return post;
    }

    /// <summary>
    /// Copia todos os .sav do save ativo para uma pasta externa (você escolhe). Não toca nos
    /// jogos. Retorna o caminho da pasta de destino.
    /// </summary>
    public string ExportActiveToFolder(string destinationFolder)
    {
        // The main save must exist before anything is exported; the other three files are copied
        // only if present.
        var active = Path.Combine(activeSaveDir, "bf2savefile.sav");
        if (!File.Exists(active))
            throw new FileNotFoundException("Nenhum save ativo encontrado para exportar.");

        Directory.CreateDirectory(destinationFolder);
        int copied = 0;
        foreach (var name in new[] { "bf2savefile.sav", "bf2option.sav", "iraoption.sav", "irasavefile.sav" })
        {
            var from = Path.Combine(activeSaveDir, name);
            if (File.Exists(from)) { CopyAtomic(from, Path.Combine(destinationFolder, name)); copied++; }
        }
        LauncherLog.Write($"saves: exported {copied} files to {destinationFolder}");
        return destinationFolder;
    }

    /// <summary>
    /// Searches recursively under each emulator root in roaming application data. Each folder
    /// holding a bf2savefile.sav is added once, compared case-insensitively. An exception stops the
    /// scan of that root but keeps folders already found and moves on to the next root.
    /// </summary>
    public static string[] DetectEmulatorSaveDirs()
    {
        var candidates = new List<string>();
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string[] emuRoots =
        [
            Path.Combine(appData, "Ryujinx",  "bis", "user", "save"),
            Path.Combine(appData, "yuzu",     "nand", "user", "save"),
            Path.Combine(appData, "sudachi",  "nand", "user", "save"),
            Path.Combine(appData, "citron",   "nand", "user", "save"),
            Path.Combine(appData, "eden",     "nand", "user", "save"),
        ];

        foreach (var root in emuRoots)
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var f in Directory.EnumerateFiles(root, "bf2savefile.sav", SearchOption.AllDirectories))
                {
                    var dir = Path.GetDirectoryName(f);
                    if (dir is not null && !candidates.Contains(dir, StringComparer.OrdinalIgnoreCase))
                        candidates.Add(dir);
                }
            }
            catch { /* skip unreadable roots */ }
        }
        return candidates.ToArray();
    }

    /// <summary>
    /// The first substring match wins, in the order written. For example, a path containing both
    /// "yuzu" and "eden" yields "Eden". A null path is treated as empty and yields "Emulador".
    /// </summary>
    public static string InferEmulatorName(string dirPath)
    {
        var lower = (dirPath ?? "").ToLowerInvariant();
        if (lower.Contains("ryujinx")) return "Ryujinx";
        if (lower.Contains("eden"))    return "Eden";
        if (lower.Contains("sudachi")) return "Sudachi";
        if (lower.Contains("citron"))  return "Citron";
        if (lower.Contains("yuzu"))    return "Yuzu";
        return "Emulador";
    }

    /// <summary>
    /// Returns null when the manifest is missing, has no "label" property, or fails to parse. A
    /// label whose type makes GetString throw is also caught and returns null.
    /// </summary>
    private static string? ReadManifestLabel(string dir)
    {
        try
        {
            var mPath = Path.Combine(dir, "manifest.json");
            if (!File.Exists(mPath)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(mPath));
            if (doc.RootElement.TryGetProperty("label", out var lEl))
                return lEl.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The copy goes to a temporary sibling named with the process id, and a single move with
    /// overwrite then replaces the destination. Readers therefore see either the old file or the
    /// complete new one.
    /// </summary>
    private static void CopyAtomic(string src, string dst)
    {
        var tmp = dst + ".tmp." + Environment.ProcessId;
        File.Copy(src, tmp, overwrite: true);
        File.Move(tmp, dst, overwrite: true);
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_', turns spaces into '_' and drops everything else. It then
    /// trims leading and trailing underscores and cuts the result to 32 characters. For example,
    /// "Old Town 2!" becomes "Old_Town_2", and "!!!" becomes "backup".
    /// </summary>
    private static string SanitizeName(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c) || c is '-' or '_') sb.Append(c);
            else if (c == ' ') sb.Append('_');
        }
        var name = sb.ToString().Trim('_');
        return string.IsNullOrEmpty(name) ? "backup" : name[..Math.Min(32, name.Length)];
    }
}
