/*
 * Turns a virtual request path into asset bytes and a MIME type for the launcher's web UI. Get
 * strips the query and fragment, unescapes the path, and picks a source by prefix. "ui/" reads
 * embedded manifest resources. "media/art/" and "media/icon/" read files under VisualKitDir and
 * fall back to the matching provider. Pack thumbnails, BGM and SFX come only from their providers.
 * The caller assigns the provider fields and VisualKitDir after construction; while VisualKitDir
 * is null, no disk lookup happens. Exceptions are logged and turned into a null result.
 */
using System.Reflection;
using XC2.Core;

namespace XC2.Launcher;

/// <summary>Serves embedded UI assets and user-extracted media by mapping virtual paths to local files.</summary>
public sealed class Content
{
    // Embedded UI assets, looked up case-insensitively by their resource name.
    private readonly Dictionary<string, string> embedded;
    /// <summary>
    /// The same assembly supplies the resource names listed in the constructor and the streams
    /// opened in Get, so the two always agree.
    /// </summary>
    private readonly Assembly asm = typeof(Content).Assembly;

    public Content()
    {
        // Keys use forward slashes and the values keep the exact resource name for
        // GetManifestResourceStream. A request for "ui/app.js" matches only a resource named
        // "ui/app.js" or "ui\app.js", in any case. Two names that collide after this change make
        // ToDictionary throw.
        embedded = asm.GetManifestResourceNames()
            .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Optional on-demand media providers, used when no local file serves the request.</summary>
    public Func<string, (byte[] data, string mime)?>? BgmProvider;
    public Func<string, (byte[] data, string mime)?>? SfxProvider;
    public Func<string, (byte[] data, string mime)?>? ArtProvider;
    public Func<string, (byte[] data, string mime)?>? IconProvider;
    public Func<string, (byte[] data, string mime)?>? PackThumbProvider;
    /// <summary>
    /// While this is null, art and icon requests skip the disk and go straight to their providers.
    /// </summary>
    public string? VisualKitDir { get; set; }

    /// <summary>Art shown in the UI, mapped to files relative to the visual kit directory.</summary>
    private static readonly Dictionary<string, string> ArtMap = new(StringComparer.OrdinalIgnoreCase)
    {
        // Launcher identity artwork.
        ["logo"]         = @"02_titulo\xc2_pc_edition_1280.png",
        ["logo_sm"]      = @"02_titulo\xc2_pc_edition_640.png",
        ["logo_official"] = @"..\sources\game_local\official_logo_xc2_clean.png",
        ["logo_torna"]    = @"..\sources\game_local\official_logo_torna_clean.png",
        // Backgrounds.
        ["keyart_bg"]     = @"..\sources\game_local\official_keyart_alrest_2320x1376.png",
        ["title_bg"]      = @"04_fundos\arte_original_titulo_1018x720.png",
        ["torna_bg"]      = @"..\sources\game_local\official_torna_hd_2320x1376.png",

        // Character Episode chapters.
        ["dlc_crest"]     = @"..\sources\game_local\mnu105_bg_image_00_0.png",
        ["dlc_items"]     = @"..\sources\game_local\mnu105_bg_image_01_0.png",
        ["dlc_quests"]    = @"..\sources\game_local\mnu105_bg_image_02_0.png",
        ["dlc_blades"]    = @"..\sources\game_local\mnu105_bg_image_03_0.png",
        ["dlc_battle"]    = @"..\sources\game_local\mnu105_bg_image_04_0.png",

        // System and selector textures.
        ["argentum_bg"]   = @"..\sources\game_local\mnu010_bg_0.png",
        ["save_rex"]      = @"..\sources\game_local\mnu094_rootmenu_save_0.png",

        // Menu & hero artwork.
        ["menu_bg"]      = @"04_fundos\menu_azul_1920x1080.png",
        ["menu_tex"]     = @"04_fundos\textura_azul_original.png",
        ["hero"]         = @"03_biblioteca\hero_sem_texto_1920x620.png",
        ["banner"]       = @"03_biblioteca\banner_920x430.png",
        ["cover"]        = @"03_biblioteca\capa_600x900.png",
        // Shortcut icons.
        ["crystal"]      = @"01_atalhos\png\xc2_cristal_256.png",
        ["classic"]      = @"01_atalhos\png\xc2_classico_256.png",

        // Root-menu interface layers.
        ["root_ribbon"]  = @"..\sources\game_local\mnu094_rootmenu_bg01_0.png",
        ["hex_bar"]      = @"..\sources\game_local\mnu094_rootmenu_base_0.png",
        ["art_blades"]   = @"..\sources\game_local\mnu094_rootmenu_blades_0.png",
        ["art_options"]  = @"..\sources\game_local\mnu094_rootmenu_option_0.png",
        // Options column tabs and slider.
        ["opt_tab"]      = @"..\sources\game_local\mnu080_option_tab_0.png",
        ["opt_slide"]    = @"..\sources\game_local\mnu080_option_tab_slide_0.png",
        // Window frames.
        ["win_sys"]      = @"..\sources\game_local\cmn_window_system_0.png",
        ["win_blade"]    = @"..\sources\game_local\cmn_window_blade_0.png",
    };

    /// <summary>Resolve a virtual path to its bytes and MIME type, or null if missing.</summary>
    public (byte[] Data, string Mime)? Get(string rawPath)
    {
        // Example: "/media/art/logo.png?v=2#x" becomes "media/art/logo.png". Splitting happens
        // before unescaping, so an encoded "%3F" stays part of the path, and TrimStart removes
        // every leading slash.
        var path = Uri.UnescapeDataString(rawPath.Split('?', '#')[0]).TrimStart('/');
        // The path is declared outside the try block so the catch handler can include it in the
        // log line.
        try
        {
            // Embedded shell UI.
            if (path.StartsWith("ui/", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown resource name and a null stream both give null.
                if (!embedded.TryGetValue(path, out var res)) return null;
                using var s = asm.GetManifestResourceStream(res);
                if (s == null) return null;
                // The resource is buffered into an array so both streams can be disposed before
                // the bytes are returned.
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return (ms.ToArray(), MimeOf(path));
            }

            // Key art from the visual kit, else from the art provider.
            if (path.StartsWith("media/art/", StringComparison.OrdinalIgnoreCase))
            {
                // Only the file name without its extension is kept, so "media/art/logo.png",
                // "media/art/logo" and "media/art/x/logo.png" all give the key "logo".
                var key = Path.GetFileNameWithoutExtension(path["media/art/".Length..]);
                if (VisualKitDir != null && ArtMap.TryGetValue(key, out var rel))
                {
                    // GetFullPath resolves the "..\" in the mapped entries, so those files are
                    // read from a "sources" folder beside VisualKitDir.
                    var f = Path.GetFullPath(Path.Combine(VisualKitDir, rel));
                    // The MIME type is fixed at image/png because every ArtMap entry is a .png
                    // file. A missing file falls through to the provider with the same key.
                    if (File.Exists(f)) return (File.ReadAllBytes(f), "image/png");
                }
                // This is reached for unmapped keys, a null VisualKitDir or a missing file. A null
                // provider gives null.
                return ArtProvider?.Invoke(key);
            }

            // Game icons from the visual kit, else from the icon provider.
            if (path.StartsWith("media/icon/", StringComparison.OrdinalIgnoreCase))
            {
                var raw = Path.GetFileNameWithoutExtension(path["media/icon/".Length..]);
                // Only letters, digits and '_' survive. For example, "ab-c.png" becomes "abc", and
                // that cleaned name is also what the icon provider receives.
                var name = new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
                if (VisualKitDir != null)
                {
                    var f = Path.Combine(VisualKitDir, "05_icones_nativos", "png_128", name + ".png");
                    if (File.Exists(f)) return (File.ReadAllBytes(f), "image/png");
                }
                return IconProvider?.Invoke(name);
            }

            // A null provider makes this whole test false, so the request falls through the
            // remaining checks and ends at the final null.
            if (path.StartsWith("media/pack-thumb/", StringComparison.OrdinalIgnoreCase) && PackThumbProvider != null)
            {
                var key = Path.GetFileNameWithoutExtension(path["media/pack-thumb/".Length..]);
                return PackThumbProvider(key);
            }

            if (path.StartsWith("media/bgm/", StringComparison.OrdinalIgnoreCase) && BgmProvider != null)
            {
                var key = Path.GetFileNameWithoutExtension(path["media/bgm/".Length..]);
                return BgmProvider(key);
            }
            if (path.StartsWith("media/sfx/", StringComparison.OrdinalIgnoreCase) && SfxProvider != null)
            {
                var key = Path.GetFileNameWithoutExtension(path["media/sfx/".Length..]);
                return SfxProvider(key);
            }
        }
        catch (Exception ex)
        {
            // Never let asset lookup take the process down.
            LauncherLog.Write("content " + path + ": " + ex.Message);
        }
        // Reached for unknown prefixes, for unset providers, and after any caught exception.
        return null;
    }

    /// <summary>
    /// Used only for embedded "ui/" assets. The extension is lowercased, so ".PNG" maps to
    /// image/png, and an unlisted extension gives application/octet-stream.
    /// </summary>
    private static string MimeOf(string p) => Path.GetExtension(p).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".woff2" => "font/woff2",
        ".ogg" => "audio/ogg",
        ".wav" => "audio/wav",
        ".json" => "application/json",
        _ => "application/octet-stream",
    };

}
