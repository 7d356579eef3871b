/*
 * Finds shader binaries inside a RomFS-style image and reports each shader stage through an
 * AddShaderFn callback. ScanRomfsImage walks the image's file table. It scans loose shader
 * containers directly, then pairs each .arh index with its same-named .ard data file and reads the
 * containers listed inside. Payloads go to ExtractSpchShaders, either as stored or after
 * ExtractFromXbcStream unwraps zlib-compressed xbc1 blocks. ExtractSpchShaders follows HCPS
 * headers through divisions, shader records and per-stage control blocks. Offsets read from the
 * data are checked against the buffer length using long arithmetic before use, and most malformed
 * records are skipped.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace XC2.Core;

public static partial class ShaderCatalogBuilder
{
    private static readonly byte[] MagicHcps = { (byte)'H', (byte)'C', (byte)'P', (byte)'S' };
    private static readonly byte[] MagicXbc1 = { (byte)'x', (byte)'b', (byte)'c', (byte)'1' };
    /// <summary>
    /// Value expected in the first word of each per-stage control block reached through the HCPS
    /// object section; stages without it are ignored.
    /// </summary>
    private const uint NvnCtrlMagic = 0x98761234;

    /// <summary>
    /// Runs Build on the thread pool. Passing ct to Task.Run also cancels the task if the token is
    /// already signaled before it starts.
    /// </summary>
    public static Task<ShaderCatalogResult> BuildAsync(
        string dataDir,
        string outPath,
        Action<ShaderCatalogProgress>? onProgress,
        CancellationToken ct)
        => Task.Run(() => Build(dataDir, outPath, onProgress, ct), ct);

    /// <summary>
    /// As a record struct it gets field-by-field value equality, so it can serve as a dictionary
    /// key; the 128-bit value is held as two 64-bit halves.
    /// </summary>
    private readonly record struct ShaderKey(
        byte Stage, byte EarlyZ, ushort Lx, ushort Ly, ushort Lz,
        uint Shm, ulong HashHi, ulong HashLo);

    private readonly record struct ShaderEntry(
        byte Stage, byte EarlyZ, ushort Lx, ushort Ly, ushort Lz,
        uint Shm, byte[] Code);

    /// <summary>
    /// Receives one stage's parameters and code; the extractors here ignore the returned int.
    /// </summary>
    private delegate int AddShaderFn(
        byte stage, byte earlyZ, ushort lx, ushort ly, ushort lz,
        uint shm, ReadOnlySpan<byte> code);

    /// <summary>
    /// Parses each HCPS header through four levels: a division table, then SLCT divisions, then
    /// shader records, then 20-byte stage descriptors. Object and code positions are tracked as
    /// running bases that each shader record advances by its own sizes.
    /// </summary>
    private static void ExtractSpchShaders(ReadOnlySpan<byte> buf, AddShaderFn add)
    {
        int bufLength = buf.Length;
        int searchFrom = 0;
        while (searchFrom < bufLength)
        {
            int hcpsIdx = buf[searchFrom..].IndexOf(MagicHcps);
            if (hcpsIdx < 0)
                break;
            int bufPos = searchFrom + hcpsIdx;

            // The header fields read below reach offset 48, so at least 56 bytes must remain past
            // the magic.
            if (bufPos + 56 > bufLength)
                break;
            uint divTableOffset = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 8, 4));
            uint divCount = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 12, 4));
            uint divRel = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 24, 4));
            uint codeOffset = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 32, 4));
            uint codeLength = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 36, 4));
            uint objOffset = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 40, 4));
            uint objLength = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + 44, 4));

            // Rejects headers whose counts are implausible or whose sections overrun the buffer.
            // The search then resumes 4 bytes later, so an overlapping real header is still found.
            if (divCount == 0 || divCount > 20000 || codeLength == 0 || objLength == 0
                || bufPos + (long)codeOffset + codeLength > bufLength
                || bufPos + (long)objOffset + objLength > bufLength
                || bufPos + (long)divTableOffset + (long)divCount * 8 > bufLength)
            {
                searchFrom = bufPos + 4;
                continue;
            }

            for (int di = 0; di < divCount; di++)
            {
                // Each division-table entry is 8 bytes; its first word is an offset relative to
                // bufPos + divRel.
                uint divOff = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(bufPos + (int)divTableOffset + di * 8, 4));
                long divAbs = (long)bufPos + divRel + divOff;
                // A division header needs 64 bytes because fields up to offset 52 are read.
                if (divAbs < 0 || divAbs + 64 > bufLength)
                    continue;
                int divStart = (int)divAbs;
                if (buf[divStart] != (byte)'S' || buf[divStart + 1] != (byte)'L' || buf[divStart + 2] != (byte)'C' || buf[divStart + 3] != (byte)'T')
                    continue;

                uint divShaderCount = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(divStart + 16, 4));
                uint divOffsetToArr = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(divStart + 20, 4));
                uint divObjCum = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(divStart + 40, 4));
                uint divCodeCum = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(divStart + 48, 4));
                if (divShaderCount > 50000 || divStart + (long)divOffsetToArr + (long)divShaderCount * 8 > bufLength)
                    continue;

                // divObjCum and divCodeCum place the division inside the object and code sections.
                // Example: bufPos 0x100, objOffset 0x1000, divObjCum 0x200 gives objBase 0x1300; a
                // shader with objSize 0x80 moves the next one to 0x1380.
                long objBase = (long)bufPos + objOffset + divObjCum;
                long codeBase = (long)bufPos + codeOffset + divCodeCum;

                for (int si = 0; si < divShaderCount; si++)
                {
                    uint sOff = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(divStart + (int)divOffsetToArr + si * 8, 4));
                    long sAbs = (long)divStart + sOff;
                    // Shader records are read up to offset 0x6C + 4, so 120 bytes must fit.
                    if (sAbs < 0 || sAbs + 120 > bufLength)
                        continue;
                    int s = (int)sAbs;
                    uint numStage = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(s + 0x1C, 4));
                    uint offsetToStgArr = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(s + 0x18, 4));
                    uint objSize = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(s + 0x6C, 4));
                    uint codeSize = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(s + 0x68, 4));

                    long stgArrAbs = sAbs + offsetToStgArr;
                    // An unusable stage array still advances both bases, so later shaders in the
                    // division stay aligned with their data.
                    if (numStage == 0 || numStage > 6 || stgArrAbs < 8 || stgArrAbs + (long)numStage * 20 > bufLength)
                    {
                        objBase += objSize;
                        codeBase += codeSize;
                        continue;
                    }
                    int stgArr = (int)stgArrAbs;
                    // The tag sits 8 bytes before the stage array; the stgArrAbs < 8 check above
                    // keeps these reads in range.
                    bool hasNvnd = buf[stgArr - 8] == (byte)'N' && buf[stgArr - 7] == (byte)'V'
                                   && buf[stgArr - 6] == (byte)'S' && buf[stgArr - 5] == (byte)'D';
                    if (hasNvnd)
                    {
                        for (int qi = 0; qi < numStage; qi++)
                        {
                            int stageDescAt = stgArr + qi * 20;
                            uint codeRel = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(stageDescAt + 4, 4));
                            uint stageCodeSize = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(stageDescAt + 8, 4));
                            uint objRel = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(stageDescAt + 12, 4));

                            // Stage object and code positions are relative to the current shader's
                            // running bases.
                            long nvnAt = objBase + objRel;
                            long codeAt = codeBase + codeRel;
                            // The control block is read up to 0x64 + 4 = 104 bytes.
                            if (nvnAt < 0 || codeAt < 0 || nvnAt + 104 > bufLength || codeAt + stageCodeSize > bufLength)
                                continue;

                            int nvnAbs = (int)nvnAt;
                            int codeAbs = (int)codeAt;

                            uint nvnMagic = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs, 4));
                            if (nvnMagic != NvnCtrlMagic)
                                continue;

                            uint nvnCodeOffset = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x34, 4));
                            uint nvnWord = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x54, 4));
                            // The stage index is bits 16–23 of the word at 0x54. Example:
                            // 0x00050000 gives 5, taking the workgroup branch below.
                            uint stageIdx = (nvnWord >> 16) & 0xFF;
                            if (stageIdx >= 6 || nvnCodeOffset >= stageCodeSize)
                                continue;

                            byte earlyZ = 0;
                            ushort lx = 0, ly = 0, lz = 0;
                            uint shm = 0;
                            // Only stages 1 and 5 carry extra parameters; every other stage
                            // reports zeros for them.
                            switch (stageIdx)
                            {
                                case 1:
                                    uint earlyWord = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x58, 4));
                                    uint b24 = (earlyWord >> 24) & 0xFF;
                                    // Any nonzero top byte of the word at 0x58 counts as early-Z
                                    // enabled.
                                    earlyZ = (byte)(b24 != 0 ? 1 : 0);
                                    break;
                                case 5:
                                    uint lxRaw = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x58, 4));
                                    uint lyRaw = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x5C, 4));
                                    uint lzRaw = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x60, 4));
                                    uint shmRaw = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(nvnAbs + 0x64, 4));
                                    // Clamping turns 0 into 1 and caps large sizes. Example: lxRaw
                                    // 0 → 1, lxRaw 2048 → 1024.
                                    lx = (ushort)Math.Clamp(lxRaw, 1u, 1024u);
                                    ly = (ushort)Math.Clamp(lyRaw, 1u, 1024u);
                                    lz = (ushort)Math.Clamp(lzRaw, 1u, 1024u);
                                    // Keeps the low 18 bits, then treats anything above 48 KiB as
                                    // 0. Example: 0x40100 masks to 0x100 (256), which is kept.
                                    shm = shmRaw & (256 * 1024 - 1);
                                    if (shm > 48 * 1024)
                                        shm = 0;
                                    break;
                            }

                            // The check above guarantees nvnCodeOffset < stageCodeSize, so the
                            // difference is positive. Code shorter than 128 or longer than 65536
                            // bytes is dropped.
                            int codeLen = (int)(stageCodeSize - nvnCodeOffset);
                            if (codeLen < 128 || codeLen > 65536)
                                continue;

                            // The slice aliases buf, so a callback that keeps the bytes must copy
                            // them.
                            add((byte)stageIdx, earlyZ, lx, ly, lz, shm, buf.Slice(codeAbs + (int)nvnCodeOffset, codeLen));
                        }
                    }

                    objBase += objSize;
                    codeBase += codeSize;
                }
            }

            // Scanning resumes past this header's code section. Because codeLength is nonzero,
            // searchFrom always moves forward, and Math.Min keeps it within the buffer.
            searchFrom = (int)Math.Min(bufLength, bufPos + (long)codeOffset + codeLength);
        }
    }

    /// <summary>
    /// HCPS data stored uncompressed in raw is parsed first. Then each xbc1 block is decompressed
    /// and its contents parsed, since compressed HCPS headers are invisible to the first pass.
    /// </summary>
    private static void ExtractFromXbcStream(byte[] raw, AddShaderFn add)
    {
        var rawSpan = raw.AsSpan();

        if (rawSpan.IndexOf(MagicHcps) >= 0)
            ExtractSpchShaders(rawSpan, add);

        int searchPos = 0;
        int rawLength = raw.Length;
        // An xbc1 header is 48 bytes, and the compressed data follows it.
        while (searchPos + 48 <= rawLength)
        {
            int xbcIdx = rawSpan[searchPos..].IndexOf(MagicXbc1);
            if (xbcIdx < 0)
                break;
            int xbcOff = searchPos + xbcIdx;
            if (xbcOff + 48 > rawLength)
                break;

            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(rawSpan.Slice(xbcOff + 4, 4));
            uint uncompLen = BinaryPrimitives.ReadUInt32LittleEndian(rawSpan.Slice(xbcOff + 8, 4));
            uint dataLen = BinaryPrimitives.ReadUInt32LittleEndian(rawSpan.Slice(xbcOff + 12, 4));
            // Only blocks with flags 1 are inflated, and only if their data length is nonzero,
            // under 64 MB and inside the buffer. Any other match skips just the 4 magic bytes.
            if (flags == 1 && dataLen > 0 && dataLen < 64_000_000 && (long)xbcOff + 48 + dataLen <= rawLength)
            {
                try
                {
                    // The declared uncompressed length only presizes the output stream, capped at
                    // 64 MB.
                    int xbcUncompLen = (int)Math.Min(uncompLen, 64_000_000u);
                    byte[] xbcData = DecompressZlib(raw, xbcOff + 48, (int)dataLen, xbcUncompLen);
                    if (xbcData.AsSpan().IndexOf(MagicHcps) >= 0)
                        ExtractSpchShaders(xbcData.AsSpan(), add);
                }
                catch { }
                // Whether decompression succeeded or threw, scanning continues after the block's
                // compressed data.
                searchPos = xbcOff + 48 + (int)dataLen;
            }
            else
                searchPos = xbcOff + 4;
        }
    }

    /// <summary>
    /// Offset is relative to the matching .ard file. CompSize and ExpSize are the compressed and
    /// expanded sizes. Flags bit 0x02 marks an xbc1 header.
    /// </summary>
    private readonly record struct ArhFileEntry(string Path, ulong Offset, uint CompSize, uint ExpSize, uint Flags);

    /// <summary>
    /// Rebuilds full paths from the archive's node table. Each overlay node is a pair of
    /// 8-byte-aligned ints (first, next). A node with a negative first is a path end whose suffix
    /// begins at -first in the names block. Following next links toward the root yields its prefix
    /// characters in reverse. The file index stored after the suffix selects a 24-byte record in
    /// the file table.
    /// </summary>
    private static List<ArhFileEntry> EnumerateArhEntries(byte[] rawArh)
    {
        var entries = new List<ArhFileEntry>(16384);
        // A buffer that is too short or lacks the "arh1" magic yields an empty list.
        if (rawArh.Length < 40 || rawArh[0] != (byte)'a' || rawArh[1] != (byte)'r' || rawArh[2] != (byte)'h' || rawArh[3] != (byte)'1')
            return entries;

        int nodeCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(8, 4));
        int namesOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(12, 4));
        int namesLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(16, 4));
        int overlayOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(20, 4));
        int overlayLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(24, 4));
        int fileTableOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(28, 4));
        uint fileCount = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(32, 4));
        // The 4-byte XOR key comes from the header word at 36 combined with a fixed constant, and
        // is applied in little-endian byte order.
        uint key = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(36, 4)) ^ 0xF3F35353;
        Span<byte> keyBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(keyBytes, key);

        byte[] names = DecodeXor(rawArh, namesOffset, namesLength, keyBytes);
        byte[] overlay = DecodeXor(rawArh, overlayOffset, overlayLength, keyBytes);
        byte[] buf = new byte[0x800];

        for (int i = 0; i < nodeCount; i++)
        {
            int first = BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(i * 8, 4));
            int next = BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(i * 8 + 4, 4));
            // Only path-end nodes whose parent link is in range are expanded.
            if (first >= 0 || next < 0 || next >= nodeCount)
                continue;

            int length = 0;
            int ptr = i;
            bool valid = true;

            // At most 0x800 characters are gathered, matching buf; a negative parent link marks
            // the root and ends the walk.
            for (int k = 0; k < 0x800; k++)
            {
                int ptrOffs = BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(ptr * 8 + 4, 4));
                if (ptrOffs < 0)
                    break;
                if (ptrOffs >= nodeCount)
                {
                    valid = false;
                    break;
                }

                // A character is the parent's first value XOR the current node index. Example:
                // first 0x2F at node 0x4E gives 0x61, 'a'.
                int rawChar = BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(ptrOffs * 8, 4)) ^ ptr;
                // Only ASCII 1–127 is accepted; anything else discards the whole path.
                if (rawChar <= 0 || rawChar >= 128)
                {
                    valid = false;
                    break;
                }

                buf[length++] = (byte)rawChar;
                ptr = ptrOffs;
            }

            if (!valid || length <= 0)
                continue;

            int start = -first;
            if (start <= 0 || start >= names.Length)
                continue;
            // The suffix ends at a zero byte, and the file index is the 4 bytes after it; nullIdx
            // + 5 checks those bytes exist.
            int nullIdx = Array.IndexOf(names, (byte)0, start);
            if (nullIdx < 0 || nullIdx + 5 > names.Length)
                continue;

            uint fileIdx = BinaryPrimitives.ReadUInt32LittleEndian(names.AsSpan(nullIdx + 1, 4));
            if (fileIdx >= fileCount)
                continue;

            int suffixLen = nullIdx - start;
            byte[] pathBytes = new byte[length + suffixLen];
            // Characters were gathered leaf-to-root, so they are reversed here. Example: "cba"
            // becomes "abc" before the suffix is appended.
            for (int k = 0; k < length; k++)
                pathBytes[k] = buf[length - 1 - k];
            Buffer.BlockCopy(names, start, pathBytes, length, suffixLen);
            string path = Encoding.ASCII.GetString(pathBytes);

            // File records are 24 bytes: a 64-bit offset, compressed size, expanded size and
            // flags.
            int dirOffset = fileTableOffset + (int)fileIdx * 24;
            if (dirOffset + 24 > rawArh.Length)
                continue;
            ulong offset = BinaryPrimitives.ReadUInt64LittleEndian(rawArh.AsSpan(dirOffset, 8));
            uint csz = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(dirOffset + 8, 4));
            uint esz = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(dirOffset + 12, 4));
            uint flgs = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(dirOffset + 16, 4));
            entries.Add(new ArhFileEntry(path, offset, csz, esz, flgs));
        }

        return entries;
    }

    /// <summary>
    /// XORs only whole 4-byte groups and leaves a trailing 1–3 bytes unchanged. Example: len 10
    /// decodes bytes 0–7 and keeps bytes 8–9 as stored.
    /// </summary>
    private static byte[] DecodeXor(byte[] src, int off, int len, ReadOnlySpan<byte> key)
    {
        var result = new byte[len];
        Buffer.BlockCopy(src, off, result, 0, len);
        int alignedLen = len / 4 * 4;
        for (int i = 0; i < alignedLen; i++)
            result[i] ^= key[i & 3];
        return result;
    }

    private static byte[]? ReadArhPayload(FileStream ardStream, long baseOffset, ArhFileEntry entry)
    {
        // With flag 0x02, a 48-byte xbc1 header precedes CompSize bytes of compressed data, so
        // both are read together.
        bool hasHeader = (entry.Flags & 0x02) != 0;
        int headerSize = hasHeader ? 48 : 0;
        long ardLen = (long)entry.CompSize + headerSize;
        // Payloads above 1 GiB, or of zero length, give null.
        if (ardLen <= 0 || ardLen > 1073741824)
            return null;

        int ardArrLen = (int)ardLen;
        byte[] ardBuf = new byte[ardArrLen];
        ardStream.Seek(baseOffset + (long)entry.Offset, SeekOrigin.Begin);
        int got = ReadExact(ardStream, ardBuf, 0, ardArrLen);
        // With a header only those 48 bytes must arrive, because dataLen is validated against the
        // buffer below. Without a header the full CompSize is required.
        if (got < (hasHeader ? 48 : (int)entry.CompSize))
            return null;

        // Entries without the header flag are returned exactly as stored.
        if (!hasHeader)
            return ardBuf;

        if (ardBuf[0] != (byte)'x' || ardBuf[1] != (byte)'b' || ardBuf[2] != (byte)'c' || ardBuf[3] != (byte)'1')
            return null;
        int uncompLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(ardBuf.AsSpan(8, 4));
        int dataLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(ardBuf.AsSpan(12, 4));
        if (dataLen <= 0 || 48 + dataLen > ardBuf.Length)
            return null;
        // The header's uncompressed length is preferred and ExpSize is the fallback; either only
        // sizes the output buffer.
        return DecompressZlib(ardBuf, 48, dataLen, uncompLen > 0 ? uncompLen : (int)entry.ExpSize);
    }

    /// <summary>
    /// Makes two passes. The first walks the file table, indexes .arh and .ard files by their name
    /// without extension, and scans loose shader containers at once. The second pairs each .arh
    /// with its .ard and scans the shader containers it lists. Both dictionaries ignore case, so
    /// "x.ARH" pairs with "x.ard".
    /// </summary>
    private static void ScanRomfsImage(string romfsPath, AddShaderFn add, CancellationToken ct)
    {
        using var fs = new FileStream(romfsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072);
        long fileLen = fs.Length;
        if (fileLen < 1024)
            return;

        Span<byte> header = stackalloc byte[80];
        if (ReadExact(fs, header) < 80)
            return;
        ulong sLen = BinaryPrimitives.ReadUInt64LittleEndian(header[..8]);
        ulong tblOff = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(56, 8));
        ulong tblSize = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(64, 8));
        ulong fldOff = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(72, 8));
        // The first header field must equal the 80-byte header size. The table must lie inside the
        // file, and the file-data base must not pass its end.
        if (sLen != 80 || tblOff + tblSize > (ulong)fileLen || fldOff > (ulong)fileLen || tblSize > 64_000_000)
            return;

        byte[] tbl = new byte[(int)tblSize];
        fs.Seek((long)tblOff, SeekOrigin.Begin);
        if (ReadExact(fs, tbl, 0, tbl.Length) < tbl.Length)
            return;

        var arhIndex = new Dictionary<string, (long off, int len)>(StringComparer.OrdinalIgnoreCase);
        var ardIndex = new Dictionary<string, (long off, long len)>(StringComparer.OrdinalIgnoreCase);

        int ti = 0;
        // Each table entry has a 32-byte fixed part followed by its name, padded to a multiple of
        // 4. Example: nameLen 13 gives (45 + 3) & ~3 = 48.
        while (ti + 32 <= tbl.Length)
        {
            ct.ThrowIfCancellationRequested();
            ulong dataOf = BinaryPrimitives.ReadUInt64LittleEndian(tbl.AsSpan(ti + 8, 8));
            ulong dataSz = BinaryPrimitives.ReadUInt64LittleEndian(tbl.AsSpan(ti + 16, 8));
            int nameLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(tbl.AsSpan(ti + 28, 4));
            // A bad name length stops the walk, since later entries can no longer be located.
            if (nameLen < 0 || nameLen > 256 || ti + 32 + nameLen > tbl.Length)
                break;

            string filePath = Encoding.UTF8.GetString(tbl, ti + 32, nameLen);

            if (filePath.EndsWith(".arh", StringComparison.OrdinalIgnoreCase) && dataSz > 0 && dataSz < 64_000_000)
                arhIndex[filePath[..^4]] = ((long)(fldOff + dataOf), (int)dataSz);
            else if (filePath.EndsWith(".ard", StringComparison.OrdinalIgnoreCase) && dataSz > 0)
                ardIndex[filePath[..^4]] = ((long)(fldOff + dataOf), (long)dataSz);
            else if (dataSz > 0 && dataSz < 1024UL * 1024 * 1024 && IsShaderContainer(filePath))
            {
                var payload = new byte[(int)dataSz];
                fs.Seek((long)(fldOff + dataOf), SeekOrigin.Begin);
                if (ReadExact(fs, payload, 0, payload.Length) == payload.Length)
                {
                    // .wishp files hold HCPS data directly; the other container types go through
                    // the xbc1 path, which also scans any uncompressed HCPS data.
                    if (filePath.EndsWith(".wishp", StringComparison.OrdinalIgnoreCase))
                        ExtractSpchShaders(payload, add);
                    else
                        ExtractFromXbcStream(payload, add);
                }
            }

            ti += (32 + nameLen + 3) & ~3;
        }

        foreach ((string bundle, (long off, int len) arhAt) in arhIndex)
        {
            // An .arh index without a matching .ard is skipped.
            if (!ardIndex.TryGetValue(bundle, out var ardSpan))
                continue;

            var rawArh = new byte[arhAt.len];
            fs.Seek(arhAt.off, SeekOrigin.Begin);
            if (ReadExact(fs, rawArh, 0, arhAt.len) < arhAt.len)
                continue;

            foreach (ArhFileEntry entry in EnumerateArhEntries(rawArh))
            {
                ct.ThrowIfCancellationRequested();
                if (!IsShaderContainer(entry.Path))
                    continue;
                // Entry offsets are relative to the start of the paired .ard file inside the
                // image.
                byte[]? data = ReadArhPayload(fs, ardSpan.off, entry);
                if (data == null)
                    continue;

                if (entry.Path.EndsWith(".wishp", StringComparison.OrdinalIgnoreCase))
                    ExtractSpchShaders(data, add);
                else
                    ExtractFromXbcStream(data, add);
            }
        }
    }

    /// <summary>
    /// Selects files by extension only; nothing inside the file is inspected here.
    /// </summary>
    private static bool IsShaderContainer(string path)
        => path.EndsWith(".wishp", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".wismt", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".wismda", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".wimdo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// expectedSize only sets the output's initial capacity, falling back to twice the compressed
    /// size; the result holds whatever the stream produced. Corrupt data throws from ZLibStream.
    /// </summary>
    private static byte[] DecompressZlib(byte[] src, int offset, int count, int expectedSize)
    {
        using var ms = new MemoryStream(src, offset, count, writable: false);
        using var zs = new ZLibStream(ms, CompressionMode.Decompress);
        using var output = new MemoryStream(expectedSize > 0 ? expectedSize : count * 2);
        zs.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until count bytes arrive or
    /// the stream ends. It returns the number actually read, which callers compare with what they
    /// asked for.
    /// </summary>
    private static int ReadExact(Stream s, byte[] buf, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = s.Read(buf, offset + total, count - total);
            if (n <= 0)
                break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Span overload with the same contract, used for the stack-allocated image header.
    /// </summary>
    private static int ReadExact(Stream s, Span<byte> buf)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = s.Read(buf[total..]);
            if (n <= 0)
                break;
            total += n;
        }
        return total;
    }
}
