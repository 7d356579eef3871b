/*
 * Builds the shader catalog in four reported stages. Shader containers from the main archive,
 * loose containers under romfs and every DLC romfs image all feed one deduplicating dictionary
 * through the local Add callback, and the fourth stage writes that dictionary, sorted, to a .snxs
 * file. A key holds Stage, EarlyZ, Lx, Ly, Lz and Shm plus the first 16 bytes of the code's
 * SHA-256, so equal code under equal settings is stored once. The file is written under a
 * temporary name and moved into place only when complete; then the precompile stamp beside it is
 * deleted and a result with count, size and body hash is returned. Cancellation is checked once
 * per item in every loop.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;

namespace XC2.Core;

public static partial class ShaderCatalogBuilder
{
    /// <summary>
    /// Stages reported through onProgress; each one takes an equal quarter of the overall
    /// percentage.
    /// </summary>
    private const int StageCount = 4;
    /// <summary>
    /// Fixed size of each record header in the output: stage, EarlyZ, Lx, Ly, Lz, Shm, the two hash
    /// halves and the code length.
    /// </summary>
    private const int RecordHeaderSize = 32;

    /// <summary>
    /// Collects every unique shader of the installed game (bf2.arh/.ard, loose containers under romfs/,
    /// DLC romfs images) into one <c>.snxs</c> catalog that the game precompiles at its next start.
    /// </summary>
    public static ShaderCatalogResult Build(
        string dataDir,
        string outPath,
        Action<ShaderCatalogProgress>? onProgress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var romfs = Path.Combine(dataDir, "romfs");
        var shaders = new Dictionary<ShaderKey, ShaderEntry>();

        // Callback handed to the extractors for each shader found. The key's last two parts are
        // the first 16 digest bytes read big-endian. TryAdd keeps the first entry under a key and
        // silently drops later duplicates, so the returned count grows only when a new shader
        // appears.
        int Add(byte stage, byte earlyZ, ushort lx, ushort ly, ushort lz, uint shm, ReadOnlySpan<byte> code)
        {
            var hash = SHA256.HashData(code);
            var key = new ShaderKey(stage, earlyZ, lx, ly, lz, shm,
                BinaryPrimitives.ReadUInt64BigEndian(hash.AsSpan(0, 8)),
                BinaryPrimitives.ReadUInt64BigEndian(hash.AsSpan(8, 8)));
            // ToArray copies the span, because the stored entry must outlive the buffer the
            // extractor passed in.
            shaders.TryAdd(key, new ShaderEntry(stage, earlyZ, lx, ly, lz, shm, code.ToArray()));
            return shaders.Count;
        }

        // Maps a stage index (1 to 4) and the fraction done within it to an overall percentage.
        // For example, stage 2 at fraction 0.5 gives (1 + 0.5) × 100 / 4 = 37.5. The fraction is
        // clamped so an overshoot can't leave its stage's quarter.
        void Report(string stage, int index, double fraction, string detail) =>
            onProgress?.Invoke(new ShaderCatalogProgress(stage, index, StageCount,
                ((index - 1) + Math.Clamp(fraction, 0, 1)) * 100.0 / StageCount, shaders.Count, detail));

        void Extract(string path, byte[] data)
        {
            // Paths ending in .wishp, matched case-insensitively, go to ExtractSpchShaders; every
            // other container goes to ExtractFromXbcStream.
            if (path.EndsWith(".wishp", StringComparison.OrdinalIgnoreCase))
                ExtractSpchShaders(data, Add);
            else
                ExtractFromXbcStream(data, Add);
        }

        // 1. The main archive.
        var arhPath = Path.Combine(romfs, "bf2.arh");
        var ardPath = Path.Combine(romfs, "bf2.ard");
        Report("Arquivo principal (bf2.arh)", 1, 0, "Lendo o índice do arquivo do jogo...");
        // Both halves of the archive must exist. If either is missing, this stage is skipped
        // without error and the later stages still run.
        if (File.Exists(arhPath) && File.Exists(ardPath))
        {
            // Only entries whose path IsShaderContainer accepts are read, and the list is
            // materialized so its count can drive the progress fraction.
            var entries = EnumerateArhEntries(File.ReadAllBytes(arhPath)).Where(e => IsShaderContainer(e.Path)).ToList();
            // FileShare.ReadWrite lets the archive open even while another process holds it open
            // for writing. The 128 KiB buffer serves the many payload reads made from this one
            // stream.
            using var ard = new FileStream(ardPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072);
            for (int i = 0; i < entries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var data = ReadArhPayload(ard, 0, entries[i]);
                // Entries for which ReadArhPayload returns null are skipped.
                if (data != null)
                    Extract(entries[i].Path, data);
                // Progress is reported on every 64th entry, starting with the first, to keep the
                // callback rate low on large archives.
                if (i % 64 == 0)
                    Report("Arquivo principal (bf2.arh)", 1, (double)i / entries.Count, entries[i].Path);
            }
        }

        // 2. Loose shader containers under romfs/.
        Report("Arquivos avulsos (romfs)", 2, 0, "Procurando contêineres de shaders...");
        if (Directory.Exists(romfs))
        {
            // Scans every file below romfs recursively and keeps those that IsShaderContainer
            // accepts.
            var loose = Directory.EnumerateFiles(romfs, "*", SearchOption.AllDirectories).Where(IsShaderContainer).ToList();
            for (int i = 0; i < loose.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                Extract(loose[i], File.ReadAllBytes(loose[i]));
                Report("Arquivos avulsos (romfs)", 2, (double)(i + 1) / loose.Count, Path.GetFileName(loose[i]));
            }
        }

        // 3. DLC romfs images.
        Report("Conteúdo adicional (DLC)", 3, 0, "Procurando imagens romfs de DLC...");
        var addonsDir = Path.Combine(dataDir, "addons");
        if (Directory.Exists(addonsDir))
        {
            // Only *.romfs files directly inside addons are scanned, in case-insensitive name
            // order so progress runs the same way on every build.
            var images = Directory.EnumerateFiles(addonsDir, "*.romfs").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < images.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ScanRomfsImage(images[i], Add, ct);
                Report("Conteúdo adicional (DLC)", 3, (double)(i + 1) / images.Count, Path.GetFileName(images[i]));
            }
        }

        // Throws before anything is written, so an incomplete install leaves any existing catalog
        // and stamp untouched.
        if (shaders.Count == 0)
            throw new InvalidDataException("Nenhum shader encontrado nos arquivos do jogo. Verifique se a instalação (romfs) está completa.");

        // 4. Write the catalog, sorted by key, through a temp file.
        Report("Gravando catálogo", 4, 0, $"{shaders.Count:N0} shaders únicos");
        // Sorting on every key part gives a total order. The same set of shaders therefore always
        // yields the same file bytes and body hash, whatever order the scans found them in.
        var sorted = shaders
            .OrderBy(kv => kv.Key.Stage).ThenBy(kv => kv.Key.EarlyZ)
            .ThenBy(kv => kv.Key.Lx).ThenBy(kv => kv.Key.Ly).ThenBy(kv => kv.Key.Lz)
            .ThenBy(kv => kv.Key.Shm).ThenBy(kv => kv.Key.HashHi).ThenBy(kv => kv.Key.HashLo)
            .ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        var tmp = outPath + ".tmp";
        byte[] bodyHash;
        try
        {
            // The inner using block must close the stream before File.Move, since the move can't
            // take a file that is still open.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // The 16-byte header holds the ASCII magic, a uint32 of 1, the record count and a
                // zero uint32, all little-endian.
                Span<byte> header = stackalloc byte[16];
                "SNXS"u8.CopyTo(header);
                BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(4, 4), 1);
                BinaryPrimitives.WriteInt32LittleEndian(header.Slice(8, 4), sorted.Count);
                BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(12, 4), 0);
                fs.Write(header);

                var rec = new byte[RecordHeaderSize];
                for (int i = 0; i < sorted.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var (key, entry) = (sorted[i].Key, sorted[i].Value);
                    rec[0] = key.Stage;
                    rec[1] = key.EarlyZ;
                    BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(2), key.Lx);
                    BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(4), key.Ly);
                    BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(6), key.Lz);
                    BinaryPrimitives.WriteUInt32LittleEndian(rec.AsSpan(8), key.Shm);
                    // The hash halves are stored little-endian here although they were read
                    // big-endian from the digest, so these 16 bytes are not the digest bytes in
                    // their original order.
                    BinaryPrimitives.WriteUInt64LittleEndian(rec.AsSpan(12), key.HashHi);
                    BinaryPrimitives.WriteUInt64LittleEndian(rec.AsSpan(20), key.HashLo);
                    BinaryPrimitives.WriteUInt32LittleEndian(rec.AsSpan(28), (uint)entry.Code.Length);
                    fs.Write(rec);
                    fs.Write(entry.Code);
                    // The body hash covers every record header and its code, but not the file
                    // header.
                    sha.AppendData(rec);
                    sha.AppendData(entry.Code);
                    if (i % 256 == 0)
                        Report("Gravando catálogo", 4, (double)i / sorted.Count, $"{i:N0} de {sorted.Count:N0} shaders");
                }
                bodyHash = sha.GetHashAndReset();
            }
            // With overwrite set, an existing catalog is replaced in a single move.
            File.Move(tmp, outPath, overwrite: true);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial temp file. A failing delete
            // is ignored so that the original exception is the one rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }

        // The game precompiles from the new catalog at its next start.
        var stamp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!, "vk_precompile.stamp");
        if (File.Exists(stamp)) File.Delete(stamp);

        var size = new FileInfo(outPath).Length;
        // The catalog hash that is logged and returned is the first 8 bytes of the body SHA-256,
        // read little-endian.
        var catalogHash = BinaryPrimitives.ReadUInt64LittleEndian(bodyHash.AsSpan(0, 8));
        LauncherLog.Write($"shaders: catalog {sorted.Count} unique, {size / 1024:N0} KiB, hash {catalogHash:x16}, {sw.Elapsed.TotalSeconds:F1}s");
        // The final report sets IsDone and a full 100 percent, after the catalog is in place and
        // the stamp is gone.
        onProgress?.Invoke(new ShaderCatalogProgress("Concluído", StageCount, StageCount, 100, sorted.Count,
            $"{sorted.Count:N0} shaders únicos", IsDone: true));
        return new ShaderCatalogResult(outPath, sorted.Count, size, catalogHash, sw.Elapsed.TotalSeconds);
    }
}
