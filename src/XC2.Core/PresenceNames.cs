namespace XC2.Core;

/// <summary>
/// Embedded name database for game entities, read from the manifest resource
/// XC2.Core.Data.presence_names.tsv.
///
/// Format (tab-separated, one entry per line):
///   kind, id, name_pt_br, name_en, name_ja
///
/// Kinds:
///   R / M = Region (MapJumpID)
///   L / N = Landmark (MapJumpID)
///   D = Driver (DriverID)
///   B = Blade  (BladeID)
/// </summary>
public sealed class PresenceNames
{
    /// <summary>
    /// The table is parsed once, on the first read of Current; Lazy's default mode makes concurrent
    /// first reads share that single load.
    /// </summary>
    private static readonly Lazy<PresenceNames> Instance = new(Load);

    private readonly Dictionary<(char kind, uint id), (string pt, string en, string jp)> _map = new();

    public static PresenceNames Current => Instance.Value;

    private static PresenceNames Load()
    {
        var result = new PresenceNames();
        var asm = typeof(PresenceNames).Assembly;
        using var stream = asm.GetManifestResourceStream("XC2.Core.Data.presence_names.tsv");
        // A missing resource yields an empty map, so every lookup falls through to the generated
        // fallback names.
        if (stream is null)
            return result;

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // A usable line needs a kind character plus at least three tabs, so anything shorter
            // cannot hold four fields.
            if (line.Length < 4)
                continue;
            // "<kind>\t..." — first char is kind
            var parts = line.Split('\t');
            if (parts.Length < 4)
                continue;
            if (parts[0].Length != 1)
                continue;
            char kind = parts[0][0];
            if (!uint.TryParse(parts[1], out uint id))
                continue;
            string pt = parts[2].Trim();
            string en = parts[3].Trim();
            // The Japanese-name column is optional; a missing or blank one reuses the Portuguese
            // name. A repeated kind/id pair overwrites the earlier line.
            string jp = parts.Length >= 5 && !string.IsNullOrWhiteSpace(parts[4]) ? parts[4].Trim() : pt;
            result._map[(kind, id)] = (pt, en, jp);
        }

        return result;
    }

    /// <summary>Lookup a display name by kind/id. Returns null if unknown.</summary>
    public string? Get(char kind, uint id, bool portuguese = true, bool jpNames = false)
    {
        if (!_map.TryGetValue((kind, id), out var e))
            return null;
        // Portuguese mode reads the jp column when jpNames is set. A blank chosen name falls back
        // to the other language, e.g. an empty en name returns pt.
        var s = portuguese ? (jpNames ? e.jp : e.pt) : e.en;
        if (!string.IsNullOrWhiteSpace(s))
            return s;
        return portuguese ? e.en : e.pt;
    }

    /// <summary>
    /// 'R' entries take precedence over 'M' for the same id; an unknown id becomes a numbered
    /// placeholder.
    /// </summary>
    public string Region(uint mapJumpId, bool pt = true, bool jpNames = false) =>
        Get('R', mapJumpId, pt, jpNames) ?? Get('M', mapJumpId, pt, jpNames) ?? (jpNames ? $"Alst (#{mapJumpId})" : $"Alrest (#{mapJumpId})");

    public string Landmark(uint mapJumpId, bool pt = true, bool jpNames = false) =>
        Get('L', mapJumpId, pt, jpNames) ?? Get('N', mapJumpId, pt, jpNames) ?? Region(mapJumpId, pt, jpNames);

    public string Driver(uint driverId, bool pt = true, bool jpNames = false) =>
        Get('D', driverId, pt, jpNames) ?? $"Driver #{driverId}";

    public string Blade(uint bladeId, bool pt = true, bool jpNames = false)
    {
        if (bladeId == 0) return "";
        if (bladeId == 1113) return "MOMO"; // in-game ID: 1113 = MOMO, 1114 = MOMO (i)
        if (bladeId == 1114) return "MOMO (i)";
        var name = Get('B', bladeId, pt, jpNames);
        if (name is not null)
            return name;
        // Unknown ids below 1200 get a numbered placeholder; higher ids share one generic label.
        return bladeId < 1200 ? $"Blade #{bladeId}" : (pt ? "Blade Comum" : "Common Blade");
    }
}
