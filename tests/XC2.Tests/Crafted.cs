/*
 * Builds game files in code so tests can run the readers without real game data. WriteArchive
 * places the paths in a double-array trie whose leaves keep path suffixes and file ids in a string
 * pool. It XORs the pool and the nodes with Key, then writes the 40-byte arh header, the pool, the
 * nodes and a 24-byte-per-file table, and packs the file bodies 16-byte aligned into the ard. Xbc1
 * wraps the data of entries flagged as compressed, and Wilay and ShaderContainer emit single
 * buffers at fixed offsets. Install combines these into a folder that GameInstall.Inspect accepts,
 * and Zip packages entries for the mod and overlay tests.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using XC2.Core;

namespace XC2.Tests;

/// <summary>One file of a crafted archive; <paramref name="Xbc1"/> stores it as an xbc1 zlib stream (entry flag 0x02).</summary>
public sealed record ArchiveFile(string Path, byte[] Data, bool Xbc1 = false);

/// <summary>Game files built in code: the arh1/ard archive, textures, shader containers, installs and zips.</summary>
public static class Crafted
{
    /// <summary>
    /// XOR key for the trie nodes and the string pool; the header stores it only mixed with a
    /// constant, in its last field.
    /// </summary>
    public const uint Key = 0x1234ABCD;

    /// <summary>Writes <c>bf2.arh</c> (XOR-keyed trie and string pool, file table) and <c>bf2.ard</c> into romfsDir.</summary>
    public static void WriteArchive(string romfsDir, params ArchiveFile[] files)
    {
        Directory.CreateDirectory(romfsDir);
        // Parallel lists indexed by node: ops holds a node's base (≥ 0) or a leaf's negated pool
        // offset, and parents holds its parent or -1 for a free slot. The pool starts with one
        // byte, so every leaf offset is at least 1 and its negation never equals a base.
        var ops = new List<int> { 0 };
        var parents = new List<int> { -1 };
        var pool = new List<byte> { 0 };
        // A slot is taken if it is the root or already has a parent; slots past the end of the
        // lists count as free.
        bool Used(int i) => i == 0 || (i < parents.Count && parents[i] != -1);

        // Gives node a base so that each distinct next byte k gets child slot base ^ k, then fills
        // those children; set holds the path bytes and file ids that share their first depth
        // bytes.
        void Place(int node, List<(byte[] P, int Fid)> set, int depth)
        {
            // Once a single path remains below the root, its remaining bytes become a leaf instead
            // of more nodes; the root always branches, even for one file.
            if (set.Count == 1 && depth > 0)
            {
                // Leaf layout in the pool: the suffix from depth on, a 0 terminator, then the file
                // id as 4 little-endian bytes.
                ops[node] = -pool.Count;
                pool.AddRange(set[0].P[depth..]);
                pool.Add(0);
                pool.AddRange(BitConverter.GetBytes(set[0].Fid));
                return;
            }
            var groups = set.GroupBy(f => f.P[depth]).ToList();
            var b = 0;
            while (groups.Any(g => Used(b ^ g.Key))) b++;
            ops[node] = b;
            foreach (var g in groups)
            {
                var child = b ^ g.Key;
                // Grows both lists until the child slot exists, padding new slots as free (op 0,
                // parent -1).
                while (ops.Count <= child) { ops.Add(0); parents.Add(-1); }
                parents[child] = node;
            }
            // All children are claimed before any recursion, so deeper placements cannot take
            // these slots.
            foreach (var g in groups) Place(b ^ g.Key, g.ToList(), depth + 1);
        }
        // File ids are the positions in files, the same index the table uses below.
        Place(0, files.Select((f, i) => (Encoding.ASCII.GetBytes(f.Path), i)).ToList(), 0);

        // Each node is 8 bytes: its op, then its parent, both little-endian.
        var nodes = new byte[ops.Count * 8];
        for (var i = 0; i < ops.Count; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(nodes.AsSpan(i * 8), ops[i]);
            BinaryPrimitives.WriteInt32LittleEndian(nodes.AsSpan(i * 8 + 4), parents[i]);
        }
        var strings = pool.ToArray();
        Xor(strings);
        Xor(nodes);

        var table = new byte[files.Length * 24];
        using var ard = new MemoryStream();
        for (var i = 0; i < files.Length; i++)
        {
            var f = files[i];
            var stored = f.Xbc1 ? Xbc1(f.Data) : f.Data;
            // Pads the ard to a multiple of 16 before each body, e.g. a length of 5 becomes 16, so
            // every stored offset is 16-byte aligned.
            ard.SetLength((ard.Length + 15) / 16 * 16);
            ard.Position = ard.Length;
            var e = table.AsSpan(i * 24);
            BinaryPrimitives.WriteUInt64LittleEndian(e, (ulong)ard.Position);
            // Entry layout: offset (8 bytes), stored size without the 48-byte xbc1 header,
            // unpacked size, flags (2 for xbc1), file id.
            BinaryPrimitives.WriteInt32LittleEndian(e[8..], stored.Length - (f.Xbc1 ? 48 : 0));
            BinaryPrimitives.WriteInt32LittleEndian(e[12..], f.Data.Length);
            BinaryPrimitives.WriteInt32LittleEndian(e[16..], f.Xbc1 ? 2 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(e[20..], i);
            ard.Write(stored);
        }

        var arh = new byte[40 + strings.Length + nodes.Length + table.Length];
        var h = arh.AsSpan();
        "arh1"u8.CopyTo(h);
        // Header fields after the magic and 4 zero bytes: node count, pool offset and length, node
        // offset and length, table offset, file count and the mixed key. The pool always starts at
        // 40.
        uint[] fields = [(uint)ops.Count, 40, (uint)strings.Length, (uint)(40 + strings.Length), (uint)nodes.Length,
            (uint)(40 + strings.Length + nodes.Length), (uint)files.Length, Key ^ 0xF3F35353];
        for (var i = 0; i < fields.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(h[(8 + i * 4)..], fields[i]);
        strings.CopyTo(h[40..]);
        nodes.CopyTo(h[(40 + strings.Length)..]);
        table.CopyTo(h[(40 + strings.Length + nodes.Length)..]);
        File.WriteAllBytes(Path.Combine(romfsDir, "bf2.arh"), arh);
        File.WriteAllBytes(Path.Combine(romfsDir, "bf2.ard"), ard.ToArray());
    }

    private static void Xor(byte[] data)
    {
        // Only whole 4-byte words are XORed, using the key's bytes low byte first; a trailing 1 to
        // 3 bytes stay plain.
        for (var i = 0; i < data.Length / 4 * 4; i++) data[i] ^= (byte)(Key >> (i & 3) * 8);
    }

    /// <summary>An xbc1 stream: 48-byte header (type 1 = zlib, sizes) and the zlib data.</summary>
    public static byte[] Xbc1(byte[] data)
    {
        using var ms = new MemoryStream();
        // Reserves the 48-byte header so the zlib data starts at 48; the header is filled in after
        // compressing.
        ms.Write(new byte[48]);
        // The zlib stream is disposed before ToArray so that its final block is flushed; leaveOpen
        // keeps ms usable afterwards.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
        var b = ms.ToArray();
        "xbc1"u8.CopyTo(b);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12), b.Length - 48);
        return b;
    }

    /// <summary>A .wilay holding one 8x8 RGBA8 LBIM texture of a single opaque colour.</summary>
    public static byte[] Wilay(byte r, byte g, byte b)
    {
        // 96 bytes of header and table, 512 pixel bytes (8 × 8 × 4) and a 40-byte footer of ten
        // ints.
        var file = new byte[96 + 512 + 40];
        var s = file.AsSpan();
        // Offsets are relative to the texture section at 64, so the pixel data starts at 64 + 32 =
        // 96, where the loop below writes it.
        BinaryPrimitives.WriteInt32LittleEndian(s[36..], 64);        // texture section
        BinaryPrimitives.WriteInt32LittleEndian(s[64..], 8);         // table offset
        BinaryPrimitives.WriteInt32LittleEndian(s[68..], 1);         // count
        BinaryPrimitives.WriteInt32LittleEndian(s[76..], 32);        // data offset
        BinaryPrimitives.WriteInt32LittleEndian(s[80..], 512 + 40);  // data length
        for (var i = 96; i < 96 + 512; i += 4) { file[i] = r; file[i + 1] = g; file[i + 2] = b; file[i + 3] = 255; }
        int[] footer = [512, 0, 8, 8, 1, 1, 37, 1, 0, 0x4D49424C];  // size, w, h, depth, version, RGBA8, mips, LBIM
        // The footer fills the last 40 bytes, 608 to 647.
        for (var i = 0; i < footer.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(s[(608 + i * 4)..], footer[i]);
        return file;
    }

    /// <summary>An HCPS container with one SLCT division, one NVSD stage per shader (code ≥ 128 bytes).</summary>
    public static byte[] ShaderContainer(params (byte Stage, byte[] Code)[] shaders)
    {
        // Layout: a header area of 144 bytes plus 8 per shader, rounded up to 16, then a 144-byte
        // NVSD block and a 128-byte control block per shader, then the code. For one shader: first
        // = 160, ctrl = 304, code = 432.
        int n = shaders.Length, first = (144 + n * 8 + 15) / 16 * 16, ctrl = first + n * 144, code = ctrl + n * 128;
        var buf = new byte[code + shaders.Sum(x => x.Code.Length)];
        void U32(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(at), v);
        "HCPS"u8.CopyTo(buf);
        U32(8, 64); U32(12, 1); U32(24, 80); U32(32, code); U32(36, buf.Length - code); U32(40, ctrl); U32(44, n * 128);
        "SLCT"u8.CopyTo(buf.AsSpan(80));
        U32(96, n); U32(100, 64);
        for (int i = 0, at = code; i < n; at += shaders[i].Code.Length, i++)
        {
            var sh = first + i * 144;
            // Division table at 144: each NVSD block's offset, counted from the SLCT start at 80.
            U32(144 + i * 8, sh - 80);
            U32(sh + 0x18, 120); U32(sh + 0x1C, 1);
            "NVSD"u8.CopyTo(buf.AsSpan(sh + 112));
            // Code offset relative to the code region, its length, and the control block offset
            // relative to ctrl.
            U32(sh + 124, at - code); U32(sh + 128, shaders[i].Code.Length); U32(sh + 132, i * 128);
            // The stage number sits in bits 16 and up of the control word at +0x54.
            U32(ctrl + i * 128, unchecked((int)0x98761234)); U32(ctrl + i * 128 + 0x54, shaders[i].Stage << 16);
            shaders[i].Code.CopyTo(buf, at);
        }
        return buf;
    }

    /// <summary>A fake install ready to play (exe, code dll, ini, romfs archive), as GameInstall.Inspect sees it.</summary>
    public static InstallStatus Install(params ArchiveFile[] files)
    {
        var dir = TestEnvironment.NewDir("install");
        File.WriteAllText(Path.Combine(dir, "xenoblade2.exe"), "");
        File.WriteAllText(Path.Combine(dir, "xenoblade2_code.dll"), "");
        // The ini starts with an empty resource_pack and language 2, which the mod tests later
        // compare against.
        File.WriteAllText(Path.Combine(dir, "xenoblade2.ini"), "[Display]\r\nresource_pack=\r\nlanguage=2\r\n");
        WriteArchive(Path.Combine(dir, "xenoblade2_data", "romfs"), files);
        return GameInstall.Inspect(dir, dir);
    }

    /// <summary>Writes a zip with the given entries (names as given) and returns its path.</summary>
    public static string Zip(string path, params (string Name, byte[] Data)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            // Each entry stream is disposed before the next CreateEntry, because a zip in Create
            // mode allows only one open entry at a time.
            using var s = zip.CreateEntry(name).Open();
            s.Write(data);
        }
        return path;
    }
}
