/*
 * Registers the launcher as a non-Steam shortcut by reading, editing and rewriting each account's
 * binary shortcuts.vdf. DiscoverAccounts finds account folders under the Steam root and pairs them
 * with persona names from loginusers.vdf. AddOrUpdateShortcut and RemoveShortcut load the file
 * through ReadShortcuts, which parses it into Field lists with the recursive ReadMap, change the
 * entry list, and write it back through WriteShortcuts and WriteMap. Fields the code doesn't touch
 * keep their bytes as read, so other shortcuts and settings survive the rewrite. Both editing
 * methods take a dryRun flag that computes and logs the change without touching disk.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace XC2.Core;

public sealed record SteamAccount(string UserId, string PersonaName, string ShortcutsPath, string GridDir);

/// <summary>
/// Adds the launcher to the Steam library as a non-Steam game (the binary <c>shortcuts.vdf</c> of each
/// local account, with the official library art in its grid folder) and creates the desktop shortcut.
/// </summary>
public static class SteamIntegration
{
    private const string AppName = "Xenoblade Chronicles 2 PC Edition";
    /// <summary>
    /// ReadPersonas subtracts this from each 17-digit id so the result can be matched against the
    /// userdata folder names.
    /// </summary>
    private const ulong SteamId64Base = 76561197960265728;

    // GameArtwork.EnsureSteamArtDir's slots (same relative strings) → Steam grid file suffixes.
    private static readonly (string Rel, string Suffix)[] ArtSlots =
    [
        (@"03_biblioteca\capa_600x900.png", "p.png"),
        (@"03_biblioteca\banner_920x430.png", ".png"),
        (@"03_biblioteca\hero_sem_texto_1920x620.png", "_hero.png"),
        (@"02_titulo\xc2_pc_edition_640.png", "_logo.png"),
        (@"01_atalhos\png\xc2_cristal_256.png", "_icon.png"),
    ];

    // One binary VDF field: 0x00 map (Value = its body up to and with the closing 0x08),
    // 0x01 string (Value with its 0 terminator), 0x02 int32 (4 bytes). Values are kept as read.
    private sealed record Field(byte Type, string Key, byte[] Value);

    /// <summary>
    /// Only userdata subfolders named wholly with ASCII digits count as accounts, sorted by ordinal
    /// string comparison, so "100" comes before "20". The shortcuts file and grid folder need not
    /// exist yet. An account with no persona in loginusers.vdf is named by its id, and a missing
    /// userdata folder yields an empty array.
    /// </summary>
    public static SteamAccount[] DiscoverAccounts(string? steamRoot = null)
    {
        steamRoot ??= FindSteamRoot();
        var userdata = Path.Combine(steamRoot, "userdata");
        if (!Directory.Exists(userdata)) return [];
        var personas = ReadPersonas(Path.Combine(steamRoot, "config", "loginusers.vdf"));
        return Directory.GetDirectories(userdata)
            .Select(d => Path.GetFileName(d))
            .Where(id => id.Length > 0 && id.All(char.IsAsciiDigit))
            .Order(StringComparer.Ordinal)
            .Select(id =>
            {
                var config = Path.Combine(userdata, id, "config");
                return new SteamAccount(id, personas.GetValueOrDefault(id, id), Path.Combine(config, "shortcuts.vdf"), Path.Combine(config, "grid"));
            })
            .ToArray();
    }

    public static (uint AppId, int ArtCount) AddOrUpdateShortcut(string shortcutsPath, string gridDir, string exePath, string startDir,
        string? iconPath, string? artDir, string launchOptions, bool dryRun)
    {
        var exe = "\"" + exePath + "\"";
        // The app id is the CRC-32 of the quoted exe path followed by the app name, with the top
        // bit forced on. The same install path therefore always gives the same id, and so the same
        // grid file names.
        var appId = Crc32(Encoding.UTF8.GetBytes(exe + AppName)) | 0x80000000u;
        var (root, entries) = ReadShortcuts(shortcutsPath);
        // An existing entry is found by its AppName alone. Its other fields are kept, and only the
        // keys set below are overwritten, matched case-insensitively.
        var index = entries.FindIndex(IsLauncherEntry);
        var fields = index >= 0 ? ReadMap(entries[index].Value) : [];
        // BitConverter writes the int32 fields in the machine's byte order.
        Set(fields, 0x02, "appid", BitConverter.GetBytes(appId));
        Set(fields, 0x01, "AppName", Str(AppName));
        Set(fields, 0x01, "Exe", Str(exe));
        Set(fields, 0x01, "StartDir", Str("\"" + startDir + "\""));
        Set(fields, 0x01, "icon", Str(iconPath ?? ""));
        Set(fields, 0x01, "LaunchOptions", Str(launchOptions));
        Set(fields, 0x02, "AllowOverlay", BitConverter.GetBytes(1));
        Set(fields, 0x02, "AllowDesktopConfig", BitConverter.GetBytes(1));
        // The entry's key is left empty here because WriteShortcuts renumbers every entry before
        // writing.
        var entry = new Field(0x00, "", WriteMap(fields));
        if (index >= 0) entries[index] = entry; else entries.Add(entry);

        // Only art files that exist are copied, each named after the app id plus the slot suffix;
        // for example, id 3000000000 with the cover slot gives "3000000000p.png". The returned
        // count is this list's length, even in a dry run.
        var art = artDir is null ? [] : ArtSlots
            .Select(s => (Src: Path.Combine(artDir, s.Rel), Dst: Path.Combine(gridDir, appId + s.Suffix)))
            .Where(a => File.Exists(a.Src))
            .ToArray();
        if (!dryRun)
        {
            WriteShortcuts(shortcutsPath, root, entries);
            Directory.CreateDirectory(gridDir);
            foreach (var (src, dst) in art) File.Copy(src, dst, overwrite: true);
        }
        LauncherLog.Write($"steam: {(index >= 0 ? "updated" : "added")} shortcut {appId} in {shortcutsPath} ({art.Length} art){(dryRun ? " [dry run]" : "")}");
        return (appId, art.Length);
    }

    /// <summary>
    /// Removes every entry carrying the launcher's AppName. Returns false when the file is missing
    /// or nothing matched; the remaining entries are renumbered on write.
    /// </summary>
    public static bool RemoveShortcut(string shortcutsPath, bool dryRun)
    {
        if (!File.Exists(shortcutsPath)) return false;
        var (root, entries) = ReadShortcuts(shortcutsPath);
        if (entries.RemoveAll(IsLauncherEntry) == 0) return false;
        if (!dryRun) WriteShortcuts(shortcutsPath, root, entries);
        LauncherLog.Write($"steam: removed shortcut from {shortcutsPath}{(dryRun ? " [dry run]" : "")}");
        return true;
    }

    public static void CreateDesktopShortcut(string launcherExe, string? iconPath)
    {
        // Writes an internet-shortcut .url file on the desktop, overwriting one of the same name.
        // The exe path goes in as a file URI, so it must be absolute for the Uri constructor to
        // accept it.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".url");
        var text = "[InternetShortcut]\r\nURL=" + new Uri(launcherExe).AbsoluteUri + "\r\n";
        if (iconPath != null) text += "IconFile=" + iconPath + "\r\nIconIndex=0\r\n";
        File.WriteAllText(path, text);
        LauncherLog.Write("steam: desktop shortcut " + path);
    }

    /// <summary>
    /// On Windows, prefers the SteamPath value from the current user's registry key, normalized
    /// through GetFullPath; otherwise falls back to a Steam folder under Program Files (x86).
    /// </summary>
    private static string FindSteamRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is string { Length: > 0 } path)
                return Path.GetFullPath(path);
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
    }

    /// <summary>Account id (SteamID64 − base) → PersonaName, from the text VDF <c>loginusers.vdf</c>.</summary>
    private static Dictionary<string, string> ReadPersonas(string loginUsers)
    {
        // Each regex match is a quoted 17-digit id followed by a brace block with no inner braces,
        // and its PersonaName is matched case-insensitively. Ids not above the base are skipped,
        // and a later block with the same id overwrites an earlier one. A missing file yields an
        // empty map.
        var personas = new Dictionary<string, string>();
        if (!File.Exists(loginUsers)) return personas;
        foreach (Match user in Regex.Matches(File.ReadAllText(loginUsers), "\"(\\d{17})\"\\s*\\{([^}]*)\\}"))
        {
            var name = Regex.Match(user.Groups[2].Value, "\"PersonaName\"\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (name.Success && ulong.TryParse(user.Groups[1].Value, out var id64) && id64 > SteamId64Base)
                personas[(id64 - SteamId64Base).ToString()] = name.Groups[1].Value;
        }
        return personas;
    }

    /// <summary>
    /// String values keep their 0 terminator, so the last byte is dropped before comparing with the
    /// app name; the comparison itself is exact.
    /// </summary>
    private static bool IsLauncherEntry(Field entry) =>
        entry.Type == 0x00 && ReadMap(entry.Value).Any(f => f.Type == 0x01
            && f.Key.Equals("AppName", StringComparison.OrdinalIgnoreCase)
            && Encoding.UTF8.GetString(f.Value, 0, f.Value.Length - 1) == AppName);

    private static (List<Field> Root, List<Field> Entries) ReadShortcuts(string path)
    {
        // A missing or zero-length file is treated as an empty root, so the first
        // AddOrUpdateShortcut builds the file from scratch.
        var root = File.Exists(path) && new FileInfo(path).Length > 0 ? ReadMap(File.ReadAllBytes(path)) : [];
        var list = root.FirstOrDefault(f => f.Type == 0x00 && f.Key.Equals("shortcuts", StringComparison.OrdinalIgnoreCase));
        // Entries come from the first top-level map keyed "shortcuts" in any case; without one,
        // the entry list starts empty.
        return (root, list is null ? [] : ReadMap(list.Value));
    }

    private static void WriteShortcuts(string path, List<Field> root, List<Field> entries)
    {
        // Entries are numbered 0..n-1, as Steam writes them.
        var body = WriteMap(entries.Select((e, i) => e with { Key = i.ToString() }).ToList());
        var at = root.FindIndex(f => f.Type == 0x00 && f.Key.Equals("shortcuts", StringComparison.OrdinalIgnoreCase));
        // An existing shortcuts field keeps its key spelling and position, and the other root
        // fields are written back as read.
        if (at >= 0) root[at] = root[at] with { Value = body }; else root.Add(new Field(0x00, "shortcuts", body));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, WriteMap(root));
    }

    private static List<Field> ReadMap(byte[] b)
    {
        int pos = 0;
        return ReadMap(b, ref pos);
    }

    /// <summary>
    /// Reads fields until the 0x08 closing byte and steps past it, leaving pos on the byte after
    /// the map. Each field's Value is the raw slice from after its key to pos. A nested map's Value
    /// therefore ends with its own 0x08, so ReadMap can parse it again or WriteMap can write it
    /// back unchanged. An unknown type byte throws InvalidDataException.
    /// </summary>
    private static List<Field> ReadMap(byte[] b, ref int pos)
    {
        var fields = new List<Field>();
        while (b[pos] != 0x08)
        {
            var type = b[pos++];
            var key = ReadCString(b, ref pos);
            var start = pos;
            switch (type)
            {
                case 0x00: ReadMap(b, ref pos); break;
                case 0x01: ReadCString(b, ref pos); break;
                case 0x02: pos += 4; break;
                default: throw new InvalidDataException($"shortcuts.vdf inválido: tipo 0x{type:X2} desconhecido.");
            }
            fields.Add(new Field(type, key, b[start..pos]));
        }
        pos++;
        return fields;
    }

    /// <summary>
    /// Decodes UTF-8 up to the next 0 byte and moves pos past it; a missing terminator throws
    /// InvalidDataException.
    /// </summary>
    private static string ReadCString(byte[] b, ref int pos)
    {
        var end = Array.IndexOf(b, (byte)0, pos);
        if (end < 0) throw new InvalidDataException("shortcuts.vdf inválido: texto sem terminador.");
        var s = Encoding.UTF8.GetString(b, pos, end - pos);
        pos = end + 1;
        return s;
    }

    /// <summary>
    /// The inverse of ReadMap: each field is written as its type, its key with a terminator and its
    /// raw value, then a final 0x08. An empty list gives the single byte 0x08.
    /// </summary>
    private static byte[] WriteMap(List<Field> fields)
    {
        var ms = new MemoryStream();
        foreach (var f in fields)
        {
            ms.WriteByte(f.Type);
            ms.Write(Str(f.Key));
            ms.Write(f.Value);
        }
        ms.WriteByte(0x08);
        return ms.ToArray();
    }

    /// <summary>
    /// The key match is case-insensitive. A hit keeps its original key spelling and position but
    /// takes the new type and value; a miss appends the field at the end.
    /// </summary>
    private static void Set(List<Field> fields, byte type, string key, byte[] value)
    {
        var at = fields.FindIndex(f => f.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) fields[at] = fields[at] with { Type = type, Value = value };
        else fields.Add(new Field(type, key, value));
    }

    private static byte[] Str(string s) => Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>
    /// Bitwise reflected CRC-32 with polynomial 0xEDB88320, with the initial value and the final
    /// result inverted, as in zlib.
    /// </summary>
    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var x in data)
        {
            crc ^= x;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
