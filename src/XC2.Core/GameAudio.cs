using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace XC2.Core;

/// <summary>
/// The game's own music and sound effects for the launcher: BGM tracks (Ogg Vorbis, romfs
/// <c>sound/bgm</c>) and UI sound effects (WAV, romfs <c>sound/se</c>), copied once into the media
/// cache and served from there. Track titles, length and loop points come from the Ogg headers.
/// </summary>
public sealed class GameAudio
{
    private readonly string romfsDir;
    private readonly string audioCacheDir;
    /// <summary>
    /// One lock per "kind:key" pair, matched ignoring case. Entries are never removed, so the map
    /// grows with each distinct id requested.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> keyLocks = new(StringComparer.OrdinalIgnoreCase);

    public GameAudio(string romfsDir, string mediaCacheDir)
    {
        this.romfsDir = romfsDir;
        audioCacheDir = Path.Combine(mediaCacheDir, "audio");
        Directory.CreateDirectory(audioCacheDir);
    }

    private string BgmDir => Path.Combine(romfsDir, "sound", "bgm");

    public (byte[] Data, string Mime)? GetBgmOgg(string id) => GetCached(BgmDir, "bgm", ".ogg", "audio/ogg", id);

    public (byte[] Data, string Mime)? GetSfxWav(string id) => GetCached(Path.Combine(romfsDir, "sound", "se"), "se", ".wav", "audio/wav", id);

