using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace XC2.Core;

/// <summary>
/// Indexador de <c>bf2.arh1</c> (acesso aleatório aos índices de todos os .bf2).
///
/// Cabeçalho: "arh1" + ... + u32 nodeCount (0x08) + u32 strOff + u32 strSize
///   + u32 nodesOff + u32 nodeSize + u32 fileTableOff + u32 fileCount + u32 chave.
///   Os blocos de strings e de nós são XOR-decodificados com a chave de 4 bytes;
///   o resíduo final (menos de 4 bytes) fica como está.
///
///  * nodes = autômato de 8 bytes por nó: i32 próximo/folha (negativo aponta
///    para o sufixo em strings) + i32 nó pai.
///  * strings = sufixos 0-terminados, cada um seguido do u32 fid.
///  * fileTable = 24 bytes por arquivo: u64 offset + u32 size + u32 expanded
///    + u32 flags + u32 fid.
///
/// Todas as escritas neste índice são in-place e não exigem re-empacotar
/// o .bf2 correspondente.
/// </summary>
public sealed class Arh1Index
{
    private readonly byte[] rawArh;
    private readonly byte[] strings;
    private readonly byte[] nodes;
    private readonly uint nodeCount;
    private readonly int fileTableOff;
    private readonly uint fileCount;

    public int RawLength => rawArh.Length;
    public uint FileCount => fileCount;

    public Arh1Index(string arhPath) : this(File.ReadAllBytes(arhPath)) { }

