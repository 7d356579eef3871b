/*
 * Holds the launcher's user settings and stores them as indented camelCase JSON, leaving out null
 * properties. Load never throws: a missing, unreadable or invalid file gives defaults and the
 * error is logged. Save writes to a temp file first and then moves it into place.
 */
using System.IO;
using System.Text.Json;

namespace XC2.Core;

public sealed class LauncherConfig
{
    public string? InstallPath { get; set; }
    /// <summary>
    /// Used as the preset whenever there is no config file or the file lacks this property.
    /// </summary>
    public string Preset { get; set; } = "120_1440_dlaa";
    public bool Custom4kSelectiveScale { get; set; } = false;
    public string AccentTheme { get; set; } = "aegis";
    public string SoundLevel { get; set; } = "low";
    public bool MusicEnabled { get; set; } = true;
    public string MusicTrack { get; set; } = "m01";
    /// <summary>
    /// FPS cap used when Preset is "custom". 0 = unlimited;
    /// any other value is the cap, clamped to 30-240.
    /// </summary>
    public int CustomXc2Fps { get; set; } = 120;
    public bool MinimizeOnLaunch { get; set; } = false;
    public bool CloseAfterLaunch { get; set; } = false;
    public bool AutoCheckUpdates { get; set; } = true;
    public bool OnboardingCompleted { get; set; } = false;
    public int OnboardingVersion { get; set; } = 0;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static LauncherConfig Load(string? path = null)
    {
        var p = path ?? LauncherPaths.ConfigFile;
        try
        {
            if (File.Exists(p))
            {
                var json = File.ReadAllText(p);
                // Properties missing from the JSON keep their initializer defaults; a document
                // that is just null deserializes to null and falls through to a fresh default
                // config.
                var cfg = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOpts);
                if (cfg != null)
                    return cfg;
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Write("config load: " + ex.Message);
        }
        return new LauncherConfig();
    }

    public void Save(string? path = null)
    {
        var p = path ?? LauncherPaths.ConfigFile;
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Unlike Load, Save lets I/O failures reach the caller; the temp name carries the process
        // id, as in IniSettings.SaveAtomic.
        var tmp = p + $".tmp.{Environment.ProcessId}";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        File.Move(tmp, p, overwrite: true);
    }
}
