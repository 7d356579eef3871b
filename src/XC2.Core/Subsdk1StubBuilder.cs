/*
 * Reads an NSO0 module image and builds a replacement module that has the same build ID and export
 * names, where every export does nothing beyond returning. ReadNsoBuildIdAndExports copies each of
 * the three segments into one flat image, decompressing with LZ4 when the segment's flag says so
 * and checking its SHA-256 when flagged. It then follows the MOD0 pointer to the .dynamic table
 * and collects named symbols from .dynsym. BuildStubBytes lays out an uncompressed NSO0: text at
 * 0, rodata at 0x1000 and data at 0x3000. It fills them with eight-byte export functions, new
 * .dynsym, .dynstr, SYSV hash and GNU hash tables, a .dynamic table and a MOD0 header.
 * BuildFromBypass runs read, build, write and re-read in that order, checking that the reader
 * recovers as many exports from the stub as it found in the original.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace XC2.Core;

/// <summary>
/// Constrói um stub <c>subsdk1</c> mínimo em formato NSO0 a partir do <c>subsdk1</c> original
/// do exefs_host_bypass. O stub preserva o Build ID e exporta os mesmos símbolos do binário
/// original, retornando imediatamente a partir de cada export.
/// </summary>
public static class Subsdk1StubBuilder
{
    // "ret" (0xd65f03c0) em arm64. LE -> bytes C0 03 5F D6.
    private const uint Arm64Ret = 0xD65F03C0u;

    /// <summary>
    /// Gera o arquivo subsdk1 stub a partir do bypass original e o grava em
    /// <paramref name="outStubPath"/>. Retorna o hash SHA-256 do stub gerado e o número de
    /// exports. Lança <see cref="FileNotFoundException"/> se o original não existir.
    /// </summary>
    public static Subsdk1StubResult BuildFromBypass(string origSubsdk1Path, string outStubPath)
    {
        // The existence check comes first so that a missing input gives a FileNotFoundException
        // naming the path, not an error from ReadAllBytes.
        if (!File.Exists(origSubsdk1Path))
        {
            throw new FileNotFoundException("Original subsdk1 não encontrado em exefs_host_bypass/subsdk1.", origSubsdk1Path);
        }

        // The whole module is held in memory, because the reader indexes segments by absolute file
        // offsets.
        byte[] original = File.ReadAllBytes(origSubsdk1Path);
        (byte[] buildId, List<string> exports) = ReadNsoBuildIdAndExports(original, origSubsdk1Path);
        byte[] stub = BuildStubBytes(buildId, exports);
        // CreateDirectory succeeds without error when the directory already exists, so repeated
        // builds into the same folder work.
        Directory.CreateDirectory(Path.GetDirectoryName(outStubPath)!);
        // The process id keeps concurrent builders from sharing a temp file. The stub reaches
        // outStubPath only through the overwriting move, so a failed write never leaves a partial
        // file under the final name.
        string tempPath = outStubPath + $".tmp.{Environment.ProcessId}";
        try
        {
            File.WriteAllBytes(tempPath, stub);
            File.Move(tempPath, outStubPath, true);
        }
        catch
        {
            // Cleanup is best effort. Its own failures are swallowed so that the rethrow below
            // carries the original write or move error.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }

            throw;
        }

        // The in-memory stub is parsed again with the same reader used on the original. Only the
        // count is compared: the reader keys symbols by address, so a lower count means names
        // collapsed or were lost.
        List<string> verifiedExports = ReadNsoBuildIdAndExports(stub, outStubPath).Exports;
        if (verifiedExports.Count != exports.Count)
        {
            throw new InvalidDataException($"Falha na verificação do stub subsdk1: esperado {exports.Count} símbolos, lido {verifiedExports.Count}.");
        }

        string sha256 = Convert.ToHexString(SHA256.HashData(stub)).ToLowerInvariant();
        // Only the first 20 bytes are reported, the same 20 that BuildStubBytes copies into the
        // GNU build-id note.
        string buildIdHex = Convert.ToHexString(buildId.AsSpan(0, 20)).ToLowerInvariant();
        return new Subsdk1StubResult(outStubPath, stub.Length, exports.Count, buildIdHex, sha256);
    }

    /// <summary>
    /// Builds the whole stub in four buffers: a 256-byte header and three segments. Table offsets
    /// are virtual addresses, with text at 0, rodata at 0x1000 and data at 0x3000, and the file
    /// places the segments right after the header. Export order sets function addresses, while the
    /// hash tables need their own symbol order.
    /// </summary>
    public static byte[] BuildStubBytes(byte[] buildId, IReadOnlyList<string> exports)
    {
        // All 32 bytes go into the NSO0 header at 0x40, so a shorter or longer ID is rejected.
        if (buildId.Length != 0x20) throw new ArgumentException("buildId deve ter 32 bytes.", nameof(buildId));
        if (exports.Count == 0) throw new InvalidDataException("Nenhum símbolo exportado encontrado em subsdk1.");
        // Export functions occupy 8 bytes each from text offset 0x80, and must end by 0x200. So 48
        // exports fit, with the last ending at 0x80 + 48*8 = 0x200, and 49 are rejected.
        if (128 + exports.Count * 8 > 0x200)
        {
            throw new InvalidDataException($"Número de símbolos ({exports.Count}) excede a área reservada de stubs antes de 0x0200.");
        }

        // Rodata gets two pages because it holds the note, MOD0 header, string and all the symbol
        // tables.
        const int SegLen = 0x1000; // 4096 bytes por segmento NSO0 alinhado a 0x1000
        byte[] textSeg = new byte[SegLen];
        byte[] rodataSeg = new byte[SegLen * 2];
        byte[] dataSeg = new byte[SegLen];

        // The reader takes image offset 4 as the MOD0 position: 0x1018 is rodata base 0x1000 plus
        // 0x18, where "MOD0" is written further down.
        BinaryPrimitives.WriteUInt32LittleEndian(textSeg.AsSpan(0, 4), 1u);
        BinaryPrimitives.WriteUInt32LittleEndian(textSeg.AsSpan(4, 4), 0x1018u); // offset do MOD0
        // The DT_INIT and DT_FINI entries in .dynamic point at 0x40 and 0x48, so initialization
        // and finalization each run a single ret.
        BinaryPrimitives.WriteUInt32LittleEndian(textSeg.AsSpan(0x40, 4), Arm64Ret); // DT_INIT
        BinaryPrimitives.WriteUInt32LittleEndian(textSeg.AsSpan(0x48, 4), Arm64Ret); // DT_FINI

        // The string sits at rodata+0x88, virtual address 0x1088, which is the target of the adr
        // emitted for GetNGXResultAsString.
        byte[] initStr = Encoding.ASCII.GetBytes("NVSDK_NGX_HostBridge_Inactive\0");
        Buffer.BlockCopy(initStr, 0, rodataSeg, 0x88, initStr.Length);

        // Cada export é um ponto de entrada independente que retorna imediatamente.
        var exportOffsets = new Dictionary<string, uint>(exports.Count, StringComparer.Ordinal);
        for (int i = 0; i < exports.Count; i++)
        {
            string name = exports[i];
            // The export at index i starts at 0x80 + 8*i: index 0 at 0x80, index 2 at 0x90. This
            // offset becomes its st_value.
            int funcOff = 0x80 + i * 8;
            exportOffsets[name] = (uint)funcOff;
            uint insn;
            // This export returns 0 in w0.
            if (name == "_Z23dlssdetailUseMiddleWarev")
            {
                insn = 0x52800000u; // movz w0, #0
            }
            else if (name == "GetNGXResultAsString")
            {
                // ADR is PC-relative, so the distance from the function to the string is encoded.
                // The low two bits go in bits 29-30 and the next 19 bits in bits 5-23, with
                // destination register x0. For export index 1, funcOff is 0x88 and delta is
                // 0x1000. That gives immlo 0 and immhi 0x400, so insn is 0x10000000 | 0x8000 =
                // 0x10008000.
                const int ReturnOffset = 0x1088;
                int delta = ReturnOffset - funcOff;
                uint immlo = (uint)(delta & 3);
                uint immhi = (uint)((delta >> 2) & 0x7FFFF);
                insn = 0x10000000u | (immlo << 29) | (immhi << 5); // adr x0, string em .rodata+0x88
            }
            else
            {
                // Every other export returns the same nonzero value in w0.
                insn = 0x52975A00u; // movz w0, #0xBAD0
            }
            // Each function is its one instruction followed by ret, filling exactly its 8-byte
            // slot.
            BinaryPrimitives.WriteUInt32LittleEndian(textSeg.AsSpan(funcOff, 4), insn);
            BinaryPrimitives.WriteUInt32LittleEndian(textSeg.AsSpan(funcOff + 4, 4), Arm64Ret);
        }

        // Cabeçalho do .rodata e nota GNU build-id.
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0, 4), 1u);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(4, 4), 0x18u);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(8, 4), 0x4Cu);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(12, 4), 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(16, 4), 0x04u);
        Encoding.ASCII.GetBytes("dlss").CopyTo(rodataSeg, 0x14);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0x4C, 4), 0x15u);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0x50, 4), 0x04u);
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0x54, 4), 0x04u);
        // This is the GNU note at rodata+0x60. Its descriptor size of 20 bytes means only the
        // first 20 build-ID bytes are copied at 0x70.
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0x60, 4), 0x04u);       // namesz
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0x64, 4), 0x14u);       // descsz
        BinaryPrimitives.WriteUInt32LittleEndian(rodataSeg.AsSpan(0x68, 4), 0x03u);       // NT_GNU_BUILD_ID
        Encoding.ASCII.GetBytes("GNU\0").CopyTo(rodataSeg, 0x6C);
        Buffer.BlockCopy(buildId, 0, rodataSeg, 0x70, 20);

        // --- .dynstr e offsets dos nomes dos exports ---
        using var dynstrMs = new MemoryStream();
        // Offset 0 of .dynstr must be the empty string, so st_name 0 means "no name". The reader
        // skips such symbols.
        dynstrMs.WriteByte(0);
        // This records offset 1, where the DT_SONAME string starts.
        uint dlssNsoOff = (uint)dynstrMs.Position;
        dynstrMs.Write("dlss.nss\0"u8);

        var nameOffInDynstr = new Dictionary<string, uint>(exports.Count, StringComparer.Ordinal);
        foreach (string name in exports)
        {
            // Each name's offset is recorded before writing it, and a NUL terminates it. The
            // reader scans for that NUL to find the end of the name.
            nameOffInDynstr[name] = (uint)dynstrMs.Position;
            dynstrMs.Write(Encoding.ASCII.GetBytes(name));
            dynstrMs.WriteByte(0);
        }
        byte[] dynstrBytes = dynstrMs.ToArray();

        // --- Ordem dos símbolos no .dynsym: ordenados pelo hash GNU_HASH % 17 (requisito do lookup). ---
        List<string> bucketOrdered = exports
            .OrderBy(s => ElfGnuHash(Encoding.ASCII.GetBytes(s)) % 17)
            .ToList();

        // --- .dynsym (Elf64_Sym x (n+1), primeiro símbolo nulo) ---
        const int SymSize = 24;
        // Entry 0 stays all zero as the ELF null symbol. Symbols follow in the bucket-sorted
        // order, so symbol index i+1 is bucketOrdered[i], and both hash tables rely on that
        // mapping.
        byte[] dynsym = new byte[(1 + bucketOrdered.Count) * SymSize];
        for (int i = 0; i < bucketOrdered.Count; i++)
        {
            string name = bucketOrdered[i];
            int off = (i + 1) * SymSize;
            BinaryPrimitives.WriteUInt32LittleEndian(dynsym.AsSpan(off, 4), nameOffInDynstr[name]);
            // 0x12 is binding 1 (global) in the high nibble and type 2 (function) in the low
            // nibble. The reader accepts type values 0 to 2.
            dynsym[off + 4] = 0x12; // STB_GLOBAL | STT_FUNC
            dynsym[off + 5] = 0;          // STV_DEFAULT
            // A nonzero section index marks the symbol as defined. The reader drops symbols with
            // st_shndx 0.
            BinaryPrimitives.WriteUInt16LittleEndian(dynsym.AsSpan(off + 6, 2), 1); // st_shndx
            // The value is the text offset of the export's function. The reader sorts by this
            // value, so it re-reads names in the original export order.
            BinaryPrimitives.WriteUInt64LittleEndian(dynsym.AsSpan(off + 8, 8), exportOffsets[name]);
            // The size of 8 covers the two instructions.
            BinaryPrimitives.WriteUInt64LittleEndian(dynsym.AsSpan(off + 16, 8), 8); // size
        }
        uint dynsymCount = (uint)(1 + bucketOrdered.Count);

        // --- .hash (SYSV: nbucket=17, nchain=dynsymCount, bucket[17], chain[dynsymCount]) ---
        uint[] bucket = new uint[17];
        // Chain is indexed by symbol index, and entry 0 is never a real symbol. That is why 0 can
        // serve as both "empty bucket" and "end of chain".
        uint[] chain = new uint[dynsymCount];
        for (int i = 0; i < bucketOrdered.Count; i++)
        {
            uint symIndex = (uint)(i + 1);
            uint bucketIndex = ElfSysvHash(Encoding.ASCII.GetBytes(bucketOrdered[i])) % 17u;
            // The first symbol hashing to a bucket becomes its head. Later ones are appended by
            // walking the chain to its 0 terminator, keeping dynsym order within each bucket.
            if (bucket[bucketIndex] == 0)
            {
                bucket[bucketIndex] = symIndex;
            }
            else
            {
                uint chainIndex = bucket[bucketIndex];
                while (chain[chainIndex] != 0) chainIndex = chain[chainIndex];
                chain[chainIndex] = symIndex;
            }
        }

        // The layout is nbucket, nchain, then 17 bucket words and nchain chain words. With 3
        // exports that is (2 + 17 + 4) * 4 = 92 bytes.
        byte[] hash = new byte[(2 + bucket.Length + chain.Length) * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(0, 4), 17);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(4, 4), dynsymCount);
        int hpos = 8;
        foreach (uint v in bucket)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(hpos, 4), v);
            hpos += 4;
        }
        foreach (uint v in chain)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(hpos, 4), v);
            hpos += 4;
        }

        // --- .gnu.hash ---
        ulong bloom = 0;
        // symoffset 1 tells the GNU lookup to skip the null symbol, so chainValues[0] belongs to
        // symbol index 1.
        const uint gnuBuckets = 17;
        const uint gnuSymoffset = 1;
        // The single 64-bit bloom word gets two bits per name: hf % 64 and (hf >> 6) % 64.
        const uint bloomShift = 6;
        var gnuBucket = new uint[gnuBuckets];
        var chainValues = new uint[bucketOrdered.Count];
        for (int i = 0; i < bucketOrdered.Count; i++)
        {
            uint symIndex = (uint)(i + 1);
            uint hf = ElfGnuHash(Encoding.ASCII.GetBytes(bucketOrdered[i]));
            uint hb = hf % gnuBuckets;
            bloom |= 1UL << (int)(hf % 64UL);
            bloom |= 1UL << (int)((hf >> (int)bloomShift) % 64UL);
            // The bucket holds the lowest symbol index with that hash remainder. This works
            // because OrderBy in bucketOrdered made each bucket's symbols contiguous.
            if (gnuBucket[hb] == 0) gnuBucket[hb] = symIndex;

            // A chain ends at the last symbol or where the next symbol falls in another bucket.
            // For example, if symbols 1 and 2 share bucket 4 and symbol 3 is in bucket 9, symbol 1
            // gets its hash with bit 0 cleared, and symbols 2 and 3 get theirs with bit 0 set.
            bool chainEnd = (i + 1 == bucketOrdered.Count) ||
                            (ElfGnuHash(Encoding.ASCII.GetBytes(bucketOrdered[i + 1])) % gnuBuckets != hb);
            chainValues[i] = chainEnd ? (hf | 1u) : (hf & ~1u);
        }

        // The header is 16 bytes and the one bloom word is 8 bytes, so buckets start at byte 24.
        byte[] gnuHash = new byte[24 + (gnuBuckets + (uint)chainValues.Length) * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(gnuHash.AsSpan(0, 4), gnuBuckets);
        BinaryPrimitives.WriteUInt32LittleEndian(gnuHash.AsSpan(4, 4), gnuSymoffset);
        BinaryPrimitives.WriteUInt32LittleEndian(gnuHash.AsSpan(8, 4), 1); // bloom_size
        BinaryPrimitives.WriteUInt32LittleEndian(gnuHash.AsSpan(12, 4), bloomShift);
        BinaryPrimitives.WriteUInt64LittleEndian(gnuHash.AsSpan(16, 8), bloom);
        int gpos = 24;
        foreach (uint v in gnuBucket)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(gnuHash.AsSpan(gpos, 4), v);
            gpos += 4;
        }
        foreach (uint v in chainValues)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(gnuHash.AsSpan(gpos, 4), v);
            gpos += 4;
        }

        // --- Layout do .rodata (offsets virtuais, .rodata carregado em 0x1000) ---
        int roCursor = 0x100;
        // Tables are packed from rodata+0x100 with 8-byte alignment. Each offset adds the 0x1000
        // load address because .dynamic stores virtual addresses. With 3 exports, the 96-byte
        // .dynsym sits at 0x1100 and .dynstr starts at 0x1160.
        int dynsymOff = 0x1000 + roCursor; Buffer.BlockCopy(dynsym, 0, rodataSeg, roCursor, dynsym.Length); roCursor = AlignUp(roCursor + dynsym.Length, 8);
        int dynstrOff = 0x1000 + roCursor; Buffer.BlockCopy(dynstrBytes, 0, rodataSeg, roCursor, dynstrBytes.Length); roCursor = AlignUp(roCursor + dynstrBytes.Length, 8);
        int hashOff = 0x1000 + roCursor; Buffer.BlockCopy(hash, 0, rodataSeg, roCursor, hash.Length); roCursor = AlignUp(roCursor + hash.Length, 8);
        int gnuHashVaddr = 0x1000 + roCursor; Buffer.BlockCopy(gnuHash, 0, rodataSeg, roCursor, gnuHash.Length); roCursor = AlignUp(roCursor + gnuHash.Length, 8);

        // The final aligned cursor must stay within the 0x2000-byte rodata segment.
        if (roCursor > rodataSeg.Length)
        {
            throw new InvalidDataException("Tabelas ELF excederam o tamanho de .rodata do stub subsdk1.");
        }

        // .dynamic: DT_SONAME/FLAGS/FLAGS_1/PLTGOT/SYMTAB/SYMENT/STRTAB/STRSZ/HASH/GNU_HASH/INIT/FINI/NULL
        ulong[] dyn =
        {
            14UL, (ulong)dlssNsoOff,
            30UL, 0x08UL,
            0x6ffffffbUL, 1UL,
            3UL, 0x3000UL,
            6UL, (ulong)dynsymOff,
            11UL, 24UL,
            5UL, (ulong)dynstrOff,
            10UL, (ulong)dynstrBytes.Length,
            4UL, (ulong)hashOff,
            0x6ffffef5UL, (ulong)gnuHashVaddr,
            12UL, 0x40UL,
            13UL, 0x48UL,
            0UL, 0UL,
        };
        // The entries are written as 16-byte tag/value pairs from data offset 0x100, virtual
        // 0x3100. The closing pair with tag 0 stops the reader's .dynamic scan.
        for (int i = 0; i < dyn.Length / 2; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(dataSeg.AsSpan(0x100 + i * 16, 8), dyn[i * 2]);
            BinaryPrimitives.WriteUInt64LittleEndian(dataSeg.AsSpan(0x100 + i * 16 + 8, 8), dyn[i * 2 + 1]);
        }

        // --- MOD0 no .rodata ---
        Encoding.ASCII.GetBytes("MOD0").CopyTo(rodataSeg, 0x18);
        // These are signed offsets relative to MOD0 at 0x1018. The first field is the one the
        // reader follows: 0x1018 + 0x20E8 = 0x3100, the .dynamic written above.
        int[] elfFields = { 0x20E8, 0x2FE8, 0x3FE8, 0x40, 0x40, 0x2FF8, 0x1FE8, 0x2FE8, -12, 0x0, 0x48, 0x6C };
        for (int i = 0; i < elfFields.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(rodataSeg.AsSpan(0x1C + i * 4, 4), elfFields[i]);
        }

        // --- NSO0 header (256 bytes) ---
        byte[] nso = new byte[256];
        Encoding.ASCII.GetBytes("NSO0").CopyTo(nso, 0);
        // Flags 0x38 set bits 3-5 and clear bits 0-2. The reader therefore treats every segment as
        // uncompressed and checks the SHA-256 of all three.
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(12, 4), 0x38u); // flags: sem compactação, SHA-256 dos segmentos verificado
        // Segment headers start at offset 16, with each segment's file offset, memory offset and
        // size at 16, 20 and 24 for text. Rodata and data follow 16 bytes apart, and the reader
        // reads only those three words from each.
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(16, 4), 0x100u);

        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(20, 4), 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(24, 4), 0x1000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(28, 4), 1u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(32, 4), 0x1100u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(36, 4), 0x1000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(40, 4), 0x2000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(44, 4), 1u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(48, 4), 0x3100u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(52, 4), 0x3000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(56, 4), 0x1000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(60, 4), 0x1000u);
        Buffer.BlockCopy(buildId, 0, nso, 0x40, 0x20);
        // These are the stored file sizes the reader uses to slice each segment. Because nothing
        // is compressed, they equal the memory sizes.
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(96, 4), 0x1000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(100, 4), 0x2000u);
        BinaryPrimitives.WriteUInt32LittleEndian(nso.AsSpan(104, 4), 0x1000u);
        // The hashes sit at 160, 192 and 224, where the reader compares segment i against 160 +
        // i*32.
        SHA256.HashData(textSeg).CopyTo(nso, 160);
        SHA256.HashData(rodataSeg).CopyTo(nso, 192);
        SHA256.HashData(dataSeg).CopyTo(nso, 224);

        // The file is the header followed by the three segments, back to back at 0x100, 0x1100 and
        // 0x3100, matching the header's file offsets. The total is 0x4100 bytes.
        byte[] stub = new byte[nso.Length + textSeg.Length + rodataSeg.Length + dataSeg.Length];
        Buffer.BlockCopy(nso, 0, stub, 0, nso.Length);
        Buffer.BlockCopy(textSeg, 0, stub, 0x100, textSeg.Length);
        Buffer.BlockCopy(rodataSeg, 0, stub, 0x1100, rodataSeg.Length);
        Buffer.BlockCopy(dataSeg, 0, stub, 0x3100, dataSeg.Length);
        return stub;
    }

    /// <summary>Lê o Build ID e os nomes exportados de um binário NSO0 (e.g., subsdk1 original).</summary>
    public static (byte[] BuildId, List<string> Exports) ReadNsoBuildIdAndExports(byte[] nso, string label)
    {
        // The 256-byte minimum covers every fixed header field read below, up to the third segment
        // hash ending at 256.
        if (nso.Length < 256 || nso[0] != (byte)'N' || nso[1] != (byte)'S' || nso[2] != (byte)'O' || nso[3] != (byte)'0')
        {
            throw new InvalidDataException($"'{label}' não é um binário NSO0 válido.");
        }

        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(nso.AsSpan(12, 4));
        byte[] buildId = new byte[32];
        Buffer.BlockCopy(nso, 0x40, buildId, 0, 32);

        // Memory offset and size come from each 16-byte segment header, and the stored file size
        // comes from the table at 0x60.
        var segs = new (uint FileOffset, uint MemOffset, uint Size, uint CompSize)[3];
        for (int i = 0; i < 3; i++)
        {
            segs[i] = (
                BinaryPrimitives.ReadUInt32LittleEndian(nso.AsSpan(0x10 + i * 16, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(nso.AsSpan(0x14 + i * 16, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(nso.AsSpan(0x18 + i * 16, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(nso.AsSpan(0x60 + i * 4, 4)));
        }

        // Image size is taken as the end of the data segment. For the stub this is 0x3000 + 0x1000
        // = 0x4000.
        long nsoSize = (long)segs[2].MemOffset + segs[2].Size;
        // Images over 0x10000000 bytes are rejected before allocation.
        if (nsoSize <= 0 || nsoSize > 0x10000000L)
        {
            throw new InvalidDataException($"Tamanho de imagem NSO0 inválido em '{label}': {nsoSize}.");
        }

        byte[] image = new byte[(int)nsoSize];
        for (int i = 0; i < 3; i++)
        {
            var s = segs[i];
            // Both the stored bytes in the file and the expanded bytes in the image must be in
            // bounds before any copy.
            if ((long)s.FileOffset + s.CompSize > nso.Length || (long)s.MemOffset + s.Size > image.Length)
            {
                throw new InvalidDataException($"Segmento {i} fora dos limites em '{label}'.");
            }

            ReadOnlySpan<byte> packed = nso.AsSpan((int)s.FileOffset, (int)s.CompSize);
            byte[] data;
            // Flag bit i marks segment i as LZ4-compressed.
            if ((flags & (1u << i)) != 0)
            {
                data = Lz4BlockDecompress(packed, (int)s.Size);
            }
            else
            {
                data = packed.ToArray();
            }

            if (data.Length < (int)s.Size)
            {
                throw new InvalidDataException($"Segmento {i} truncado em '{label}' ({data.Length} < {s.Size}).");
            }

            // Flag bit 3+i requests a SHA-256 check over exactly Size bytes of the decompressed
            // data.
            if ((flags & (1u << (3 + i))) != 0 &&
                !SHA256.HashData(data.AsSpan(0, (int)s.Size)).SequenceEqual(nso.AsSpan(160 + i * 32, 32)))
            {
                throw new InvalidDataException($"SHA-256 inválido no segmento {i} de '{label}'.");
            }

            Buffer.BlockCopy(data, 0, image, (int)s.MemOffset, (int)s.Size);
        }

        if (image.Length < 8)
        {
            throw new InvalidDataException($"Imagem NSO0 muito pequena em '{label}'.");
        }

        // Image offset 4 holds the MOD0 position, and the check requires 28 bytes there before
        // reading its magic and fields.
        uint mod0 = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(4, 4));
        if (mod0 + 28UL > (ulong)image.Length ||
            image[(int)mod0] != 'M' || image[(int)mod0 + 1] != 'O' || image[(int)mod0 + 2] != 'D' || image[(int)mod0 + 3] != '0')
        {
            throw new InvalidDataException($"Cabeçalho MOD0 ausente em '{label}'.");
        }

        // The .dynamic offset is signed and relative to MOD0 itself.
        int dynOff = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan((int)mod0 + 4, 4));
        long dynVaddr = mod0 + (long)dynOff;
        if (dynVaddr < 0 || dynVaddr >= image.Length)
        {
            throw new InvalidDataException($"Seção .dynamic fora dos limites em '{label}'.");
        }

        var dynMap = new Dictionary<long, ulong>();
        long dp = dynVaddr;
        // Entries are read until tag 0 or the end of the image. TryAdd keeps the first value of a
        // repeated tag.
        while (dp + 16 <= image.Length)
        {
            long tag = BinaryPrimitives.ReadInt64LittleEndian(image.AsSpan((int)dp, 8));
            ulong val = BinaryPrimitives.ReadUInt64LittleEndian(image.AsSpan((int)dp + 8, 8));
            dp += 16;
            if (tag == 0)
            {
                break;
            }

            dynMap.TryAdd(tag, val);
        }

        // Tags 5 and 6 are the ELF DT_STRTAB and DT_SYMTAB. Their values are used directly as
        // image offsets.
        if (!dynMap.TryGetValue(5, out ulong strtab) || !dynMap.TryGetValue(6, out ulong symtab))
        {
            throw new InvalidDataException($"DT_STRTAB/DT_SYMTAB ausentes em '{label}'.");
        }

        const uint SymSize = 24; // Elf64_Sym no aarch64
        // Tag 11 is DT_SYMENT. A missing or zero value falls back to 24.
        ulong symEnt = dynMap.TryGetValue(11, out ulong symentVal) && symentVal > 0 ? symentVal : SymSize;

        // DT_HASH: nchain = número de símbolos; sem ele, estima pelo espaço entre .dynsym e .dynstr.
        ulong count = 0;
        // Tag 4 is DT_HASH, and its second word is nchain. Without it, the count is estimated from
        // the gap between the symbol table and a string table placed after it.
        if (dynMap.TryGetValue(4, out ulong hashVaddr) &&
            hashVaddr + 8 <= (ulong)image.Length)
        {
            count = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan((int)hashVaddr + 4, 4));
        }
        else if (strtab > symtab)
        {
            count = (strtab - symtab) / symEnt;
        }

        const int InfoOffset = 4, ValueOffset = 8;
        var symsByValue = new Dictionary<ulong, string>();
        for (ulong i = 0; i < count; i++)
        {
            ulong symAddr = symtab + i * symEnt;
            // The scan stops at the first symbol that would run past the image.
            if (symAddr + SymSize > (ulong)image.Length)
            {
                break;
            }

            int so = (int)symAddr;
            uint stName = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(so, 4));
            byte stInfo = image[so + InfoOffset];
            ushort stShndx = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(so + 6, 2));
            ulong stValue = BinaryPrimitives.ReadUInt64LittleEndian(image.AsSpan(so + ValueOffset, 8));

            bool isFn = (stInfo & 0xf) is 0 or 1 or 2; // STT_NONE/OBJECT/FUNC
            // This drops the null symbol, undefined symbols, unnamed symbols and symbols at
            // address 0.
            if (isFn && stShndx != 0 && stName != 0 && stValue != 0)
            {
                // The checked conversion raises OverflowException instead of producing a wrapped
                // negative offset.
                int nameOff = checked((int)(strtab + stName));
                if (nameOff >= 0 && nameOff < image.Length)
                {
                    // If no terminator exists, IndexOf returns -1, and empty names give end ==
                    // nameOff. Both cases are skipped.
                    int end = Array.IndexOf(image, (byte)0, nameOff);
                    if (end > nameOff)
                    {
                        string name = Encoding.Latin1.GetString(image, nameOff, end - nameOff);
                        // Symbols sharing an address collapse to the last name read. The export
                        // list therefore has one name per distinct address.
                        symsByValue[stValue] = name;
                    }
                }
            }
        }

        // Ordena por valor (offset de função) para manter um ordenamento estável/reprodutível.
        List<string> exports = symsByValue
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value)
            .ToList();

        // The build ID is returned as all 32 header bytes.
        return (buildId, exports);
    }

    // --- LZ4 block decompressor (inline; sem dependências externas) ---------

    /// <summary>Descomprime um bloco LZ4 puro como usado pelo NSO0 (expectedSize = Size do segmento).</summary>
    public static byte[] Lz4BlockDecompress(ReadOnlySpan<byte> src, int expectedSize)
    {
        byte[] dst = new byte[expectedSize];
        int sp = 0, dp = 0, srcLen = src.Length;

        while (sp < srcLen)
        {
            byte token = src[sp++];

            // The high nibble is the literal count. A value of 15 is extended by adding bytes
            // until one is below 255. For example, 0xF0 followed by 255 and 10 gives 15 + 255 + 10
            // = 280.
            int litLen = token >> 4;
            if (litLen == 15)
            {
                byte b;
                do
                {
                    if (sp >= srcLen) throw new InvalidDataException("Fluxo LZ4 truncado (literal length).");
                    b = src[sp++];
                    litLen += b;
                } while (b == 255);
            }

            if (sp + litLen > srcLen || dp + litLen > expectedSize)
            {
                throw new InvalidDataException("Fluxo LZ4 fora dos limites (literal copy).");
            }

            src.Slice(sp, litLen).CopyTo(dst.AsSpan(dp, litLen));
            sp += litLen;
            dp += litLen;

            // A stream may end right after a literal run, with no match.
            if (sp >= srcLen) break; // A última sequência só tem literais.

            if (sp + 2 > srcLen) throw new InvalidDataException("Fluxo LZ4 truncado (offset).");
            // The match offset is a little-endian 16-bit distance back from the current output
            // position.
            ushort offset = (ushort)(src[sp] | (src[sp + 1] << 8));
            sp += 2;
            // A zero offset, or one reaching before the start of the output, has no source bytes.
            if (offset == 0 || offset > dp)
            {
                throw new InvalidDataException($"Offset LZ4 inválido ({offset}, pos={dp}).");
            }

            // The match length is the low nibble plus 4, extended the same way as literals when
            // the nibble is 15.
            int matchLen = (token & 0xf) + 4; // MINMATCH=4
            if ((token & 0xf) == 15)
            {
                byte b;
                do
                {
                    if (sp >= srcLen) throw new InvalidDataException("Fluxo LZ4 truncado (match length).");
                    b = src[sp++];
                    matchLen += b;
                } while (b == 255);
            }

            if (dp + matchLen > expectedSize)
            {
                throw new InvalidDataException("Fluxo LZ4 excede o tamanho descomprimido esperado.");
            }

            int matchStart = dp - offset;
            // The copy goes byte by byte so that overlapping matches repeat recent output. With
            // offset 1 and length 6, the last byte is written six more times.
            for (int i = 0; i < matchLen; i++)
            {
                dst[dp++] = dst[matchStart + i]; // overlap-safe (offset < matchLen gera repetição)
            }
        }

        // The stream must fill the buffer exactly, so a short stream is an error, not zero
        // padding.
        if (dp != expectedSize)
        {
            throw new InvalidDataException($"Tamanho LZ4 descomprimido divergente ({dp} != {expectedSize}).");
        }

        return dst;
    }

    // ELF hash (SYSV) e GNU hash.
    private static uint ElfSysvHash(ReadOnlySpan<byte> name)
    {
        // This is the classic SYSV ELF hash: shift in each byte and fold the top nibble back into
        // bits 4-7. The result keeps 28 bits and picks the .hash bucket modulo 17.
        uint h = 0;
        foreach (byte b in name)
        {
            h = (h << 4) + b;
            uint g = h & 0xF0000000u;
            if (g != 0) h ^= g >> 24;
            h &= ~g;
        }

        return h;
    }

    private static uint ElfGnuHash(ReadOnlySpan<byte> name)
    {
        // This is the GNU hash, h = h*33 + byte starting from 5381. It wraps modulo 2^32 in the
        // default unchecked context.
        uint h = 5381;
        foreach (byte b in name)
        {
            h = (h * 33) + b;
        }

        return h;
    }

    /// <summary>
    /// Rounds up to a multiple of a power-of-two align. For example, AlignUp(0x161, 8) = 0x168, and
    /// an aligned value stays unchanged.
    /// </summary>
    private static int AlignUp(int val, int align) => (val + align - 1) & ~(align - 1);
}
