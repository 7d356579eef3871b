/*
 * Reads a NUP v1 container: it checks the 128-byte file header, loads the table of contents (TOC),
 * verifies its SHA-256 and parses the package, directory, file and child-index tables into memory.
 * Callers then walk the directory tree, read package metadata, extract single files or the whole
 * base package, or repack an add-on package's tree into a RomFS-style image. Each extraction
 * re-hashes the output and compares it with the digest stored in the file record. Stored entries
 * are copied raw and Zstd entries are inflated through a libzstd.dll loaded at runtime. All reads
 * share one FileStream and one lazily created decompression stream, so calls must not overlap, and
 * Dispose releases both.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace XC2.Core;

/// <summary>
/// Leitor nativo do contêiner NUP v1 do Xenoblade Chronicles 2 para Nintendo Switch 2.
/// </summary>
public sealed class NupArchive : IDisposable
{
    /// <summary>
    /// Compared in Inspect with package 0's title id to fill the match flag of the returned
    /// inspection.
    /// </summary>
    public const ulong Xc2Switch2TitleId = 288486906025705473UL;
    /// <summary>
    /// Both lookup paths in ReadControlNacp demand exactly this many bytes (16384); ParseNacpInfo
    /// reads fixed offsets inside it.
    /// </summary>
    public const int NacpSize = 0x4000;
    /// <summary>
    /// Caps the stored-copy buffer and sizes both 4 MiB buffers of the streaming Zstd path.
    /// </summary>
    private const int StreamChunkBytes = 4 * 1024 * 1024;

    /// <summary>
    /// One 24-byte TOC directory record, of which only the first 16 bytes are read. FirstChild and
    /// ChildCount select a run of the shared children array, and the name is a slice of the string
    /// table.
    /// </summary>
    private readonly record struct DirRec(uint NameOff, uint NameLen, uint FirstChild, uint ChildCount);

    /// <summary>
    /// Decoded 80-byte TOC file record. RawSize and Sha256 describe the output after decompression,
    /// while BlobOffset and StoredSize locate the bytes as they sit in the .nup.
    /// </summary>
    public readonly record struct FileRec(string Name, ulong RawSize, ulong BlobOffset, ulong StoredSize, uint Compression, byte[] Sha256);

    /// <summary>
    /// Thin binding to a dynamically loaded libzstd. It resolves the one-shot, streaming and
    /// error-check entry points once and keeps the native handle so NupArchive.Dispose can free it.
    /// </summary>
    private sealed class ZstdNative
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint DecompressFn(byte[] dst, nuint dstCap, byte[] src, nuint srcSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint CreateDStreamFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint FreeDStreamFn(nint dctx);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint InitDStreamFn(nint dctx);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint DecompressStreamFn(nint dctx, ref ZstdOutBuffer output, ref ZstdInBuffer input);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint IsErrorFn(nuint code);

        /// <summary>
        /// Mirrors the library's input buffer struct field for field. The native call advances Pos
        /// as it consumes bytes, which is why it is passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ZstdInBuffer
        {
            public nint Src;
            public nuint Size;
            public nuint Pos;
        }

        /// <summary>
        /// Output counterpart: after each call Pos holds how many bytes were written into Dst.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ZstdOutBuffer
        {
            public nint Dst;
            public nuint Size;
            public nuint Pos;
        }

        /// <summary>
        /// The delegates stay valid only while Handle is loaded, and Handle is freed only in
        /// NupArchive.Dispose.
        /// </summary>
        private readonly DecompressFn fnDecompress;
        private readonly CreateDStreamFn fnCreateDStream;
        private readonly FreeDStreamFn fnFreeDStream;
        private readonly InitDStreamFn fnInitDStream;
        private readonly DecompressStreamFn fnDecompressStream;
        private readonly IsErrorFn fnIsError;

        public string LibraryPath { get; }
        public nint Handle { get; }

        /// <summary>
        /// NativeLibrary.GetExport throws when a symbol is missing, so a library lacking any of the
        /// six functions fails here. TryLoad catches that and frees the handle.
        /// </summary>
        private ZstdNative(nint handle, string path)
        {
            LibraryPath = path;
            Handle = handle;
            fnDecompress = Marshal.GetDelegateForFunctionPointer<DecompressFn>(NativeLibrary.GetExport(handle, "ZSTD_decompress"));
            fnCreateDStream = Marshal.GetDelegateForFunctionPointer<CreateDStreamFn>(NativeLibrary.GetExport(handle, "ZSTD_createDStream"));
            fnFreeDStream = Marshal.GetDelegateForFunctionPointer<FreeDStreamFn>(NativeLibrary.GetExport(handle, "ZSTD_freeDStream"));
            fnInitDStream = Marshal.GetDelegateForFunctionPointer<InitDStreamFn>(NativeLibrary.GetExport(handle, "ZSTD_initDStream"));
            fnDecompressStream = Marshal.GetDelegateForFunctionPointer<DecompressStreamFn>(NativeLibrary.GetExport(handle, "ZSTD_decompressStream"));
            fnIsError = Marshal.GetDelegateForFunctionPointer<IsErrorFn>(NativeLibrary.GetExport(handle, "ZSTD_isError"));
        }

        /// <summary>
        /// One-shot decompression of a whole frame. The result is either the byte count written
        /// into dst or an error code that must be tested with IsError.
        /// </summary>
        public nuint Decompress(byte[] dst, byte[] src)
        {
            return fnDecompress(dst, (nuint)dst.Length, src, (nuint)src.Length);
        }

        /// <summary>
        /// Returns a native context pointer. NupArchive keeps one such pointer and reuses it for
        /// every large file.
        /// </summary>
        public nint CreateDStream()
        {
            return fnCreateDStream();
        }

        public void FreeDStream(nint dctx)
        {
            fnFreeDStream(dctx);
        }

        /// <summary>
        /// Resets the context so that the next DecompressStream call starts a new frame. It is
        /// called before each streamed file.
        /// </summary>
        public void InitDStream(nint dctx)
        {
            fnInitDStream(dctx);
        }

        /// <summary>
        /// Advances both buffer positions in place. The return value is an error code or a hint and
        /// is never a byte count; output size comes from o.Pos.
        /// </summary>
        public nuint DecompressStream(nint dctx, ref ZstdOutBuffer o, ref ZstdInBuffer i)
        {
            return fnDecompressStream(dctx, ref o, ref i);
        }

        /// <summary>
        /// libzstd reports errors as special size_t values, so every nuint result has to pass
        /// through this check.
        /// </summary>
        public bool IsError(nuint code)
        {
            return fnIsError(code) != 0;
        }

        /// <summary>
        /// Builds an ordered candidate list (caller dirs, XC2_RUNTIME_DIR, the app base and its
        /// runtime folder, project-root folders, then the bare name) and returns the first one that
        /// loads and exports every needed symbol. It returns null when none qualifies.
        /// </summary>
        public static ZstdNative? TryLoad(IEnumerable<string>? extraDirs)
        {
            List<string> candidates = [];
            if (extraDirs != null)
            {
                foreach (string dir in extraDirs)
                {
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        candidates.Add(Path.Combine(dir, "libzstd.dll"));
                    }
                }
            }

            string? xc2RuntimeDir = Environment.GetEnvironmentVariable("XC2_RUNTIME_DIR");
            if (!string.IsNullOrWhiteSpace(xc2RuntimeDir))
            {
                candidates.Add(Path.Combine(xc2RuntimeDir, "libzstd.dll"));
            }
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "libzstd.dll"));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "runtime", "libzstd.dll"));

            // GameInstall.FindProjectRoot is called on every TryLoad, so its result drives three
            // of the candidate paths.
            string root = GameInstall.FindProjectRoot();
            candidates.Add(Path.Combine(root, "runtime", "libzstd.dll"));
            candidates.Add(Path.Combine(root, "games", "libzstd.dll"));
            candidates.Add(Path.Combine(root, "work", "test", "libzstd.dll"));
            // The bare file name is left to the operating system's default library search and is
            // the last resort.
            candidates.Add("libzstd.dll");

            // Distinct keeps the first occurrence, so the priority order survives when two sources
            // produce the same path in different casing.
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Full paths are skipped cheaply when absent; only the bare name bypasses this
                // check because it has no fixed location.
                if (candidate != "libzstd.dll" && !File.Exists(candidate))
                {
                    continue;
                }

                if (NativeLibrary.TryLoad(candidate, out nint handle))
                {
                    try
                    {
                        return new ZstdNative(handle, candidate);
                    }
                    catch
                    {
                        // A library that loads but lacks an export is released before the loop
                        // moves on to the next candidate.
                        NativeLibrary.Free(handle);
                    }
                }
            }

            return null;
        }
    }

    public string FilePath { get; }

    /// <summary>
    /// Shared by ExtractFileToStream and the TLV fallback in ReadControlNacp. Each of them sets
    /// Position before reading, so interleaved calls from two threads would corrupt each other's
    /// reads.
    /// </summary>
    private readonly FileStream stream;
    private readonly long fileLength;

    /// <summary>
    /// Whole TOC kept in memory. Package and file records are decoded from it on demand, while
    /// directories and children are decoded once in the constructor.
    /// </summary>
    private readonly byte[] toc;
    /// <summary>
    /// Package records begin right after the 48-byte TOC header (counts plus string-table extent).
    /// </summary>
    private readonly int pkgOff = 0x30;
    private readonly int dirOff;
    private readonly int fileOff;
    private readonly int childOff;
    private readonly byte[] strtab;
    /// <summary>
    /// Flat array of child references. Values below DirCount are directory indices and the rest are
    /// file indices offset by DirCount.
    /// </summary>
    private readonly uint[] children;
    private readonly DirRec[] dirs;

    public uint PackageCount { get; }
    public ulong DirCount { get; }
    public ulong FileCount { get; }

    public bool ZstdAvailable => zstd != null;
    public string? ZstdPath => zstd?.LibraryPath;

    private readonly ZstdNative? zstd;
    private nint dstream;
    private bool disposed;

    /// <summary>
    /// Derives table offsets from the counts, copies the string table out of the TOC, and
    /// pre-decodes every directory record and child reference. The checked casts throw
    /// OverflowException rather than wrap on huge counts.
    /// </summary>
    private NupArchive(string path, FileStream fs, byte[] tocBytes, uint nPkg, ulong nDir, ulong nFile, int strOff, int strLen, ZstdNative? zstdLib)
    {
        FilePath = path;
        stream = fs;
        fileLength = fs.Length;
        toc = tocBytes;
        PackageCount = nPkg;
        DirCount = nDir;
        FileCount = nFile;
        zstd = zstdLib;

        strtab = new byte[strLen];
        Buffer.BlockCopy(toc, strOff, strtab, 0, strLen);

        // Tables follow each other with no gaps. For example, nPkg=2, nDir=10 and nFile=100 give
        // dirOff=48+128=176, fileOff=176+240=416 and childOff=416+8000=8416.
        dirOff = pkgOff + checked((int)nPkg * 64);
        fileOff = dirOff + checked((int)nDir * 24);
        childOff = fileOff + checked((int)nFile * 80);

        dirs = new DirRec[checked((int)nDir)];
        for (int i = 0; i < dirs.Length; i++)
        {
            int o = dirOff + i * 24;
            dirs[i] = new DirRec(
                NameOff: BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o, 4)),
                NameLen: BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o + 4, 4)),
                FirstChild: BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o + 8, 4)),
                ChildCount: BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o + 12, 4)));
        }

        // The children array is taken to fill everything from childOff up to the string table.
        // With childOff=8416 and strOff=8816 that is 400/4=100 entries.
        int totalChildren = (strOff - childOff) / 4;
        children = new uint[totalChildren];
        for (int i = 0; i < totalChildren; i++)
        {
            children[i] = BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(childOff + i * 4, 4));
        }
    }

    /// <summary>
    /// Validates header magic, TOC extent, TOC SHA-256 and TOC magic in that order, then hands the
    /// open stream to the constructor. Any failure disposes the stream and rethrows, so the caller
    /// owns a stream only on success.
    /// </summary>
    public static NupArchive Open(string nupPath, IEnumerable<string>? extraZstdSearchDirs = null)
    {
        if (!File.Exists(nupPath))
        {
            throw new FileNotFoundException("Arquivo .nup não encontrado.", nupPath);
        }

        FileStream stream = new FileStream(nupPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        try
        {
            // Header layout used here: magic "NUP" plus version byte 1 at 0..3, TOC offset at 8,
            // TOC size at 16 and the TOC's SHA-256 at 24..55.
            Span<byte> header = stackalloc byte[128];
            ReadExact(stream, header);

            if (header[0] != (byte)'N' || header[1] != (byte)'U' || header[2] != (byte)'P' || header[3] != 1)
            {
                throw new InvalidDataException("Assinatura NUP v1 inválida (esperado 'NUP\\x01').");
            }

            ulong tocOffset = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(8, 8));
            ulong tocSize = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(16, 8));
            ReadOnlySpan<byte> expectedSha = header.Slice(24, 32);

            // Rejects a TOC smaller than its own 48-byte header, larger than 256 MiB, or extending
            // past end of file, before any allocation is sized from it.
            if (tocSize < 48UL || tocSize > 256UL * 1024 * 1024 || tocOffset + tocSize > (ulong)stream.Length)
            {
                throw new InvalidDataException($"Extensão do TOC inválida (offset=0x{tocOffset:X}, size={tocSize}).");
            }

            stream.Position = checked((long)tocOffset);
            byte[] toc = new byte[checked((int)tocSize)];
            ReadExact(stream, toc);

            // The hash covers the entire TOC region and is checked before any of its fields are
            // trusted, including the TOC magic below.
            if (!SHA256.HashData(toc).AsSpan().SequenceEqual(expectedSha))
            {
                throw new InvalidDataException("Falha na verificação SHA-256 do índice TOC do arquivo .nup (arquivo corrompido).");
            }

            if (toc[0] != (byte)'T' || toc[1] != (byte)'O' || toc[2] != (byte)'C' || toc[3] != 1)
            {
                throw new InvalidDataException("Assinatura TOC v1 inválida (esperado 'TOC\\x01').");
            }

            // The counts are read here, but the constructor checks them only through checked casts
            // and span bounds, not against tocSize.
            uint nPkg = BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(4, 4));
            ulong nDir = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(8, 8));
            ulong nFile = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(16, 8));
            ulong strOff = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(24, 8));
            ulong strLen = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(32, 8));

            // The string table must lie inside the TOC because the constructor copies it with
            // Buffer.BlockCopy from these offsets.
            if (strOff + strLen > tocSize)
            {
                throw new InvalidDataException("Tabela de strings do TOC fora dos limites.");
            }

            // A missing libzstd does not stop opening; stored files still extract, and only
            // compressed ones fail later.
            ZstdNative? zstdLib = ZstdNative.TryLoad(extraZstdSearchDirs);
            return new NupArchive(nupPath, stream, toc, nPkg, nDir, nFile, checked((int)strOff), checked((int)strLen), zstdLib);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Package records are 64 bytes each and the title id is their first 8 bytes.
    /// </summary>
    public ulong GetPackageTitleId(int pkgIndex)
    {
        if (pkgIndex < 0 || pkgIndex >= PackageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pkgIndex));
        }
        return BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(pkgOff + pkgIndex * 64, 8));
    }

    /// <summary>
    /// Bytes 8..11 of a package record hold the index of its root entry in the directory table.
    /// </summary>
    public uint GetPackageRootDir(int pkgIndex)
    {
        if (pkgIndex < 0 || pkgIndex >= PackageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pkgIndex));
        }
        return BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(pkgOff + pkgIndex * 64 + 8, 4));
    }

    /// <summary>
    /// Bytes 32..43 of a package record hold the file offset and byte length of that package's TLV
    /// metadata blob. Nothing is checked against the file length here; ReadControlNacp does that.
    /// </summary>
    public (ulong Offset, uint Size) GetPackageMetadataExtent(int pkgIndex)
    {
        if (pkgIndex < 0 || pkgIndex >= PackageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pkgIndex));
        }
        int o = pkgOff + pkgIndex * 64 + 32;
        ulong ofs = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(o, 8));
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o + 8, 4));
        return (ofs, size);
    }

    /// <summary>
    /// Offsets are relative to the copied string table, not to the TOC. Out-of-range values throw
    /// from the UTF-8 decoder.
    /// </summary>
    public string ReadString(uint off, uint len)
    {
        return Encoding.UTF8.GetString(strtab, checked((int)off), checked((int)len));
    }

    /// <summary>
    /// Decodes record fileIndex from the 80-byte file table: name slice, raw size, blob offset,
    /// stored size, SHA-256 at 32..63 and compression method at 64. A fresh digest array is
    /// returned on each call.
    /// </summary>
    public FileRec GetFileRecord(int fileIndex)
    {
        int o = fileOff + fileIndex * 80;
        uint nameOff = BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o, 4));
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o + 4, 4));
        ulong rawSize = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(o + 8, 8));
        ulong blobOff = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(o + 16, 8));
        ulong storedSize = BinaryPrimitives.ReadUInt64LittleEndian(toc.AsSpan(o + 24, 8));
        byte[] sha = new byte[32];
        Buffer.BlockCopy(toc, o + 32, sha, 0, 32);
        uint comp = BinaryPrimitives.ReadUInt32LittleEndian(toc.AsSpan(o + 64, 4));
        return new FileRec(ReadString(nameOff, nameLen), rawSize, blobOff, storedSize, comp, sha);
    }

    /// <summary>
    /// Lazily yields a directory's children in table order. For a directory the Index is a
    /// directory-table index, and for a file it is a file-table index usable with GetFileRecord.
    /// </summary>
    public IEnumerable<(string Name, int Index, bool IsDir)> EnumerateChildren(uint dirIndex)
    {
        DirRec d = dirs[dirIndex];
        for (uint ci = d.FirstChild; ci < d.FirstChild + d.ChildCount; ci++)
        {
            uint child = children[ci];
            // With DirCount=10, a child value of 4 is directory 4, while 13 is file 13-10=3.
            if (child < DirCount)
            {
                DirRec cd = dirs[child];
                yield return (ReadString(cd.NameOff, cd.NameLen), checked((int)child), true);
            }
            else
            {
                int fi = checked((int)(child - DirCount));
                FileRec fr = GetFileRecord(fi);
                yield return (fr.Name, fi, false);
            }
        }
    }

    /// <summary>
    /// Summarises every package by walking its subtree for file count and sizes, then tries to read
    /// the base package's control data for title and version. Failures there are swallowed and the
    /// defaults are kept.
    /// </summary>
    public NupInspection Inspect()
    {
        List<NupPackageInfo> packages = new List<NupPackageInfo>((int)PackageCount);
        int totalFiles = 0;
        long totalRaw = 0;
        long totalOnDisk = 0;

        for (int p = 0; p < PackageCount; p++)
        {
            ulong tid = GetPackageTitleId(p);
            uint rootDir = GetPackageRootDir(p);

            int files = 0;
            long raw = 0;
            long stored = 0;
            CountSubtree(rootDir, ref files, ref raw, ref stored);

            packages.Add(new NupPackageInfo(p, tid, $"{tid:x16}", rootDir, files, raw, stored, p == 0));
            totalFiles += files;
            totalRaw += raw;
            // This on-disk figure is an estimate, not a measurement: package 0 adds a flat 160 MiB
            // and other packages add max(4096, raw/64). For raw=6400 that is 6400+4096=10496
            // bytes.
            totalOnDisk += p == 0 ? raw + 160L * 1024 * 1024 : raw + Math.Max(4096L, raw / 64);
        }

        ulong baseTitleId = PackageCount > 0 ? GetPackageTitleId(0) : 0;
        string displayVersion = "";
        string gameTitle = "Xenoblade Chronicles 2";
        // Any exception from ReadControlNacp leaves displayVersion empty and the default title, so
        // Inspect still succeeds on archives without control data.
        try
        {
            NupControlInfo meta = ReadControlNacp();
            displayVersion = meta.DisplayVersion;
            if (!string.IsNullOrWhiteSpace(meta.GameTitle))
            {
                gameTitle = meta.GameTitle;
            }
        }
        catch
        {
        }

        return new NupInspection(
            FilePath,
            fileLength,
            baseTitleId,
            $"{baseTitleId:x16}",
            displayVersion,
            gameTitle,
            baseTitleId == Xc2Switch2TitleId,
            (int)PackageCount,
            totalFiles,
            totalRaw,
            totalOnDisk,
            packages.ToArray(),
            ZstdAvailable,
            ZstdPath);
    }

    /// <summary>
    /// Depth-first walk that adds each file's count, raw size and stored size into the caller's
    /// accumulators. The checked casts throw if a size does not fit in a long.
    /// </summary>
    private void CountSubtree(uint dirIndex, ref int files, ref long rawBytes, ref long storedBytes)
    {
        DirRec d = dirs[dirIndex];
        for (uint ci = d.FirstChild; ci < d.FirstChild + d.ChildCount; ci++)
        {
            uint child = children[ci];
            if (child < DirCount)
            {
                CountSubtree(child, ref files, ref rawBytes, ref storedBytes);
            }
            else
            {
                FileRec fr = GetFileRecord(checked((int)(child - DirCount)));
                files++;
                rawBytes += checked((long)fr.RawSize);
                storedBytes += checked((long)fr.StoredSize);
            }
        }
    }

    /// <summary>
    /// Finds the 16 KiB control data of package 0. It looks first for a control.nacp file at the
    /// package root or inside a root-level "control" directory, extracting it with hash
    /// verification. Otherwise it falls back to tag 2 of the package's TLV metadata blob.
    /// </summary>
    public NupControlInfo ReadControlNacp()
    {
        if (PackageCount == 0)
        {
            throw new InvalidDataException("O arquivo .nup não contém nenhum pacote.");
        }

        uint rootDir = GetPackageRootDir(0);
        int? nacpIndex = null;

        // The break inside the inner loop leaves only the "control" directory scan, so the outer
        // scan continues over the remaining root entries afterwards.
        foreach ((string name, int idx, bool isDir) in EnumerateChildren(rootDir))
        {
            if (!isDir && name.Equals("control.nacp", StringComparison.OrdinalIgnoreCase))
            {
                nacpIndex = idx;
                break;
            }
            else if (isDir && name.Equals("control", StringComparison.OrdinalIgnoreCase))
            {
                foreach ((string cName, int cIdx, bool cIsDir) in EnumerateChildren((uint)idx))
                {
                    if (!cIsDir && cName.Equals("control.nacp", StringComparison.OrdinalIgnoreCase))
                    {
                        nacpIndex = cIdx;
                        break;
                    }
                }
            }
        }

        if (nacpIndex.HasValue)
        {
            FileRec fr = GetFileRecord(nacpIndex.Value);
            // The size is checked from the record before extraction, so a wrong-sized entry fails
            // without reading its data.
            if (fr.RawSize != NacpSize)
            {
                throw new InvalidDataException($"Tamanho inesperado de control.nacp: {fr.RawSize} bytes.");
            }
            using MemoryStream ms = new MemoryStream(NacpSize);
            (_, string sha) = ExtractFileToStream(nacpIndex.Value, ms);
            return ParseNacpInfo(ms.ToArray(), "Entrada de arquivo SHA-256 verificada", sha);
        }

        (ulong metaOff, uint metaSize) = GetPackageMetadataExtent(0);
        // Fallback path: the metadata extent must be non-empty, at most 16 MiB, and inside the
        // file before it is read into memory.
        if (metaSize == 0 || metaSize > 16777216u || metaOff + metaSize > (ulong)fileLength)
        {
            throw new InvalidDataException("Extensão de metadados TLV do Pacote 0 ausente ou inválida.");
        }

        stream.Position = checked((long)metaOff);
        byte[] metaBlob = new byte[(int)metaSize];
        ReadExact(stream, metaBlob);

        // TLV records are a 4-byte tag, a 4-byte length and the value. For example, tag 1 with
        // length 4 moves pos from 0 to 12, and a following tag 2 with length 0x4000 moves it to
        // 12+8+16384.
        byte[]? payload = null;
        int pos = 0;
        while (pos < metaBlob.Length)
        {
            if (metaBlob.Length - pos < 8)
            {
                throw new InvalidDataException("Registro TLV truncado nos metadados do Pacote 0.");
            }
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(metaBlob.AsSpan(pos, 4));
            uint vlen = BinaryPrimitives.ReadUInt32LittleEndian(metaBlob.AsSpan(pos + 4, 4));
            int voff = pos + 8;
            // The sum is done in long before the checked cast, so a huge vlen throws instead of
            // wrapping to a small position.
            pos = checked((int)(voff + (long)vlen));
            if (pos > metaBlob.Length)
            {
                throw new InvalidDataException($"Registro TLV 0x{tag:X} excede os limites de metadados.");
            }
            // Each tag 2 record overwrites the previous one, so the last occurrence in the blob is
            // the one returned.
            if (tag == 2)
            {
                payload = metaBlob.AsSpan(voff, checked((int)vlen)).ToArray();
            }
        }

        if (payload == null || payload.Length != NacpSize)
        {
            throw new InvalidDataException("control.nacp (16 KiB) não encontrado nos metadados do Pacote 0.");
        }

        // This path has no stored per-file digest to compare with, so the hash of the payload is
        // only computed and reported.
        string shaHex = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        return ParseNacpInfo(payload, "TOC SHA-256 verificado (TLV tag 2)", shaHex);
    }

    /// <summary>
    /// Pulls two zero-terminated UTF-8 strings from fixed offsets: the title from the first 0x200
    /// bytes and the display version from 0x10 bytes at 0x3060. An empty title falls back to the
    /// default name.
    /// </summary>
    private static NupControlInfo ParseNacpInfo(byte[] data, string note, string shaHex)
    {
        // Stops at the first zero byte, at maxLen, or at the end of data, whichever comes first.
        // The result is trimmed of surrounding whitespace.
        string ReadZString(int off, int maxLen)
        {
            int end = off;
            while (end < off + maxLen && end < data.Length && data[end] != 0)
            {
                end++;
            }
            return Encoding.UTF8.GetString(data, off, end - off).Trim();
        }

        string gameTitle = ReadZString(0x00, 0x200);
        if (string.IsNullOrEmpty(gameTitle))
        {
            gameTitle = "Xenoblade Chronicles 2";
        }
        string displayVersion = ReadZString(0x3060, 0x10);
        return new NupControlInfo(data, displayVersion, gameTitle, note, shaHex);
    }

    /// <summary>
    /// Writes one file's raw content to output and returns the byte count and lowercase hex
    /// SHA-256. Method 0 is copied as stored, method 1 is Zstd, one-shot up to 16 MiB and streamed
    /// above that, and anything else throws. The length and digest are compared with the record
    /// after all bytes are already written, so output may hold bad data when it throws.
    /// </summary>
    public (long BytesExtracted, string Sha256Hex) ExtractFileToStream(int fileIndex, Stream output, Action<long>? onBytesDelta = null, CancellationToken ct = default)
    {
        FileRec fr = GetFileRecord(fileIndex);
        // Bounds the stored extent before seeking so that a corrupt record cannot read beyond the
        // container.
        if (fr.BlobOffset + fr.StoredSize > (ulong)fileLength)
        {
            throw new InvalidDataException($"Arquivo '{fr.Name}' fora dos limites do .nup.");
        }

        stream.Position = checked((long)fr.BlobOffset);
        using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long bytesWritten = 0;

        if (fr.Compression == 0)
        {
            // The buffer holds the stored size clamped to 4096..4 MiB. A 100-byte entry gets 4096
            // bytes, and a 10 MiB entry gets 4 MiB reused for three reads.
            byte[] buffer = new byte[Math.Min(StreamChunkBytes, Math.Max(4096, (int)Math.Min(fr.StoredSize, (ulong)StreamChunkBytes)))];
            ulong remaining = fr.StoredSize;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min((ulong)buffer.Length, remaining);
                int r = stream.Read(buffer, 0, chunk);
                // Stream.Read may return fewer bytes than asked; only zero, meaning end of file,
                // is treated as an error.
                if (r <= 0)
                {
                    throw new EndOfStreamException($"EOF inesperado ao ler '{fr.Name}'.");
                }
                output.Write(buffer, 0, r);
                hasher.AppendData(buffer, 0, r);
                bytesWritten += r;
                remaining -= (ulong)r;
                onBytesDelta?.Invoke(r);
            }
        }
        else if (fr.Compression == 1)
        {
            if (zstd == null)
            {
                throw new InvalidOperationException("Biblioteca nativa libzstd.dll não encontrada para descompressão Zstd.");
            }

            // Small entries are decompressed in memory in one call, which needs both the
            // compressed and the decompressed buffers at once.
            if (fr.RawSize <= 16L * 1024 * 1024)
            {
                ct.ThrowIfCancellationRequested();
                byte[] comp = new byte[checked((int)fr.StoredSize)];
                ReadExact(stream, comp);

                byte[] decomp = new byte[checked((int)fr.RawSize)];
                nuint ret = zstd.Decompress(decomp, comp);
                // Besides library errors, a frame that produces any size other than RawSize is
                // rejected here.
                if (zstd.IsError(ret) || ret != (nuint)fr.RawSize)
                {
                    throw new InvalidDataException($"Erro Zstd ao descomprimir '{fr.Name}' (ret={ret}, esperado={fr.RawSize}).");
                }

                output.Write(decomp, 0, decomp.Length);
                hasher.AppendData(decomp, 0, decomp.Length);
                bytesWritten = decomp.Length;
                onBytesDelta?.Invoke(bytesWritten);
            }
            else
            {
                // The decompression context is created on first use and reused for all later large
                // files; Dispose frees it.
                if (dstream == nint.Zero)
                {
                    dstream = zstd.CreateDStream();
                }
                zstd.InitDStream(dstream);

                byte[] inBuf = new byte[StreamChunkBytes];
                byte[] outBuf = new byte[StreamChunkBytes];
                ulong storedRemaining = fr.StoredSize;

                // The native code keeps raw addresses taken from these buffers across calls, so
                // they are pinned until the loop ends and freed in the finally block.
                GCHandle pinnedIn = GCHandle.Alloc(inBuf, GCHandleType.Pinned);
                GCHandle pinnedOut = GCHandle.Alloc(outBuf, GCHandleType.Pinned);
                try
                {
                    ZstdNative.ZstdInBuffer zIn = new ZstdNative.ZstdInBuffer
                    {
                        Src = pinnedIn.AddrOfPinnedObject(),
                        Size = 0,
                        Pos = 0
                    };

                    // The loop ends when RawSize bytes are out. If compressed input runs out
                    // first, the toRead check throws.
                    while ((ulong)bytesWritten < fr.RawSize)
                    {
                        ct.ThrowIfCancellationRequested();
                        // New input is read only after the library has consumed everything
                        // previously supplied, 4 MiB at a time and never beyond StoredSize.
                        if (zIn.Pos == zIn.Size)
                        {
                            int toRead = (int)Math.Min((ulong)inBuf.Length, storedRemaining);
                            if (toRead <= 0)
                            {
                                throw new EndOfStreamException($"EOF inesperado no fluxo Zstd de '{fr.Name}'.");
                            }
                            ReadExact(stream, inBuf.AsSpan(0, toRead));
                            storedRemaining -= (ulong)toRead;
                            zIn.Size = (nuint)toRead;
                            zIn.Pos = 0;
                        }

                        // A fresh output window is built each pass; whatever is written into it is
                        // flushed immediately below, so outBuf is fully reusable.
                        ZstdNative.ZstdOutBuffer zOut = new ZstdNative.ZstdOutBuffer
                        {
                            Dst = pinnedOut.AddrOfPinnedObject(),
                            Size = (nuint)outBuf.Length,
                            Pos = 0
                        };

                        nuint ret = zstd.DecompressStream(dstream, ref zOut, ref zIn);
                        if (zstd.IsError(ret))
                        {
                            throw new InvalidDataException($"Erro Zstd streaming ao descomprimir '{fr.Name}' (code={ret}).");
                        }

                        // A pass may legitimately produce zero bytes, for example while the
                        // library is still buffering input.
                        int produced = checked((int)zOut.Pos);
                        if (produced > 0)
                        {
                            output.Write(outBuf, 0, produced);
                            hasher.AppendData(outBuf, 0, produced);
                            bytesWritten += produced;
                            onBytesDelta?.Invoke(produced);
                        }
                    }
                }
                finally
                {
                    pinnedIn.Free();
                    pinnedOut.Free();
                }
            }
        }
        else
        {
            throw new NotSupportedException($"Método de compressão NUP desconhecido: {fr.Compression} em '{fr.Name}'.");
        }

        byte[] actual = hasher.GetHashAndReset();
        // Both conditions are checked against the record, so a short stream or a single wrong byte
        // raises the same corruption error.
        if (bytesWritten != (long)fr.RawSize || !actual.AsSpan().SequenceEqual(fr.Sha256))
        {
            throw new InvalidDataException($"SHA-256 divergente em '{fr.Name}' (arquivo corrompido).");
        }

        return (bytesWritten, Convert.ToHexString(actual).ToLowerInvariant());
    }

    /// <summary>
    /// Recreates package 0's tree under dataDir and returns the file count and byte total. Files
    /// already present with the expected length are counted but not rewritten, and each new file is
    /// written to a ".part" path and moved into place only after a verified extraction.
    /// </summary>
    public (int FilesExtracted, long BytesExtracted) ExtractBasePackage(string dataDir, Action<string, long>? onFileProgress = null, CancellationToken ct = default)
    {
        if (PackageCount == 0)
        {
            throw new InvalidDataException("Pacote base (Pkg[0]) ausente no arquivo .nup.");
        }

        int files = 0;
        long bytes = 0;
        uint rootDir = GetPackageRootDir(0);

        // Names are joined with '/' for progress reporting and converted to the platform separator
        // only when building the destination path.
        void Recurse(uint di, string relPrefix)
        {
            foreach ((string name, int idx, bool isDir) in EnumerateChildren(di))
            {
                ct.ThrowIfCancellationRequested();
                string childRel = string.IsNullOrEmpty(relPrefix) ? name : $"{relPrefix}/{name}";

                if (isDir)
                {
                    Recurse((uint)idx, childRel);
                    continue;
                }

                FileRec fr = GetFileRecord(idx);

                string destPath;
                // Only subsdk1 and subsdk2 whose parent path is exactly "exefs", a top-level
                // directory of the package, are redirected into dataDir/exefs_host_bypass.
                if (relPrefix.Equals("exefs", StringComparison.OrdinalIgnoreCase) &&
                    (name.Equals("subsdk1", StringComparison.OrdinalIgnoreCase) || name.Equals("subsdk2", StringComparison.OrdinalIgnoreCase)))
                {
                    destPath = Path.Combine(dataDir, "exefs_host_bypass", name);
                }
                else
                {
                    destPath = Path.Combine(dataDir, childRel.Replace('/', Path.DirectorySeparatorChar));
                }

                FileInfo existing = new FileInfo(destPath);
                // The skip test compares only the length, not the content hash. Skipped files
                // report their full size in one progress call, while extracted files report
                // incremental deltas.
                if (existing.Exists && (ulong)existing.Length == fr.RawSize)
                {
                    files++;
                    bytes += checked((long)fr.RawSize);
                    onFileProgress?.Invoke(childRel, checked((long)fr.RawSize));
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                string part = destPath + ".part";
                try
                {
                    using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                    {
                        // The progress lambda tags every delta with the relative path so that a
                        // caller can track several files.
                        ExtractFileToStream(idx, fs, delta => onFileProgress?.Invoke(childRel, delta), ct);
                    }
                    // The move runs only after the stream is closed and ExtractFileToStream has
                    // verified size and hash, so destPath never holds a partial file from this
                    // run.
                    File.Move(part, destPath, overwrite: true);
                }
                catch
                {
                    // Cleanup errors are ignored so that the original extraction exception is the
                    // one rethrown.
                    try
                    {
                        if (File.Exists(part))
                        {
                            File.Delete(part);
                        }
                    }
                    catch
                    {
                    }
                    throw;
                }

                files++;
                bytes += checked((long)fr.RawSize);
            }
        }

        Recurse(rootDir, "");
        return (files, bytes);
    }

    /// <summary>
    /// Add-on packages only: index 0 is rejected. If the package root has a child directory named
    /// "romfs", that subtree is imaged; otherwise the package root itself is.
    /// </summary>
    public RomfsBuildResult BuildAddonRomfs(int pkgIndex, string outRomfsPath, Action<long>? onBytesDelta = null, CancellationToken ct = default)
    {
        if (pkgIndex < 1 || pkgIndex >= PackageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pkgIndex));
        }

        ulong titleId = GetPackageTitleId(pkgIndex);
        uint pkgRoot = GetPackageRootDir(pkgIndex);

        uint romfsDir = pkgRoot;
        foreach ((string name, int idx, bool isDir) in EnumerateChildren(pkgRoot))
        {
            if (isDir && name.Equals("romfs", StringComparison.OrdinalIgnoreCase))
            {
                romfsDir = (uint)idx;
                break;
            }
        }

        return BuildRomfsImage(romfsDir, $"{titleId:x16}", outRomfsPath, onBytesDelta, ct);
    }

    /// <summary>
    /// Build-time directory node. The link fields hold list indices while the tree is built and are
    /// translated to metadata byte offsets only when the blob is written. uint.MaxValue means no
    /// link.
    /// </summary>
    private sealed class RomDirEntry
    {
        public byte[] Name = Array.Empty<byte>();
        public int Parent;
        public uint FirstChild = uint.MaxValue;
        public uint NextSib = uint.MaxValue;
        public uint FirstFile = uint.MaxValue;
        public uint HashNext = uint.MaxValue;
        public uint MetaOff;
    }

    /// <summary>
    /// Build-time file node. FileIndex points back into the NUP file table for the data, and
    /// DataRel is the data offset relative to the image's data section.
    /// </summary>
    private sealed class RomFileEntry
    {
        public byte[] Name = Array.Empty<byte>();
        public int Parent;
        public uint NextSib = uint.MaxValue;
        public int FileIndex;
        public ulong Size;
        public uint HashNext = uint.MaxValue;
        public uint MetaOff;
        public ulong DataRel;
    }

    /// <summary>
    /// Builds an image in four passes: mirror the NUP subtree into ordered directory and file
    /// lists, lay out metadata offsets and 16-byte-aligned data offsets, chain entries into hash
    /// buckets, then write header, tables, metadata, padding and file data to a temp file. The temp
    /// file is renamed over outRomfsPath only on success.
    /// </summary>
    public RomfsBuildResult BuildRomfsImage(uint romfsDirIdx, string titleIdHex, string outRomfsPath, Action<long>? onBytesDelta = null, CancellationToken ct = default)
    {
        List<RomDirEntry> dirEntries = [];
        List<RomFileEntry> fileEntries = [];

        // Pre-order visit: the directory is appended first, then its files, then each subdirectory
        // recursively. A directory's files therefore precede every descendant's files in
        // fileEntries, which fixes both metadata order and data order.
        int VisitDir(uint nupDi, int parentRomDi, byte[] nameBytes)
        {
            ct.ThrowIfCancellationRequested();
            int myRomDi = dirEntries.Count;
            // The first entry is the image root; its name is empty and its Parent is 0, itself.
            // Later entries point to the caller's index.
            dirEntries.Add(new RomDirEntry
            {
                Name = nameBytes,
                Parent = myRomDi > 0 ? parentRomDi : 0,
                FirstChild = uint.MaxValue,
                NextSib = uint.MaxValue,
                FirstFile = uint.MaxValue,
                HashNext = uint.MaxValue
            });

            List<(string Name, uint Idx)> subdirs = [];
            List<(string Name, int Idx, ulong RawSize)> files = [];
            foreach ((string name, int idx, bool isDir) in EnumerateChildren(nupDi))
            {
                if (isDir)
                {
                    subdirs.Add((name, (uint)idx));
                }
                else
                {
                    FileRec fr = GetFileRecord(idx);
                    files.Add((name, idx, fr.RawSize));
                }
            }

            // Ordinal sorting by UTF-16 string makes the output order independent of the NUP child
            // order, so repeated builds lay out identically.
            subdirs.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            files.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            // The sorted files become a singly linked sibling list: the first is hung on the
            // directory's FirstFile and each later one on its predecessor's NextSib.
            int prevFileRomFi = -1;
            foreach ((string name, int idx, ulong rawSize) in files)
            {
                int myRomFi = fileEntries.Count;
                fileEntries.Add(new RomFileEntry
                {
                    Name = Encoding.UTF8.GetBytes(name),
                    Parent = myRomDi,
                    NextSib = uint.MaxValue,
                    FileIndex = idx,
                    Size = rawSize,
                    HashNext = uint.MaxValue
                });

                if (prevFileRomFi < 0)
                {
                    dirEntries[myRomDi].FirstFile = (uint)myRomFi;
                }
                else
                {
                    fileEntries[prevFileRomFi].NextSib = (uint)myRomFi;
                }
                prevFileRomFi = myRomFi;
            }

            // Subdirectories form the same kind of list through FirstChild and NextSib, using the
            // index each recursive call returns.
            int prev = -1;
            foreach ((string name, uint subNupIdx) in subdirs)
            {
                int childRomDi = VisitDir(subNupIdx, myRomDi, Encoding.UTF8.GetBytes(name));
                if (prev < 0)
                {
                    dirEntries[myRomDi].FirstChild = (uint)childRomDi;
                }
                else
                {
                    dirEntries[prev].NextSib = (uint)childRomDi;
                }
                prev = childRomDi;
            }

            return myRomDi;
        }

        VisitDir(romfsDirIdx, 0, Array.Empty<byte>());

        uint[] dirMetaOff = new uint[dirEntries.Count];
        uint dirBlobSz = 0;
        // Directory metadata entries are 24 bytes plus the name padded to 4. The empty root name
        // takes 24 bytes, and "abc" or "data" each take 28.
        for (int i = 0; i < dirEntries.Count; i++)
        {
            dirEntries[i].MetaOff = dirBlobSz;
            dirMetaOff[i] = dirBlobSz;
            dirBlobSz += checked((uint)(24 + ((dirEntries[i].Name.Length + 3) & ~3)));
        }

        uint fileBlobSz = 0;
        uint[] fileMetaOff = new uint[fileEntries.Count];
        ulong dataCursor = 0;
        for (int i = 0; i < fileEntries.Count; i++)
        {
            fileEntries[i].MetaOff = fileBlobSz;
            fileMetaOff[i] = fileBlobSz;
            // Each file's data starts on a 16-byte boundary. Sizes 5 then 20 give DataRel 0 and
            // 16, leaving the cursor at 36.
            dataCursor = (dataCursor + 0xF) & ~0xFUL;
            fileEntries[i].DataRel = dataCursor;
            dataCursor += fileEntries[i].Size;
            // File metadata entries are 32 bytes plus the name padded to 4, so these offsets are
            // the links written into the blob.
            fileBlobSz += checked((uint)(32 + ((fileEntries[i].Name.Length + 3) & ~3)));
        }

        uint dirMeta = dirBlobSz;
        uint fileMeta = fileBlobSz;

        // Bucket counts grow with entry counts; see RomfsBucketCount.
        uint dirHashN = RomfsBucketCount(dirEntries.Count);
        uint fileHashN = RomfsBucketCount(fileEntries.Count);

        uint[] dirHashTable = new uint[dirHashN];
        uint[] fileHashTable = new uint[fileHashN];
        Array.Fill(dirHashTable, uint.MaxValue);
        Array.Fill(fileHashTable, uint.MaxValue);

        // Each entry is prepended to its bucket's chain: its HashNext takes the old head and the
        // bucket then stores its own metadata offset. Entries are keyed by parent offset plus name
        // bytes.
        for (int i = 0; i < dirEntries.Count; i++)
        {
            // The key uses the parent's metadata byte offset, not its list index, so all offsets
            // must be final before this loop runs.
            uint h = RomfsHash(dirMetaOff[dirEntries[i].Parent], dirEntries[i].Name) % dirHashN;
            dirEntries[i].HashNext = dirHashTable[h];
            dirHashTable[h] = dirEntries[i].MetaOff;
        }

        for (int i = 0; i < fileEntries.Count; i++)
        {
            uint h = RomfsHash(dirMetaOff[fileEntries[i].Parent], fileEntries[i].Name) % fileHashN;
            fileEntries[i].HashNext = fileHashTable[h];
            fileHashTable[h] = fileEntries[i].MetaOff;
        }

        // The blob is written in list order, which matches the MetaOff values assigned above, and
        // every list index is converted to a byte offset.
        byte[] dirMetaBlob = new byte[dirMeta];
        int pos = 0;
        foreach (RomDirEntry e in dirEntries)
        {
            uint parent = dirMetaOff[e.Parent];
            uint sib = e.NextSib == uint.MaxValue ? uint.MaxValue : dirMetaOff[e.NextSib];
            uint child = e.FirstChild == uint.MaxValue ? uint.MaxValue : dirMetaOff[e.FirstChild];
            uint file = e.FirstFile == uint.MaxValue ? uint.MaxValue : fileMetaOff[e.FirstFile];

            BinaryPrimitives.WriteUInt32LittleEndian(dirMetaBlob.AsSpan(pos, 4), parent);
            BinaryPrimitives.WriteUInt32LittleEndian(dirMetaBlob.AsSpan(pos + 4, 4), sib);
            BinaryPrimitives.WriteUInt32LittleEndian(dirMetaBlob.AsSpan(pos + 8, 4), child);
            BinaryPrimitives.WriteUInt32LittleEndian(dirMetaBlob.AsSpan(pos + 12, 4), file);
            BinaryPrimitives.WriteUInt32LittleEndian(dirMetaBlob.AsSpan(pos + 16, 4), e.HashNext);
            // The stored length is the unpadded name length; the padding bytes after the name stay
            // zero from allocation.
            BinaryPrimitives.WriteUInt32LittleEndian(dirMetaBlob.AsSpan(pos + 20, 4), (uint)e.Name.Length);
            pos += 24;
            Buffer.BlockCopy(e.Name, 0, dirMetaBlob, pos, e.Name.Length);
            pos += (e.Name.Length + 3) & ~3;
        }

        byte[] fileMetaBlob = new byte[fileMeta];
        pos = 0;
        foreach (RomFileEntry e in fileEntries)
        {
            uint parent = dirMetaOff[e.Parent];
            uint sib = e.NextSib == uint.MaxValue ? uint.MaxValue : fileMetaOff[e.NextSib];

            BinaryPrimitives.WriteUInt32LittleEndian(fileMetaBlob.AsSpan(pos, 4), parent);
            BinaryPrimitives.WriteUInt32LittleEndian(fileMetaBlob.AsSpan(pos + 4, 4), sib);
            BinaryPrimitives.WriteUInt64LittleEndian(fileMetaBlob.AsSpan(pos + 8, 8), e.DataRel);
            BinaryPrimitives.WriteUInt64LittleEndian(fileMetaBlob.AsSpan(pos + 16, 8), e.Size);
            BinaryPrimitives.WriteUInt32LittleEndian(fileMetaBlob.AsSpan(pos + 24, 4), e.HashNext);
            BinaryPrimitives.WriteUInt32LittleEndian(fileMetaBlob.AsSpan(pos + 28, 4), (uint)e.Name.Length);
            pos += 32;
            Buffer.BlockCopy(e.Name, 0, fileMetaBlob, pos, e.Name.Length);
            pos += (e.Name.Length + 3) & ~3;
        }

        // Sections follow the 80-byte header back to back: directory hash table, directory
        // metadata, file hash table, file metadata.
        ulong cur = 80;
        ulong off_dir_table = cur; cur += (ulong)dirHashN * 4;
        ulong off_dir_meta_blobs = cur; cur += dirMeta;
        ulong off_file_table = cur; cur += (ulong)fileHashN * 4;
        ulong off_file_meta_blobs = cur; cur += fileMeta;
        // The data section starts at the later of 0x200 and the end of metadata rounded up to 16.
        // For example, 300 gives 512 and 1000 gives 1008.
        ulong off_data = Math.Max(0x200UL, (cur + 0xFUL) & ~0xFUL);

        // Ten little-endian 64-bit fields: header size, then offset and size for each of the four
        // tables, then the data offset.
        byte[] header = new byte[80];
        ulong[] headerFields =
        {
            80,
            off_dir_table,
            (ulong)dirHashN * 4,
            off_dir_meta_blobs,
            dirMeta,
            off_file_table,
            (ulong)fileHashN * 4,
            off_file_meta_blobs,
            fileMeta,
            off_data
        };

        for (int i = 0; i < 10; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(i * 8, 8), headerFields[i]);
        }

        string? dir = Path.GetDirectoryName(outRomfsPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Writing to ".tmp" and renaming at the end keeps outRomfsPath untouched if any file fails
        // to extract or verify.
        string part = outRomfsPath + ".tmp";
        byte[] padZero = new byte[512];
        try
        {
            using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                fs.Write(header);
                WriteUInt32Array(fs, dirHashTable);
                fs.Write(dirMetaBlob);
                WriteUInt32Array(fs, fileHashTable);
                fs.Write(fileMetaBlob);

                // Zero fill from the end of metadata to off_data, so that the data section starts
                // exactly at the offset written in the header.
                long padStart = fs.Position;
                long padAmt = checked((long)off_data - padStart);
                while (padAmt > 0)
                {
                    int c = (int)Math.Min(padZero.Length, padAmt);
                    fs.Write(padZero, 0, c);
                    padAmt -= c;
                }

                ulong actualDataCursor = 0;
                foreach (RomFileEntry rfe in fileEntries)
                {
                    ct.ThrowIfCancellationRequested();
                    // The gap is only alignment padding (0..15 bytes) because files are written in
                    // the same order DataRel was assigned; the 512-byte zero buffer always covers
                    // it.
                    ulong gap = rfe.DataRel - actualDataCursor;
                    if (gap > 0)
                    {
                        fs.Write(padZero, 0, checked((int)gap));
                        actualDataCursor += gap;
                    }

                    (long bytesWritten, _) = ExtractFileToStream(rfe.FileIndex, fs, onBytesDelta, ct);
                    actualDataCursor += (ulong)bytesWritten;
                }
            }

            // The hash and length come from the finished temp file before the rename.
            string sha = GameInstall.QuickSha256(part);
            long fileLen = new FileInfo(part).Length;
            File.Move(part, outRomfsPath, overwrite: true);
            return new RomfsBuildResult(outRomfsPath, titleIdHex, dirEntries.Count, fileEntries.Count, fileLen, sha);
        }
        catch
        {
            try
            {
                if (File.Exists(part))
                {
                    File.Delete(part);
                }
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Serialises a table as consecutive little-endian 32-bit values in a single write.
    /// </summary>
    private static void WriteUInt32Array(Stream s, uint[] arr)
    {
        byte[] buf = new byte[arr.Length * 4];
        for (int i = 0; i < arr.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(i * 4, 4), arr[i]);
        }
        s.Write(buf);
    }

    /// <summary>
    /// Bucket hash: starts from the parent offset XOR a fixed seed, then for each name byte rotates
    /// the value right by 5 bits and XORs the byte in.
    /// </summary>
    public static uint RomfsHash(uint parentOffset, ReadOnlySpan<byte> nameBytes)
    {
        uint h = parentOffset ^ 123456789u;
        for (int i = 0; i < nameBytes.Length; i++)
        {
            h = ((h >> 5) | (h << 27)) ^ nameBytes[i];
        }
        return h;
    }

    /// <summary>
    /// Below 3 entries it gives 3. From 3 to 18 it forces the count odd (4 gives 5, 9 stays 9).
    /// From 19 up it increments until no prime from 2 to 17 divides the value; for example, 20
    /// gives 23.
    /// </summary>
    public static uint RomfsBucketCount(int count)
    {
        if (count < 3)
        {
            return 3;
        }
        uint n = (uint)count;
        if (n < 19)
        {
            return n | 1;
        }
        while (n % 2 == 0 || n % 3 == 0 || n % 5 == 0 || n % 7 == 0 || n % 11 == 0 || n % 13 == 0 || n % 17 == 0)
        {
            n++;
        }
        return n;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. Any zero-length read before the
    /// span is full throws.
    /// </summary>
    private static void ReadExact(Stream s, Span<byte> buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int r = s.Read(buffer.Slice(read));
            if (r <= 0)
            {
                throw new EndOfStreamException("Fim de arquivo inesperado ao ler contêiner .nup.");
            }
            read += r;
        }
    }

    /// <summary>
    /// Idempotent through the disposed flag. It frees the decompression context before unloading
    /// the library whose function it calls, then closes the shared file stream.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;

        if (dstream != nint.Zero && zstd != null)
        {
            zstd.FreeDStream(dstream);
            dstream = nint.Zero;
        }
        if (zstd != null)
        {
            NativeLibrary.Free(zstd.Handle);
        }

        stream.Dispose();
    }
}
