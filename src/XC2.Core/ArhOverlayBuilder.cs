/*
 * Builds an installable overlay package that redirects chosen entries of the bf2.arh index to new
 * data appended after bf2.ard, leaving bf2.ard untouched. The Detect methods scan a ZIP or folder,
 * validate every path, strip a romfs or single wrapper prefix, and classify the contents into an
 * OverlayBuildSpec, return null, or throw for recognised older-format packages. The Build methods
 * hand BuildOverlay a reader delegate. BuildOverlay maps each virtual path through Arh1Index,
 * writes 16-byte-aligned payloads into a temporary bf2.ard.append (optionally after a preserved
 * menu append), patches an index buffer, re-reads and verifies it, and writes manifest.json with
 * SHA-256 hashes. Only then is the temporary folder swapped into place, and the spec's source keys
 * must be ones the chosen reader understands: entry names for ZIPs, file paths for folders.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace XC2.Core;

/// <summary>
/// Gerador de pacotes de overlay romfs para Xenoblade Chronicles 2 — Switch 2 Edition 3.0.1.
///
/// O overlay NÃO reescreve bf2.ard:
///   1) bf2.ard fica intacto;
///   2) os bytes novos são gravados em bf2.ard.append, a partir do fim de bf2.ard (depois do
///      prefixo opcional do menu original), alinhados a 0x10;
///   3) as entradas correspondentes do índice bf2.arh passam a apontar para esses offsets;
///   4) bf2.arh, bf2.ard.append e manifest.json são instalados numa pasta de localização.
/// </summary>
public static class ArhOverlayBuilder
{
    /// <summary>
    /// Upper bound of 256 MiB (256 * 1024 * 1024 bytes) for any single payload; it is checked
    /// against declared sizes before reading and again while streaming a ZIP entry, which also
    /// keeps every size within the uint the index stores.
    /// </summary>
    private const long MaxSingleEntryBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Pack ID and display name used when the ub/ layout is detected; BuildOverlay overrides can
    /// still replace both.
    /// </summary>
    private const string UnburgerDefaultPackId = "en-unburger";
    private const string UnburgerDefaultDisplayName = "English — Unburger (Retradução JP)";

    /// <summary>
    /// Maps a bdat/&lt;code&gt;/ folder name, case-insensitively, to the numeric language ID stored
    /// in the spec and manifest; a code missing here makes language inference return null.
    /// </summary>
    private static readonly Dictionary<string, int> BdatLanguageMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jp"] = 0, ["gb"] = 1, ["fr"] = 2, ["ge"] = 3, ["it"] = 4, ["sp"] = 5,
        ["cn"] = 6, ["kr"] = 7, ["tw"] = 10,
    };
    /// <summary>
    /// Top-level romfs folder names; a lone root folder with one of these names is treated as real
    /// romfs content rather than as a wrapper folder to strip.
    /// </summary>
    private static readonly HashSet<string> RomfsTopDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "ub", "bdat", "menu", "stream", "sound", "effect", "model", "chr", "map",
        "script", "system", "movie", "exefs",
    };

    /// <summary>
    /// One source file: its validated slash-normalised path, the key the reader delegates use to
    /// open it (ZIP entry name or absolute file path) and its length in bytes.
    /// </summary>
    private sealed record SourceItem(string NormPath, string SourceKey, long Size);

    /// <summary>Valida caminho de uma entrada do ZIP contra Zip-Slip e caminhos absolutos.</summary>
    public static string ValidateAndNormalizeArchivePath(string rawEntryPath)
    {
        // Rejects null, empty and embedded NUL; for example "mods\\romfs//bdat/x.bdat" becomes
        // "mods/romfs/bdat/x.bdat", while "a/../b" or "C:/x" throws.
        if (string.IsNullOrEmpty(rawEntryPath) || rawEntryPath.IndexOf('\0') >= 0)
            throw new InvalidDataException("Entrada vazia ou inválida no arquivo compactado.");
        var p = rawEntryPath.Replace('\\', '/');
        // A colon anywhere is refused, which covers drive letters and also any plain file name
        // that contains a colon.
        if (p.StartsWith('/') || p.Contains(':'))
            throw new InvalidDataException("Caminho absoluto proibido no pacote: " + rawEntryPath);
        // RemoveEmptyEntries collapses doubled and trailing slashes, so a directory entry "dir/"
        // normalises to "dir".
        var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var seg in parts)
            if (seg == "." || seg == "..")
                throw new InvalidDataException("Caminho inseguro (Zip-Slip) detectado: " + rawEntryPath);
        // The result never starts with a slash; callers prepend "/" themselves when forming index
        // paths.
        return string.Join('/', parts);
    }

    /// <summary>
    /// Every entry is validated before any classification, so a single unsafe name makes the whole
    /// archive throw.
    /// </summary>
    public static OverlayBuildSpec? DetectFromZip(ZipArchive zip, string zipFileName)
    {
        var items = new List<SourceItem>();
        foreach (var e in zip.Entries)
        {
            var norm = ValidateAndNormalizeArchivePath(e.FullName);
            // Directory entries are recognised by the raw name, because normalisation has already
            // removed the trailing separator.
            if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\') || string.IsNullOrEmpty(norm))
                continue;
            // Size is the entry's declared uncompressed length; here it only feeds the detection
            // heuristics.
            items.Add(new SourceItem(norm, e.FullName, e.Length));
        }
        // The archive file name without extension becomes the source name used for the
        // older-format refusal and for the generated pack ID.
        var sourceName = Path.GetFileNameWithoutExtension(zipFileName);
        // The callback returns up to the first 16 bytes of an entry, looping because a
        // decompression stream may return fewer bytes per Read than requested.
        return DetectFromItems(items, sourceName, sourceKey =>
        {
            var e = zip.GetEntry(sourceKey) ?? throw new FileNotFoundException("Entrada ausente no ZIP.", sourceKey);
            using var s = e.Open();
            // Length is clamped to 0..16: a 5-byte entry gets a 5-byte buffer, and a negative
            // result of the int cast becomes 0.
            var head = new byte[Math.Min(16, Math.Max(0, (int)e.Length))];
            int r = 0;
            while (r < head.Length)
            {
                int n = s.Read(head, r, head.Length - r);
                if (n <= 0)
                    break;
                r += n;
            }
            // A short read returns only the bytes actually obtained, so callers must check the
            // length before parsing.
            return r == head.Length ? head : head[..r];
        });
    }

    /// <summary>
    /// Each relative path goes through the same validation as ZIP names, and the source key is the
    /// absolute file path.
    /// </summary>
    public static OverlayBuildSpec? DetectFromDirectory(string rootDir)
    {
        var full = Path.GetFullPath(rootDir);
        var items = new List<SourceItem>();
        foreach (var path in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(full, path);
            var norm = ValidateAndNormalizeArchivePath(rel);
            items.Add(new SourceItem(norm, path, new FileInfo(path).Length));
        }
        // The folder's own name serves as the source name.
        var sourceName = new DirectoryInfo(full).Name;
        return DetectFromItems(items, sourceName, sourceKey =>
        {
            // FileShare.ReadWrite lets the file be read even while another process holds it open
            // for writing.
            using var s = new FileStream(sourceKey, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[16];
            int n = s.Read(head, 0, head.Length);
            return n == head.Length ? head : head[..n];
        });
    }

    /// <summary>
    /// Returns a spec, null when nothing usable is recognised, or throws for older-format packages;
    /// the checks run in a fixed order and each can end the decision.
    /// </summary>
    private static OverlayBuildSpec? DetectFromItems(List<SourceItem> items, string sourceName, Func<string, byte[]> readHead)
    {
        if (items.Count == 0)
            return null;
        // Both files are matched at any depth; when both exist the source is treated as an already
        // built package and no spec is produced.
        var hasArh = items.Any(i => i.NormPath.Equals("bf2.arh", StringComparison.OrdinalIgnoreCase)
                                    || i.NormPath.EndsWith("/bf2.arh", StringComparison.OrdinalIgnoreCase));
        var hasArdAppend = items.Any(i => i.NormPath.Equals("bf2.ard.append", StringComparison.OrdinalIgnoreCase)
                                          || i.NormPath.EndsWith("/bf2.ard.append", StringComparison.OrdinalIgnoreCase));
        if (hasArh && hasArdAppend)
            return null; // já é um pacote NUP pronto

        // Paths are now romfs-relative, for example "bdat/jp/x.bdat", each paired with its source
        // item.
        var romfsItems = ExtractRomfsItems(items);
        if (romfsItems.Count == 0)
            return null;

        // Forma canônica do Unburger: pasta "ub/<cont>/<arquivo>".
        var ubItems = romfsItems.Where(i => i.Item1.StartsWith("ub/", StringComparison.OrdinalIgnoreCase) && i.Item1.EndsWith(".bdat", StringComparison.OrdinalIgnoreCase)).ToList();
        // Any .bdat under ub/ selects this branch, and only those files become entries; every
        // other file in the package is dropped.
        if (ubItems.Count > 0)
        {
            // Converte para o layout internamente usado por bf2.ard: ub/<cont>/<arquivo> → /bdat/jp/<cont>/<arquivo>.
            var entries = ubItems.Select(i => new OverlayBuildEntry(
                "/bdat/jp/" + i.Item1["ub/".Length..],
                i.Item2.SourceKey, i.Item2.Size)).ToList();
            // For example ub/common/a.bdat becomes /bdat/jp/common/a.bdat, and LanguageId 0
            // matches the "jp" code in BdatLanguageMap.
            return new OverlayBuildSpec
            {
                PackId = UnburgerDefaultPackId,
                DisplayName = UnburgerDefaultDisplayName,
                Kind = "unburger-sw2",
                LanguageId = 0,
                JpNames = true,
                SourceRepo = "modder/Xenoblade-2-Unburger",
                SourceUrl = "https://mods.example/modder/Xenoblade-2-Unburger",
                Entries = entries,
            };
        }

        // Detecta pacotes do Unburger Switch 1 (dump LayeredFS/romfs com bdat/jp) e recusa com mensagem clara.
        var isUnburgerSource = sourceName.Contains("unburger", StringComparison.OrdinalIgnoreCase);
        // Both markers are plain case-insensitive substring tests on the archive or folder name.
        var switch1Marker = sourceName.Contains("switch1", StringComparison.OrdinalIgnoreCase)
                            || sourceName.Contains("sw1", StringComparison.OrdinalIgnoreCase);
        // Refusal needs the name to contain "unburger" plus either a name marker or any file under
        // bdat/jp/.
        if (isUnburgerSource && (switch1Marker || romfsItems.Any(i => i.Item1.StartsWith("bdat/jp/", StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException(
                "Este pacote é a versão de Switch 1 do Xenoblade 2 Unburger e não é compatível com a Switch 2 Edition 3.0.1. " +
                "Use o botão 'Baixar & Instalar' do launcher ou baixe o arquivo 'Xenoblade-2-Unburger-Switch2-*.zip'.");
        }

        // BDAT da Switch 1: contagem de tabelas em 0x00 abaixo de 127 e tamanho total em 0x04 igual ao do arquivo.
        var primaryLang = romfsItems.FirstOrDefault(i => i.Item1.Equals("bdat/jp/common_ms.bdat", StringComparison.OrdinalIgnoreCase)
                                                       || i.Item1.Equals("bdat/gb/common_ms.bdat", StringComparison.OrdinalIgnoreCase));
        // Only probed when the file is at least 65536 bytes; when FirstOrDefault finds nothing it
        // yields a default tuple whose Item2 is null.
        if (primaryLang.Item2 is not null && primaryLang.Item2.Size >= 65536)
        {
            var head = readHead(primaryLang.Item2.SourceKey);
            if (head.Length >= 8)
            {
                var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(0, 4));
                var totalSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4, 4));
                // Worked case: a 2,000,000-byte file whose header reads 40 then 2000000 is
                // refused; a count below 10 or of 127 or more, or a size field differing from the
                // file length, lets detection continue.
                if (totalSize == (ulong)primaryLang.Item2.Size && entryCount >= 10 && entryCount < 127)
                {
                    throw new InvalidDataException(
                        $"O arquivo {primaryLang.Item1} ({entryCount} tabelas) pertence a uma versão anterior (Switch 1) " +
                        $"e não é compatível com a Switch 2 Edition 3.0.1 (127 tabelas).");
                }
            }
        }

        // Mods da comunidade (completos ou parciais) levam o ID limpo a partir do nome da pasta/arquivo original.
        var cand = new List<(string, SourceItem)>();
        // Set only by the strong signals below; other files are still collected but cannot by
        // themselves produce a spec.
        var hasDetectSignal = false;
        foreach (var (relPath, srcItem) in romfsItems)
        {
            if (ShouldIgnoreCandidate(relPath))
                continue;
            // Sinal forte: .bdat em bdat/ ou .wilay/.uio/.wisty/.crt em menu/.
            if (relPath.StartsWith("bdat/", StringComparison.OrdinalIgnoreCase) && relPath.EndsWith(".bdat", StringComparison.OrdinalIgnoreCase))
                hasDetectSignal = true;
            else if (relPath.StartsWith("menu/", StringComparison.OrdinalIgnoreCase)
                     && (relPath.EndsWith(".wilay", StringComparison.OrdinalIgnoreCase) || relPath.EndsWith(".uio", StringComparison.OrdinalIgnoreCase)
                         || relPath.EndsWith(".wisty", StringComparison.OrdinalIgnoreCase) || relPath.EndsWith(".crt", StringComparison.OrdinalIgnoreCase)))
                hasDetectSignal = true;
            // Every non-ignored file becomes a candidate, even ones the index may not know;
            // BuildOverlay later drops paths it cannot look up.
            cand.Add((relPath, srcItem));
        }
        if (!hasDetectSignal || cand.Count == 0)
            return null;

        // Null when bdat files disagree on language or sit outside a known bdat/<code>/ folder;
        // the spec then has no language and JpNames is false.
        var inferredLang = InferLanguageFromBdatPaths(cand.Select(c => c.Item1));
        // For example a source named "My Mod v1.2" yields the pack ID "My_Mod_v12".
        var packId = SanitizePackId(sourceName);
        // Virtual paths are the romfs-relative paths with a leading slash added.
        return new OverlayBuildSpec
        {
            PackId = packId,
            DisplayName = ModManager.FormatPackName(packId),
            Kind = "layeredfs-bdat",
            LanguageId = inferredLang,
            JpNames = inferredLang == 0,
            Entries = cand.Select(c => new OverlayBuildEntry("/" + c.Item1, c.Item2.SourceKey, c.Item2.Size)).ToList(),
        };
    }

    /// <summary>
    /// Finds where romfs content starts and returns (relative path, item) pairs, using an explicit
    /// romfs/ folder when present and otherwise stripping a single shared wrapper folder.
    /// </summary>
    private static List<(string, SourceItem)> ExtractRomfsItems(List<SourceItem> items)
    {
        // Detecta prefixo "romfs/" na raiz ou em qualquer sub-pasta (usa o mais curto encontrado).
        string? bestPrefix = null;
        // A root-level romfs/ wins at once; otherwise the shortest "<something>/romfs/" prefix is
        // kept, so between "a/romfs/" and "a/b/romfs/" the first is chosen.
        foreach (var item in items)
        {
            var np = item.NormPath;
            if (np.StartsWith("romfs/", StringComparison.OrdinalIgnoreCase))
            {
                bestPrefix = "romfs/";
                break;
            }
            var idx = np.IndexOf("/romfs/", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var cand = np.Substring(0, idx + "/romfs/".Length);
                if (bestPrefix is null || cand.Length < bestPrefix.Length)
                    bestPrefix = cand;
            }
        }
        // In the prefix branch only items under the chosen prefix are returned, so files beside
        // the romfs folder, such as readmes, are dropped.
        var outDirect = new List<(string, SourceItem)>();
        if (bestPrefix is not null)
        {
            foreach (var item in items)
            {
                if (item.NormPath.StartsWith(bestPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // An item equal to the prefix itself leaves an empty remainder and is skipped.
                    var rel = item.NormPath[bestPrefix.Length..];
                    if (!string.IsNullOrEmpty(rel))
                        outDirect.Add((rel, item));
                }
            }
            return outDirect;
        }

        // Detecta base única (ex: o ZIP foi empacotado com a pasta-pai incluída).
        string? inferredBase = null;
        // Set when any item sits at the root (no slash) or items begin with different first
        // folders; nothing is stripped in that case.
        var multipleRoots = false;
        foreach (var item in items)
        {
            var slash = item.NormPath.IndexOf('/');
            // slash <= 0 covers root-level files, since normalised paths never start with a slash.
            if (slash <= 0)
            {
                multipleRoots = true;
                break;
            }
            var segment = item.NormPath[..slash];
            if (inferredBase is null)
                inferredBase = segment;
            else if (!inferredBase.Equals(segment, StringComparison.OrdinalIgnoreCase))
            {
                multipleRoots = true;
                break;
            }
        }
        var prefixPath = "";
        // A lone first folder is stripped only if it is not itself a romfs folder name:
        // "MyMod/bdat/x.bdat" becomes "bdat/x.bdat", but "bdat/x.bdat" stays as it is.
        if (!multipleRoots && inferredBase is not null && !RomfsTopDirs.Contains(inferredBase))
            prefixPath = inferredBase + "/";

        foreach (var item in items)
        {
            var np = item.NormPath;
            var rel = prefixPath.Length > 0 && np.StartsWith(prefixPath, StringComparison.OrdinalIgnoreCase)
                ? np[prefixPath.Length..] : np;
            if (string.IsNullOrEmpty(rel))
                continue;
            if (rel.StartsWith("exefs/", StringComparison.OrdinalIgnoreCase))
                continue; // código do jogo — nunca substitui FIDs do romfs
            outDirect.Add((rel, item));
        }
        return outDirect;
    }

    /// <summary>
    /// Filters out exefs content, .ips and .pchtxt files anywhere, and text, markdown, readme or
    /// license files at the top level only; a readme inside a subfolder is kept.
    /// </summary>
    private static bool ShouldIgnoreCandidate(string relPath)
    {
        if (relPath.StartsWith("exefs/", StringComparison.OrdinalIgnoreCase))
            return true;
        var lower = relPath.ToLowerInvariant();
        if (lower.EndsWith(".ips") || lower.EndsWith(".pchtxt"))
            return true;
        if (!relPath.Contains('/'))
        {
            if (lower.EndsWith(".txt") || lower.EndsWith(".md") || lower.StartsWith("readme") || lower.StartsWith("license"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a language ID only when every .bdat path has the form bdat/&lt;known code&gt;/...
    /// and all codes agree; non-bdat paths are ignored, and with no .bdat paths the result is null.
    /// </summary>
    private static int? InferLanguageFromBdatPaths(IEnumerable<string> relPaths)
    {
        int? ret = null;
        foreach (var relPath in relPaths)
        {
            if (!relPath.EndsWith(".bdat", StringComparison.OrdinalIgnoreCase))
                continue;
            var parts = relPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // parts.Length < 3 rejects a .bdat placed directly in bdat/, such as bdat/x.bdat;
            // example: bdat/gb/a.bdat plus bdat/gb/b/c.bdat gives 1, and adding bdat/fr/d.bdat
            // gives null.
            if (parts.Length < 3 || !parts[0].Equals("bdat", StringComparison.OrdinalIgnoreCase))
                return null;
            if (!BdatLanguageMap.TryGetValue(parts[1], out var lang))
                return null;
            if (ret is null)
                ret = lang;
            else if (ret != lang)
                return null;
        }
        return ret;
    }

    // ---------------------- build do overlay ----------------------

    /// <summary>
    /// Monta um overlay a partir de um .zip aberto, lendo cada arquivo pela entrada indicada em
    /// <see cref="OverlayBuildEntry.SourceKey"/>.
    /// </summary>
    public static OverlayBuildResult BuildFromZip(
        InstallStatus install, ZipArchive zip, OverlayBuildSpec spec,
        string? overridePackId = null, string? overrideDisplayName = null, string? overrideVersion = null, string? overrideSourceUrl = null,
        Action<double, string>? onProgress = null, CancellationToken ct = default)
    {
        // The reader rejects entries whose declared length exceeds the cap before decompressing,
        // then the bounded reader counts the bytes actually produced against the same cap.
        return BuildOverlay(install, spec, entry =>
        {
            var e = zip.GetEntry(entry.SourceKey) ?? throw new FileNotFoundException("Entrada '" + entry.SourceKey + "' ausente no arquivo .zip.");
            if (e.Length > MaxSingleEntryBytes)
                throw new InvalidDataException($"Arquivo '{entry.SourceKey}' excede o limite de segurança ({e.Length:N0} B).");
            using var s = e.Open();
            return ReadStreamExactBounded(s, e.Length, entry.SourceKey);
        }, overridePackId, overrideDisplayName, overrideVersion, overrideSourceUrl, onProgress, ct);
    }

    /// <summary>Monta um overlay a partir de uma pasta romfs já descompactada.</summary>
    public static OverlayBuildResult BuildFromDirectory(
        InstallStatus install, OverlayBuildSpec spec,
        string? overridePackId = null, string? overrideDisplayName = null, string? overrideVersion = null, string? overrideSourceUrl = null,
        Action<double, string>? onProgress = null, CancellationToken ct = default)
    {
        // The reader checks existence and the size cap, then loads the whole file into memory.
        return BuildOverlay(install, spec, entry =>
        {
            var fi = new FileInfo(entry.SourceKey);
            if (!fi.Exists) throw new FileNotFoundException("Arquivo ausente na pasta do mod.", entry.SourceKey);
            if (fi.Length > MaxSingleEntryBytes)
                throw new InvalidDataException($"Arquivo '{entry.SourceKey}' excede o limite de segurança ({fi.Length:N0} B).");
            return File.ReadAllBytes(entry.SourceKey);
        }, overridePackId, overrideDisplayName, overrideVersion, overrideSourceUrl, onProgress, ct);
    }

    /// <summary>
    /// Copies a stream into memory in 64 KiB chunks, throwing as soon as the running total passes
    /// MaxSingleEntryBytes; expectedLength only sizes the initial buffer, falling back to 4096 when
    /// it is zero, negative or larger than int.MaxValue.
    /// </summary>
    private static byte[] ReadStreamExactBounded(Stream s, long expectedLength, string name)
    {
        using var ms = new MemoryStream(expectedLength is > 0 and <= int.MaxValue ? (int)expectedLength : 4096);
        var buf = new byte[65536];
        long total = 0;
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            total += n;
            if (total > MaxSingleEntryBytes)
                throw new InvalidDataException("Entrada '" + name + "' excede o limite de segurança ao descompactar.");
            ms.Write(buf, 0, n);
        }
        // The returned length is whatever the stream produced, which need not equal
        // expectedLength.
        return ms.ToArray();
    }

    /// <summary>
    /// All output goes to a unique temporary folder under LocalizationDir and is moved to the pack
    /// folder only after verification, so any failure before promotion leaves the existing pack
    /// folder untouched.
    /// </summary>
    public static OverlayBuildResult BuildOverlay(
        InstallStatus install, OverlayBuildSpec spec, Func<OverlayBuildEntry, byte[]> readEntryBytes,
        string? overridePackId = null, string? overrideDisplayName = null, string? overrideVersion = null, string? overrideSourceUrl = null,
        Action<double, string>? onProgress = null, CancellationToken ct = default)
    {
        var arhPath = Path.Combine(install.RomfsDir, "bf2.arh");
        var ardPath = Path.Combine(install.RomfsDir, "bf2.ard");
        if (!File.Exists(arhPath) || !File.Exists(ardPath))
            throw new InvalidOperationException(
                "Instale o arquivo .nup da Switch 2 Edition 3.0.1 antes de instalar mods BDAT.");

        onProgress?.Invoke(0.02, "Lendo índice base romfs/bf2.arh (somente leitura)...");
        var baseIndex = File.ReadAllBytes(arhPath);
        // The base data file's length is the offset where appended data virtually begins; bf2.ard
        // itself is never opened for writing.
        var baseArdSize = (ulong)new FileInfo(ardPath).Length;
        // Parsed once; this instance both resolves paths and patches the raw index buffer below.
        var arh = new Arh1Index(baseIndex);

        var mapped = new Dictionary<string, (OverlayBuildEntry Entry, Arh1Entry Target)>(StringComparer.Ordinal);
        // Iteration is ordinal-sorted and the dictionary assignment overwrites, so a duplicate
        // virtual path keeps the last entry in that order.
        foreach (var e in spec.Entries.OrderBy(e => e.VirtualPath, StringComparer.Ordinal))
        {
            var target = arh.Lookup(e.VirtualPath);
            if (target is null)
                continue; // caminhos desconhecidos são ignorados (ex: README, ips)
            mapped[e.VirtualPath] = (e, target);
        }
        if (mapped.Count == 0)
            throw new InvalidDataException("Nenhum arquivo deste pacote corresponde a entradas válidas do romfs/bf2.arh (3.0.1).");
        // For the unburger-sw2 kind fewer than half resolving aborts: 300 entries need at least
        // 150 matches, so 149 fails.
        if (spec.Kind == "unburger-sw2" && mapped.Count < spec.Entries.Count / 2)
            throw new InvalidDataException(
                $"Apenas {mapped.Count} de {spec.Entries.Count} arquivos .bdat do Unburger bateram com bf2.arh. " +
                "Verifique se o jogo instalado é a Switch 2 Edition 3.0.1.");

        // Ordena por caminho virtual para escrita sequencial e determinística do .ard.append
        var ordered = mapped.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value).ToList();

        // The original menu folder is searched for in the parent directory of the romfs folder.
        var compatibleMenu = TryGetCompatibleOriginalMenu(
            Path.GetDirectoryName(install.RomfsDir) ?? throw new InvalidOperationException("Caminho de romfs inválido."),
            baseArdSize, baseIndex);
        var preservesPcMenu = compatibleMenu is not null;
        // Com o menu original compatível, parte do .arh dele; senão, de uma cópia do índice base.
        var arhBytes = compatibleMenu is not null ? File.ReadAllBytes(compatibleMenu.Value.ArhPath) : arh.CloneRawBytes();

        // An override pack ID is sanitised, while an override display name is used verbatim;
        // whitespace-only overrides fall back to the spec.
        var packId = string.IsNullOrWhiteSpace(overridePackId) ? spec.PackId : SanitizePackId(overridePackId);
        var displayName = string.IsNullOrWhiteSpace(overrideDisplayName) ? spec.DisplayName : overrideDisplayName!;
        // Version and URL overrides apply whenever they are non-null, even if empty.
        var version = overrideVersion ?? spec.Version;
        var sourceUrl = overrideSourceUrl ?? spec.SourceUrl;

        Directory.CreateDirectory(install.LocalizationDir);
        var destRoot = Path.Combine(install.LocalizationDir, packId);
        // Process ID plus a GUID makes the temporary name unique, so concurrent builds of the same
        // pack do not collide.
        var tempRoot = Path.Combine(install.LocalizationDir, ".tmp_" + packId + "_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N"));

        // O pacote guarda os arquivos num subdiretório romfs
        var romfsOut = Path.Combine(tempRoot, "romfs");
        Directory.CreateDirectory(romfsOut);
        var arhOut = Path.Combine(romfsOut, "bf2.arh");
        var ardAppendOut = Path.Combine(romfsOut, "bf2.ard.append");

        try
        {
            // ---------- escrever bf2.ard.append sequencial ----------
            // O append do menu original (quando compatível) entra como prefixo; o primeiro byte do append fica em baseArdSize.
            var written = new List<(string VirtualPath, uint Fid, ulong Offset, uint Size)>(ordered.Count);
            // cursor is the virtual offset in the combined base-plus-append space; the position
            // inside the append file is cursor - baseArdSize.
            var cursor = baseArdSize;
            // One zero buffer serves both the 0..15-byte alignment pads and the final padding,
            // which is at most 4095 + 4096 = 8191 bytes.
            var pad8KiB = new byte[8192];

            using (var appendStream = new FileStream(ardAppendOut, FileMode.Create, FileAccess.Write, FileShare.None, 131072))
            {
                if (compatibleMenu is not null)
                {
                    onProgress?.Invoke(0.08, "Preservando menu de Opções de PC (original_menu)...");
                    using var runtimeSrc = new FileStream(compatibleMenu.Value.AppendPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The whole menu append is copied first, so this pack's payloads start after
                    // it.
                    runtimeSrc.CopyTo(appendStream);
                    cursor += (ulong)runtimeSrc.Length;
                }

                for (int i = 0; i < ordered.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var (entry, target) = ordered[i];
                    // Entries are read one at a time, so only one payload is held in memory during
                    // the loop.
                    var bytes = readEntryBytes(entry);
                    // alinha cursor a 0x10
                    var pad = (int)((16UL - (cursor % 16UL)) % 16UL);
                    if (pad > 0)
                    {
                        appendStream.Write(pad8KiB, 0, pad);
                        cursor += (ulong)pad;
                    }
                    var payloadOffset = cursor;
                    appendStream.Write(bytes, 0, bytes.Length);
                    cursor += (ulong)bytes.Length;

                    // The per-entry cap keeps sizes well inside uint, and checked turns any larger
                    // payload into an exception rather than a wrapped value.
                    var sizeU32 = checked((uint)bytes.Length);
                    // Atualiza a entrada no buffer do .arh que será gravado
                    arh.UpdateRawEntry(arhBytes, target.Fid, payloadOffset, sizeU32, 0, 0);
                    written.Add((entry.VirtualPath, target.Fid, payloadOffset, sizeU32));

                    // Progress is reported for the first entry, every 250th and the last, scaled
                    // into the 0.12..0.90 range.
                    if ((i % 250) == 0 || i == ordered.Count - 1)
                    {
                        var pct = 0.12 + 0.78 * ((i + 1.0) / ordered.Count);
                        onProgress?.Invoke(pct, $"Empacotando overlay sem alterar bf2.ard… {i + 1:N0}/{ordered.Count:N0}");
                    }
                }

                // Padding final: alinha a 4 KiB e acrescenta mais 4 KiB
                var final4k = (int)((4096UL - (cursor % 4096UL)) % 4096UL) + 4096;
                // Example: a cursor ending 0x10 past a 4 KiB boundary adds 0xFF0 to reach it plus
                // 4096 more, 8176 bytes; an aligned cursor still gets 4096.
                appendStream.Write(pad8KiB, 0, final4k);
                cursor += (ulong)final4k;
            }

            onProgress?.Invoke(0.92, "Verificando integridade do índice bf2.arh gerado...");
            // The index is written only after the append stream is closed, so both files are
            // complete before verification.
            File.WriteAllBytes(arhOut, arhBytes);

            // appendSize includes the menu prefix and all padding, so it bounds every payload
            // offset.
            var appendSize = new FileInfo(ardAppendOut).Length;
            var arhSize = new FileInfo(arhOut).Length;

            // Verificação paranoica: reabre o .arh gerado e valida cada entrada esperada.
            var verify = new Arh1Index(arhOut);
            // Each written entry is looked up again in the file on disk: FID, offset and size must
            // match, and the payload must lie inside [baseArdSize, baseArdSize + appendSize).
            foreach (var (vp, fid, offset, size) in written)
            {
                var e = verify.Lookup(vp) ?? throw new InvalidDataException("Falha de verificação no índice gerado: " + vp);
                if (e.Fid != fid || e.Offset != offset || e.Size != size || e.Expanded != 0 || e.Flags != 0)
                    throw new InvalidDataException("Metadados divergentes para " + vp + " após gravação.");
                if (offset < baseArdSize || offset + size > baseArdSize + (ulong)appendSize)
                    throw new InvalidDataException("Offset fora dos limites do append para " + vp + ".");
            }

            // Hashes are taken from the final files before promotion and stored in both the
            // manifest and the result.
            var arhHash = GameInstall.QuickSha256(arhOut);
            var appendHash = GameInstall.QuickSha256(ardAppendOut);

            // Null values, such as a missing source_repo or language, are left out of the JSON by
            // JsonWriteOpts.
            var manifest = new Dictionary<string, object?>
            {
                ["id"] = packId,
                ["display_name"] = displayName,
                ["kind"] = spec.Kind,
                ["version"] = version,
                ["game_version"] = "Switch 2 Edition 3.0.1",
                ["language"] = spec.LanguageId,
                ["jp_names"] = spec.JpNames,
                ["preserves_pc_menu"] = preservesPcMenu,
                ["source_repo"] = spec.SourceRepo,
                ["source_url"] = sourceUrl,
                ["replaced_files"] = written.Count,
                ["base_ard_size"] = baseArdSize,
                ["append_size"] = appendSize,
                ["arh_size"] = arhSize,
                ["bf2_arh_sha256"] = arhHash,
                ["bf2_ard_append_sha256"] = appendHash,
            };
            File.WriteAllText(
                Path.Combine(tempRoot, "manifest.json"),
                JsonSerializer.Serialize(manifest, JsonWriteOpts),
                Encoding.UTF8);

            onProgress?.Invoke(0.97, "Instalando pacote de forma atômica...");
            // Promotion happens only after every check has passed; once it moves the folder, the
            // finally block finds no temporary folder to delete.
            PromoteDirectoryAtomic(tempRoot, destRoot, install.LocalizationDir, packId);
            onProgress?.Invoke(1.0, "Overlay concluído.");

            return new OverlayBuildResult(packId, displayName, destRoot, written.Count, appendSize, arhSize, preservesPcMenu, spec.LanguageId, spec.JpNames, arhHash, appendHash);
        }
        finally
        {
            // Runs on both success and failure; deletion errors are swallowed so they never hide
            // the original exception.
            TryDeleteDir(tempRoot);
        }
    }

    /// <summary>
    /// Accepts the saved menu only if base_archive.txt (1 to 128 bytes) holds the current data size
    /// and the SHA-256 of the current index, the saved index has the base index's length, the saved
    /// append is non-empty and the saved index parses; any failure or exception yields null, so the
    /// build falls back to the base index.
    /// </summary>
    private static (string ArhPath, string AppendPath)? TryGetCompatibleOriginalMenu(string dataDir, ulong baseArdSize, byte[] baseArhBytes)
    {
        try
        {
            var dir = Path.Combine(dataDir, "pc_ui", "original_menu");
            var basePath = Path.Combine(dir, "base_archive.txt");
            var arh = Path.Combine(dir, "romfs", "bf2.arh");
            var append = Path.Combine(dir, "romfs", "bf2.ard.append");
            if (!File.Exists(basePath) || !File.Exists(arh) || !File.Exists(append)) return null;
            var len = new FileInfo(basePath).Length;
            if (len <= 0 || len > 128) return null;
            if (new FileInfo(arh).Length != baseArhBytes.Length || new FileInfo(append).Length <= 0) return null;

            var parts = File.ReadAllText(basePath, System.Text.Encoding.ASCII)
                .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            // Expected content is at least two whitespace-separated tokens, a decimal size then 64
            // hex characters compared case-insensitively; extra tokens are ignored.
            if (parts.Length < 2 || !ulong.TryParse(parts[0], out var savedSize) || savedSize != baseArdSize) return null;
            var savedSha = parts[1].Trim().ToLowerInvariant();
            if (savedSha.Length != 64) return null;
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(baseArhBytes)).ToLowerInvariant(), savedSha, StringComparison.OrdinalIgnoreCase)) return null;

            // A parse failure throws and is caught below, which rejects the saved copy.
            _ = new Arh1Index(File.ReadAllBytes(arh)); // valida a cópia guardada
            return (arh, append);
        }
        catch { return null; }
    }

    // ---------------------- utilitários ----------------------

    private static void PromoteDirectoryAtomic(string tempRoot, string destRoot, string parentDir, string packId)
    {
        // An existing pack folder is first renamed to a unique backup so the new folder can take
        // its name; the backup is removed only after that move succeeds.
        string? backup = null;
        if (Directory.Exists(destRoot))
        {
            backup = Path.Combine(parentDir, ".bak_" + packId + "_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N"));
            Directory.Move(destRoot, backup);
        }
        try
        {
            Directory.Move(tempRoot, destRoot);
        }
        catch
        {
            // rollback
            if (backup is not null && Directory.Exists(backup) && !Directory.Exists(destRoot))
            {
                // The backup is restored only when the destination is still absent; an error here
                // is ignored and the original move error is rethrown.
                try { Directory.Move(backup, destRoot); } catch { }
            }
            throw;
        }
        if (backup is not null)
            TryDeleteDir(backup);
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_', turns spaces into '_', drops everything else, trims '_'
    /// and '-' from both ends and cuts the result to 48 characters; an empty result such as from "
    /// --" becomes "pack".
    /// </summary>
    public static string SanitizePackId(string raw)
    {
        var sb = new StringBuilder();
        foreach (var c in raw)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                sb.Append(c);
            else if (c == ' ')
                sb.Append('_');
        }
        var id = sb.ToString().Trim('_', '-');
        return string.IsNullOrEmpty(id) ? "pack" : id[..Math.Min(48, id.Length)];
    }

    /// <summary>
    /// Indented output with null properties omitted; used only when writing the manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Best-effort removal: a missing folder is skipped and any deletion error is silently ignored.
    /// </summary>
    private static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }
}