    /// <summary>Every BGM track present in the romfs, sorted by id, with its title, length and loop.</summary>
    public BgmTrackInfo[] ListBgmTracks()
    {
        if (!Directory.Exists(BgmDir)) return [];
        return Directory.GetFiles(BgmDir, "*.ogg")
            .Select(ReadTrack)
            .OrderBy(t => t.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Copy a track into the cache in the background so the first play starts at once.</summary>
    public void WarmupAsync(string id)
    {
        _ = Task.Run(() =>
        {
            try { GetBgmOgg(id); }
            catch (Exception ex) { LauncherLog.Write("audio warmup: " + ex.Message); }
        });
    }

    private (byte[] Data, string Mime)? GetCached(string srcDir, string kind, string ext, string mime, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var safe = SanitizeKey(id);
        if (safe.Length == 0) return null;

        // Cache name is the kind plus the sanitized id, e.g. BGM id "Battle-01" becomes
        // "bgm_battle01.ogg".
        var path = Path.Combine(audioCacheDir, $"{kind}_{safe}{ext}");
        if (File.Exists(path)) return (File.ReadAllBytes(path), mime);
        // Sources are matched by sanitized name. If two files sanitize alike, whichever is
        // enumerated first is used.
        var src = Directory.Exists(srcDir) ? Directory.EnumerateFiles(srcDir, "*" + ext)
            .FirstOrDefault(f => SanitizeKey(Path.GetFileNameWithoutExtension(f)) == safe) : null;
        if (src == null) return null;

        lock (keyLocks.GetOrAdd(kind + ":" + safe, _ => new object()))
        {
            // Checked again under the lock, so a thread that waited here finds the copy another
            // thread just wrote and does not copy again.
            if (File.Exists(path)) return (File.ReadAllBytes(path), mime);
            try
            {
                var data = File.ReadAllBytes(src);
                WriteAtomic(path, data);
                LauncherLog.Write($"audio: cached {kind}/{safe} ({data.Length / 1024:N0} KiB)");
                return (data, mime);
            }
            catch (Exception ex)
            {
                LauncherLog.Write($"audio: failed {kind}/{safe}: {ex.Message}");
                return null;
            }
        }
    }

    private static BgmTrackInfo ReadTrack(string file)
    {
        var id = SanitizeKey(Path.GetFileNameWithoutExtension(file));
        var name = Path.GetFileName(file);
        try
        {
            var (rate, comments, granule) = ReadOgg(File.ReadAllBytes(file));
            // E.g. a final granule of 2,646,000 at 44,100 Hz gives 60 s.
            var duration = (double)granule / rate;
            // Turns a sample-count tag into seconds, or -1 when the tag is missing or not an
            // integer.
            double Samples(string key) => comments.TryGetValue(key, out var v) && long.TryParse(v, out var n) ? (double)n / rate : -1;
            var loopStart = Math.Max(0, Samples("LOOPSTART"));
            var loopLength = Samples("LOOPLENGTH");
            // LOOPLENGTH takes precedence over LOOPEND. At 44,100 Hz, LOOPSTART 441000 with
            // LOOPLENGTH 882000 loops from 10 s to 30 s.
            var loopEnd = loopLength > 0 ? loopStart + loopLength : Samples("LOOPEND");
            if (loopEnd <= 0) loopEnd = duration;
            return new BgmTrackInfo(id, name, comments.GetValueOrDefault("TITLE", id), comments.GetValueOrDefault("ALBUM", ""),
                duration, loopStart, loopEnd, true);
        }
        catch (Exception ex)
        {
            LauncherLog.Write($"audio: unreadable {name}: {ex.Message}");
            // Unreadable files stay in the list with zero length and the flag false.
            return new BgmTrackInfo(id, name, id, "", 0, 0, 0, false);
        }
    }

    /// <summary>
    /// Walks the Ogg pages: the first two packets are the Vorbis identification header (sample rate)
    /// and the comment header (TAG=value); the last page's granule position is the length in samples.
    /// </summary>
    private static (int Rate, Dictionary<string, string> Comments, long Granule) ReadOgg(byte[] b)
    {
        var packets = new List<byte[]>();
        var current = new MemoryStream();
        long granule = -1;
        int pos = 0;
        while (pos + 27 <= b.Length)
        {
            if (!b.AsSpan(pos, 4).SequenceEqual("OggS"u8)) throw new InvalidDataException("página Ogg inválida");
            // Pages on which no packet ends carry -1 here. Keeping the last non-negative value
            // leaves the final page's sample count.
            var pageGranule = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(pos + 6));
            if (pageGranule >= 0) granule = pageGranule;
            int segments = b[pos + 26], data = pos + 27 + segments;
            for (int i = 0; i < segments; i++)
            {
                int len = b[pos + 27 + i];
                if (packets.Count < 2) current.Write(b, data, len);
                data += len;
                // A lacing value below 255 ends a packet and 255 continues it. current survives
                // across pages, so a header split over pages is rejoined. After two packets,
                // segments are only skipped.
                if (len < 255 && packets.Count < 2) { packets.Add(current.ToArray()); current.SetLength(0); }
            }
            pos = data;
        }
        if (packets.Count < 2 || granule < 0) throw new InvalidDataException("cabeçalhos Vorbis ausentes");

        var id = packets[0];
        if (id[0] != 1 || !id.AsSpan(1, 6).SequenceEqual("vorbis"u8)) throw new InvalidDataException("não é Vorbis");
        // Offset 12 follows the type byte, "vorbis", the 4-byte version and the channel byte.
        var rate = BinaryPrimitives.ReadInt32LittleEndian(id.AsSpan(12));
        if (rate <= 0) throw new InvalidDataException("taxa de amostragem inválida");

        var c = packets[1];
        if (c[0] != 3 || !c.AsSpan(1, 6).SequenceEqual("vorbis"u8)) throw new InvalidDataException("comentários Vorbis ausentes");
        var comments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int p = 7;
        // Skips the vendor string: its 4-byte length plus its bytes.
        p += 4 + BinaryPrimitives.ReadInt32LittleEndian(c.AsSpan(p));
        var count = BinaryPrimitives.ReadInt32LittleEndian(c.AsSpan(p));
        p += 4;
        for (int i = 0; i < count; i++)
        {
            var len = BinaryPrimitives.ReadInt32LittleEndian(c.AsSpan(p));
            var text = Encoding.UTF8.GetString(c, p + 4, len);
            p += 4 + len;
            var eq = text.IndexOf('=');
            // Entries without '=' or with an empty name are dropped. A repeated name keeps its
            // last value.
            if (eq > 0) comments[text[..eq]] = text[(eq + 1)..];
        }
        return (rate, comments, granule);
    }

    private static string SanitizeKey(string key) =>
        new string(key.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray()).ToLowerInvariant();

    private static void WriteAtomic(string path, byte[] data)
    {
        // The temp name carries process and thread ids, so parallel writers never share a temp
        // file. The move then puts a complete file at the cache path in one step.
        var tmp = $"{path}.tmp.{Environment.ProcessId}.{Environment.CurrentManagedThreadId}";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }
}