    public Arh1Index(byte[] rawBytes)
    {
        if (rawBytes.Length < 40 || Encoding.ASCII.GetString(rawBytes, 0, 4) != "arh1")
        {
            throw new InvalidDataException("Arquivo bf2.arh inválido (assinatura arh1 ausente).");
        }

        // Private copy, so later changes to the caller's array do not affect lookups; the file
        // table is read from here without XOR decoding.
        this.rawArh = (byte[])rawBytes.Clone();
        this.nodeCount = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(8, 4));
        var strOff = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(12, 4));
        var strSize = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(16, 4));
        var nodesOff = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(20, 4));
        var nodeSize = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(24, 4));
        var tableOff = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(28, 4));
        this.fileCount = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(32, 4));
        // The stored key is XORed with a fixed constant; the result, written little-endian, gives
        // the 4 key bytes used for both the strings and the nodes blocks.
        var obfuscation = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(36, 4)) ^ 0xF3F3_5353u;

        // Offset plus size is summed in 64 bits so a large value cannot wrap around and pass the
        // length check; each node takes 8 bytes and each table record 24.
        if ((long)((ulong)strOff + strSize) > rawArh.Length
            || (long)((ulong)nodesOff + nodeSize) > rawArh.Length
            || (long)nodeCount * 8 > nodeSize
            || (long)(tableOff + (ulong)fileCount * 24) > rawArh.Length)
        {
            throw new InvalidDataException("Tabela interna do arquivo bf2.arh corrompida.");
        }

        this.fileTableOff = (int)tableOff;

        Span<byte> key = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(key, obfuscation);

        this.strings = DecodeXor(this.rawArh, (int)strOff, (int)strSize, key);
        this.nodes = DecodeXor(this.rawArh, (int)nodesOff, (int)nodeSize, key);
    }

    /// <summary>
    /// Retorna uma cópia "crua" do arh1 (mesmo layout em disco), útil para
    /// aplicar alterações via <see cref="UpdateRawEntry"/>.
    /// </summary>
    public byte[] CloneRawBytes() => (byte[])rawArh.Clone();

    /// <summary>
    /// Procura o caminho canônico (ex.: "/chr/pc330100.wismt") na TRIE.
    /// Retorna o registro bruto (fid + offsets) ou null.
    /// </summary>
    public Arh1Entry Lookup(string virtualPath)
    {
        // With nodeCount zero there is no root node to read.
        if (string.IsNullOrWhiteSpace(virtualPath) || this.nodeCount == 0)
        {
            return null;
        }

        // A leading slash is added when missing, so "chr/x" and "/chr/x" reach the same entry.
        var normalized = virtualPath.StartsWith('/') ? virtualPath : "/" + virtualPath;
        // Characters outside ASCII become '?' and can only match a stored '?'.
        var needle = Encoding.ASCII.GetBytes(normalized);

        var state = 0;
        var nPos = 0;
        int op;
        while (true)
        {
            // A non-negative op marks an inner node: op XOR the next needle byte gives the child
            // index. A negative op marks a leaf.
            op = BinaryPrimitives.ReadInt32LittleEndian(this.nodes.AsSpan(state * 8, 4));
            if (op < 0)
            {
                break; // folha
            }

            if (nPos >= needle.Length)
            {
                return null; // needle termina num nó interno
            }

            // Example: op 0x40 with byte '/' (0x2F) gives child 0x6F.
            var next = op ^ needle[nPos];
            if (next < 0 || (uint)next >= nodeCount)
            {
                return null; // needle estranho ao índice
            }

            // Se o destino não aponta de volta para o estado atual, o caminho
            // não existe no índice.
            if (BinaryPrimitives.ReadInt32LittleEndian(this.nodes.AsSpan(next * 8 + 4, 4)) != state)
            {
                return null;
            }

            state = next;
            nPos++;
        }

        // Negating op gives where the suffix starts in strings; int.MinValue stays negative after
        // negation and is rejected here.
        var strStart = -op;
        if (strStart < 0 || strStart >= this.strings.Length)
        {
            return null;
        }

        var strEnd = Array.IndexOf(this.strings, (byte)0, strStart);
        // After the terminator there must be room for the 4-byte fid.
        if (strEnd < 0 || strEnd + 5 > this.strings.Length)
        {
            return null;
        }

        // The leaf suffix must match the unconsumed rest of the needle exactly, same length and
        // same bytes.
        var strLen = strEnd - strStart;
        var compCount = needle.Length - nPos;
        if (strLen != compCount)
        {
            return null; // sufixo salvo tem tamanho diferente do restante do needle
        }

        for (var i = 0; i < compCount; i++)
        {
            if (this.strings[strStart + i] != needle[nPos + i])
            {
                return null;
            }
        }

        var fid = BinaryPrimitives.ReadUInt32LittleEndian(this.strings.AsSpan(strEnd + 1, 4));
        if (fid >= this.fileCount)
        {
            return null;
        }

        // fid is below fileCount, and the constructor checked that the whole table fits in rawArh,
        // so this record is in range.
        var entryOff = this.fileTableOff + (int)fid * 24;
        var rawOffset = BinaryPrimitives.ReadUInt64LittleEndian(this.rawArh.AsSpan(entryOff, 8));
        var rawSize = BinaryPrimitives.ReadUInt32LittleEndian(this.rawArh.AsSpan(entryOff + 8, 4));
        var expanded = BinaryPrimitives.ReadUInt32LittleEndian(this.rawArh.AsSpan(entryOff + 12, 4));
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(this.rawArh.AsSpan(entryOff + 16, 4));
        var storedFid = BinaryPrimitives.ReadUInt32LittleEndian(this.rawArh.AsSpan(entryOff + 20, 4));

        // Each record repeats its fid in its last 4 bytes; a mismatch means the trie and the file
        // table disagree.
        if (storedFid != fid)
        {
            throw new InvalidDataException(
                $"Entrada arh1 inconsistente para {normalized} (fid {fid} != {storedFid}).");
        }

        return new Arh1Entry(fid, rawOffset, rawSize, expanded, flags);
    }

    /// <summary>
    /// Aplica um registro alterado dentro de um buffer do arh1 obtido via
    /// <see cref="CloneRawBytes"/>.
    /// Mantém as mesmas posições do layout original, sem reindexar a TRIE;
    /// offset, size, expanded e flags são sobrescritos no registro fid correto.
    /// </summary>
    public void UpdateRawEntry(
        byte[] targetRaw,
        uint fid,
        ulong offset,
        uint size,
        uint expanded,
        uint flags)
    {
        if (fid >= this.fileCount)
        {
            throw new ArgumentOutOfRangeException(nameof(fid));
        }

        var entryOff = this.fileTableOff + (int)fid * 24;
        // targetRaw is a separate buffer from the index's own bytes, so its length is checked
        // again here.
        if (entryOff + 24 > targetRaw.Length)
        {
            throw new ArgumentException("Buffer bf2.arh menor que o esperado.", nameof(targetRaw));
        }

        var storedFid = BinaryPrimitives.ReadUInt32LittleEndian(
            targetRaw.AsSpan(entryOff + 20, 4));
        if (storedFid != fid)
        {
            throw new InvalidDataException(
                $"FID armazenado divergente ({storedFid} != {fid}).");
        }

        BinaryPrimitives.WriteUInt64LittleEndian(targetRaw.AsSpan(entryOff, 8), offset);
        BinaryPrimitives.WriteUInt32LittleEndian(targetRaw.AsSpan(entryOff + 8, 4), size);
        BinaryPrimitives.WriteUInt32LittleEndian(targetRaw.AsSpan(entryOff + 12, 4), expanded);
        BinaryPrimitives.WriteUInt32LittleEndian(targetRaw.AsSpan(entryOff + 16, 4), flags);
        // Writes back the same fid just verified, so this field keeps its value.
        BinaryPrimitives.WriteUInt32LittleEndian(targetRaw.AsSpan(entryOff + 20, 4), fid);
    }

    private static byte[] DecodeXor(byte[] src, int off, int len, ReadOnlySpan<byte> key)
    {
        var dst = new byte[len];
        Buffer.BlockCopy(src, off, dst, 0, len);

        // Only whole 4-byte groups are decoded; for len 10, bytes 8 and 9 stay as stored.
        var aligned = len / 4 * 4;
        for (var i = 0; i < aligned; i++)
        {
            dst[i] ^= key[i & 3];
        }

        return dst;
    }
}
