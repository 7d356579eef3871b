/*
 * Loads an INI file into a list of lines that keep their original text along with the parsed
 * section, key and value, and writes the whole list back unchanged except for edited or added
 * lines. Get and Set both scan from the end, so when a key appears twice the last occurrence is
 * the one read and the one edited. Set rewrites the matching line in place, or inserts the key at
 * the end of its section's block, or appends a new section. SaveAtomic writes a temp file and
 * moves it over the target.
 */
using System.IO;
using System.Text;

namespace XC2.Core;

/// <summary>
/// Line-preserving INI edit: comments and section order are never altered.
/// </summary>
public sealed class IniSettings
{
    /// <summary>
    /// One physical line of the file. Key stays null for headers, comments, blanks and lines
    /// without '=', and only Raw is written back on save.
    /// </summary>
    private sealed class Line
    {
        public string Raw;
        public string? Section;
        public string? Key;
        public string? Value;

        public Line(string raw, string? section = null, string? key = null, string? value = null)
        {
            Raw = raw;
            Section = section;
            Key = key;
            Value = value;
        }
    }

    public string FilePath { get; }
    private readonly List<Line> lines = new();

    private IniSettings(string filePath)
    {
        FilePath = filePath;
    }

    public static IniSettings Load(string filePath)
    {
        var ini = new IniSettings(filePath);
        if (!File.Exists(filePath))
            return ini;

        var text = File.ReadAllLines(filePath, Encoding.UTF8);
        string currentSection = "";
        foreach (var raw in text)
        {
            var stripped = raw.Trim();
            // A header needs both brackets after trimming, and its trimmed inner text becomes the
            // section for the lines that follow. Lines before any header get the section "".
            if (stripped.StartsWith('[') && stripped.EndsWith(']') && stripped.Length >= 2)
            {
                currentSection = stripped[1..^1].Trim();
                ini.lines.Add(new Line(raw, currentSection));
                continue;
            }
            if (stripped.Length == 0 || stripped.StartsWith(';') || stripped.StartsWith('#'))
            {
                ini.lines.Add(new Line(raw, currentSection));
                continue;
            }
            // Splits at the first '=', so a value may itself contain '='; for example, "a=b=c"
            // gives key a and value b=c. sep > 0 rejects lines that start with '='.
            var sep = raw.IndexOf('=');
            if (sep > 0)
            {
                var key = raw[..sep].Trim();
                var value = raw[(sep + 1)..].Trim();
                ini.lines.Add(new Line(raw, currentSection, key, value));
                continue;
            }
            ini.lines.Add(new Line(raw, currentSection));
        }
        return ini;
    }

    public string Get(string section, string key, string fallback = "")
    {
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var ln = lines[i];
            if (ln.Key != null && string.Equals(ln.Section, section, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ln.Key, key, StringComparison.OrdinalIgnoreCase))
                return ln.Value ?? fallback;
        }
        return fallback;
    }

    public void Set(string section, string key, string value)
    {
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var ln = lines[i];
            if (ln.Key != null && string.Equals(ln.Section, section, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ln.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                ln.Value = value;
                // Rewriting Raw drops the line's original spacing around '='.
                ln.Raw = ln.Key + "=" + value;
                return;
            }
        }

        // Compares the trimmed raw text with "[section]", ignoring case; if several headers match,
        // the last one is used.
        int secHeader = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Key == null &&
                lines[i].Raw.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase))
            {
                secHeader = i;
            }
        }

        if (secHeader >= 0)
        {
            int insertAt = secHeader + 1;
            while (insertAt < lines.Count)
            {
                var raw = lines[insertAt].Raw.Trim();
                if (raw.StartsWith('[') && raw.EndsWith(']'))
                    break;
                insertAt++;
            }
            // Walk back past trailing blank lines so the new key sits right after its last entry,
            // not before the blank separator that leads into the next section.
            while (insertAt > secHeader + 1 && string.IsNullOrWhiteSpace(lines[insertAt - 1].Raw))
                insertAt--;
            lines.Insert(insertAt, new Line($"{key}={value}", section, key, value));
            return;
        }

        // Puts one blank line before the new section unless the list is empty or already ends with
        // a blank line.
        if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1].Raw))
            lines.Add(new Line(""));

        lines.Add(new Line($"[{section}]", section));
        lines.Add(new Line($"{key}={value}", section, key, value));
    }

    /// <summary>
    /// Keys take the form "Section.Key", and later duplicates overwrite earlier ones, which matches
    /// what Get returns. Keys found before any header come out as ".key".
    /// </summary>
    public Dictionary<string, string> ToFlatMap()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ln in lines)
        {
            if (ln.Key != null)
                result[ln.Section + "." + ln.Key] = ln.Value ?? "";
        }
        return result;
    }

    public void SaveAtomic()
    {
        // The temp name includes the process id so two processes never share a temp file. The
        // output uses CRLF line endings, UTF-8 without a BOM, and a trailing newline.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + $".tmp.{Environment.ProcessId}";
        var body = string.Join("\r\n", lines.Select(l => l.Raw)) + "\r\n";
        File.WriteAllText(tmp, body, new UTF8Encoding(false));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
