/*
 * Turns textures stored in the game's romfs archive into cached PNG files and one multi-size ICO
 * for the launcher. Each public getter follows the same path. It sanitizes the key, returns a
 * cached file when one exists above a minimum size, and otherwise takes a per-key lock and renders
 * through a key-to-recipe switch. It then encodes the result and writes it through a temp file.
 * Rendering runs from ArhArchive.ReadFile (a trie lookup plus an optional zlib unwrap) through
 * DecodeWilay and DecodeLbim (parse the footer, deswizzle, decode BCn) into RgbaImage buffers. The
 * crop, trim, resize and compositing helpers reshape those buffers before EncodePng runs. One
 * archive instance is opened lazily and shared by all threads.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace XC2.Core;

/// <summary>
/// Decodes the game's own UI artwork (from the romfs .arh/.ard archive) into small PNGs so the
/// launcher can show real Xenoblade Chronicles 2 key art, the official title logo and the menu
/// crystal. Runs entirely offline: it reads the files the game already ships with, decodes the
/// Tegra X1 swizzled BCn textures pure-managed, resizes with an area filter and writes
/// transparent PNGs that the web UI can use directly.
/// </summary>
public sealed partial class GameArtwork
{
    // Bumped whenever the decoding/rendering pipeline changes, so previously cached art is
    // regenerated instead of served stale.
    private const string CacheVersion = "v1";

    /// <summary>
    /// Both IsAvailable and GetArchive look for bf2.arh and bf2.ard directly inside this folder,
    /// not in a subfolder.
    /// </summary>
    private readonly string romfsDir;
    /// <summary>
    /// Holds the art_ and icon_ PNG caches and the crystal .ico. The constructor creates it, so the
    /// getters can write into it without checking first.
    /// </summary>
    private readonly string artCacheDir;
    /// <summary>
    /// Holds the Steam slot copies. It is not created up front; EnsureSteamArtDir creates each
    /// subfolder as it writes.
    /// </summary>
    private readonly string steamCacheDir;

    /// <summary>
    /// GetArchive fills this field only after the ArhArchive constructor finishes, so the unlocked
    /// fast-path read sees either null or a complete instance.
    /// </summary>
    private ArhArchive? archive;
    /// <summary>
    /// Set only when opening the archive throws. From then on GetArchive returns null for the rest
    /// of this instance's life without trying again. A missing file does not set it.
    /// </summary>
    private bool archiveLoadFailed;
    private readonly object archiveLock = new();
    /// <summary>
    /// Holds one lock object per cache key. Keys carry an "art:", "icon:" or "ico:" prefix, so an
    /// art key and an icon key with the same name lock separately. Entries are added for each
    /// distinct sanitized key and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> keyLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly BcDecoder bcDecoder = new();

    public GameArtwork(string romfsDir, string mediaCacheDir)
    {
        this.romfsDir = romfsDir;
        artCacheDir = Path.Combine(mediaCacheDir, "art");
        steamCacheDir = Path.Combine(mediaCacheDir, "steam_art");
        // Only the art cache folder is created here.
        Directory.CreateDirectory(artCacheDir);
    }

    /// <summary>True when the game's own archive (bf2) is present in the romfs dump.</summary>
    public bool IsAvailable => File.Exists(Path.Combine(romfsDir, "bf2.arh"))
                               && File.Exists(Path.Combine(romfsDir, "bf2.ard"));

    /// <summary>
    /// Named key art. Returns a PNG or null when the game files are missing or the asset could
    /// not be decoded.
    /// </summary>
    public (byte[] Data, string ContentType)? GetArtPng(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // SanitizeKey keeps only letters, digits and underscores and lowercases the rest. For
        // example "Logo-Official" becomes "logoofficial", which matches no recipe and so yields
        // null. No path separator can reach the cache file name.
        var safeKey = SanitizeKey(key);
        // A key made only of other characters, such as "../", sanitizes to an empty string and is
        // rejected.
        if (safeKey.Length == 0) return null;

        // The cache file name includes CacheVersion, so raising that constant makes every old art
        // file unreachable and forces a re-render.
        var path = Path.Combine(artCacheDir, $"art_{safeKey}_{CacheVersion}.png");
        // Any cached file longer than 64 bytes counts as valid and is read without taking a lock.
        // A shorter file, such as an empty one, falls through and is rendered again.
        if (File.Exists(path) && new FileInfo(path).Length > 64)
            return (File.ReadAllBytes(path), "image/png");
        // This check comes after the cache lookup, so art cached earlier is still served after the
        // game files disappear.
        if (!IsAvailable) return null;

        // Concurrent requests for the same key render only once. Requests for different keys hold
        // different locks and can render in parallel.
        lock (keyLocks.GetOrAdd("art:" + safeKey, _ => new object()))
        {
            // Checked again because another thread holding this lock may have written the file
            // while this one waited.
            if (File.Exists(path) && new FileInfo(path).Length > 64)
                return (File.ReadAllBytes(path), "image/png");
            try
            {
                var image = RenderArt(safeKey);
                // An unknown key or a missing texture yields null. Nothing is written, so the next
                // call tries to render again.
                if (image is null) return null;
                var png = EncodePng(image);
                WriteAtomic(path, png);
                LauncherLog.Write($"art: cached {safeKey} ({image.Width}x{image.Height}, {png.Length / 1024:N0} KiB)");
                return (png, "image/png");
            }
            catch (Exception ex)
            {
                // Any exception from decoding, resizing or writing is logged and turned into null.
                // The failure is not cached, so later calls retry.
                LauncherLog.Write("art: failed '" + safeKey + "': " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Named in-game icon or UI sprite: a real tile from the game's own UI atlases,
    /// trimmed to its artwork and rendered as a square transparent PNG.
    /// </summary>
    public (byte[] Data, string ContentType)? GetIconPng(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var safe = SanitizeKey(name);
        if (safe.Length == 0) return null;

        // The same scheme as GetArtPng, with an icon_ prefix: the size threshold, the lock-free
        // read and the re-render on short files all match.
        var path = Path.Combine(artCacheDir, $"icon_{safe}_{CacheVersion}.png");
        if (File.Exists(path) && new FileInfo(path).Length > 64)
            return (File.ReadAllBytes(path), "image/png");
        if (!IsAvailable) return null;

        // The "icon:" prefix keeps this lock apart from an art key with the same sanitized name.
        lock (keyLocks.GetOrAdd("icon:" + safe, _ => new object()))
        {
            if (File.Exists(path) && new FileInfo(path).Length > 64)
                return (File.ReadAllBytes(path), "image/png");
            try
            {
                // RenderIcon returns null for names outside its fixed list. That null is returned
                // without writing a file.
                var image = RenderIcon(safe);
                if (image is null) return null;
                var png = EncodePng(image);
                WriteAtomic(path, png);
                LauncherLog.Write($"art: cached icon/{safe} ({image.Width}x{image.Height})");
                return (png, "image/png");
            }
            catch (Exception ex)
            {
                LauncherLog.Write("art: failed icon/" + safe + ": " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// A real multi-size Windows .ico of the in-game Core Crystal. The crystal art is trimmed to
    /// its visible pixels before each frame is fitted, so the desktop shortcut and taskbar show
    /// the crystal filling the icon.
    /// </summary>
    public string? EnsureCrystalIcon()
    {
        // This file name is fixed and not built from CacheVersion. A file counts as cached only
        // above 256 bytes, a higher bar than the 64 used for PNGs.
        var ico = Path.Combine(artCacheDir, "xc2_pc_cristal_v1.ico");
        if (File.Exists(ico) && new FileInfo(ico).Length > 256) return ico;
        if (!IsAvailable) return null;

        lock (keyLocks.GetOrAdd("ico:crystal", _ => new object()))
        {
            if (File.Exists(ico) && new FileInfo(ico).Length > 256) return ico;
            try
            {
                var src = DecodeWilay("/menu/image/mnu094_rootmenu_crystal.wilay");
                if (src is null) return null;
                // Cuts away rows and columns whose alpha is below 8, leaving 4 pixels of padding
                // around the visible crystal.
                var trimmed = TrimAlpha(src, 8, 4);
                // These seven frame sizes go into the .ico in this order, smallest first.
                var sizes = new[] { 16, 24, 32, 48, 64, 128, 256 };
                var frames = new List<(int Size, byte[] Png)>(sizes.Length);
                foreach (var size in sizes)
                    frames.Add((size, EncodePng(FitSquare(trimmed, size, 0.055))));
                // EncodeIco stores each PNG byte-for-byte as a frame, so no further pixel
                // conversion happens here.
                var data = EncodeIco(frames);
                WriteAtomic(ico, data);
                LauncherLog.Write($"art: cached Core Crystal icon ({data.Length / 1024:N0} KiB)");
                return ico;
            }
            catch (Exception ex)
            {
                LauncherLog.Write("art: failed crystal ico: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>Steam non-Steam shortcut art set. Written lazily, cached in the data dir.</summary>
    public string? EnsureSteamArtDir()
    {
        // Returns null whenever the game files are absent, even if the slot files already exist
        // under steamCacheDir.
        if (!IsAvailable) return null;
        // Each slot pairs a GetArtPng key with a fixed relative path under steamCacheDir.
        var slots = new[]
        {
            ("cover",  @"03_biblioteca\capa_600x900.png"),
            ("banner", @"03_biblioteca\banner_920x430.png"),
            ("hero",   @"03_biblioteca\hero_sem_texto_1920x620.png"),
            ("logo_sm", @"02_titulo\xc2_pc_edition_640.png"),
            ("crystal", @"01_atalhos\png\xc2_cristal_256.png")
        };
        int ready = 0;
        foreach (var (key, rel) in slots)
        {
            var dst = Path.Combine(steamCacheDir, rel);
            // A slot file longer than 64 bytes counts as ready and is never re-rendered, so these
            // copies are not refreshed when CacheVersion changes.
            if (File.Exists(dst) && new FileInfo(dst).Length > 64) { ready++; continue; }
            // GetArtPng also caches its own copy in artCacheDir, so each rendered slot ends up
            // stored twice.
            var png = GetArtPng(key);
            if (png is null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            WriteAtomic(dst, png.Value.Data);
            ready++;
        }
        // Returns the folder as soon as at least one slot exists, so a partly rendered set still
        // counts as a result.
        return ready > 0 ? steamCacheDir : null;
    }

    /// <summary>Pre-render the most common art in the background so the library opens instantly.</summary>
    public void WarmupAsync()
    {
        if (!IsAvailable) return;
        // The task is discarded and the method returns at once. Callers cannot await it, and
        // anything that escapes the getters is only logged.
        _ = Task.Run(() =>
        {
            try
            {
                // These calls go through the normal getters, so the warmed results land in the
                // same cache files and locks that later requests use.
                foreach (var key in new[] { "keyart_bg", "logo_official", "crystal", "menu_bg", "torna_bg", "logo_torna", "save_rex" })
                    GetArtPng(key);
                foreach (var key in new[] { "cristal", "salvar", "bolsa", "opcoes", "tela", "livros" })
                    GetIconPng(key);
            }
            catch (Exception ex)
            {
                LauncherLog.Write("art warmup: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Keys arrive already sanitized, so every case must be lowercase. Aliases such as
    /// "logo_official" and "logo", or "crystal" and "classic", render the same image but are cached
    /// under separate files. The last five keys return the decoded texture at its native size.
    /// </summary>
    private RgbaImage? RenderArt(string key) => key switch
    {
        "keyart_bg" => ResizeMaxWidth(DecodeWilay("/menu/image/dlc3_mnu105_bg_image.wilay"), 1920),
        "torna_bg" => ResizeMaxWidth(DecodeWilay("/menu/image/mnu105_bg_image_05.wilay"), 1920),
        "title_bg" => RenderTitleBg(),
        "logo_official" or "logo" => RenderOfficialLogo(1280),
        "logo_sm" => RenderOfficialLogo(640),
        "logo_torna" => RenderTornaLogo(1280),
        "dlc_crest" => ResizeExact(DecodeWilay("/menu/image/mnu105_bg_image_00.wilay"), 1160, 688),
        "dlc_items" => ResizeExact(DecodeWilay("/menu/image/mnu105_bg_image_01.wilay"), 1160, 688),
        "dlc_quests" => ResizeExact(DecodeWilay("/menu/image/mnu105_bg_image_02.wilay"), 1160, 688),
        "dlc_blades" => ResizeExact(DecodeWilay("/menu/image/mnu105_bg_image_03.wilay"), 1160, 688),
        "dlc_battle" => ResizeExact(DecodeWilay("/menu/image/mnu105_bg_image_04.wilay"), 1160, 688),
        "argentum_bg" => ResizeMaxWidth(DecodeWilay("/menu/image/mnu010_bg.wilay"), 1280),
        "save_rex" => ResizeMaxDim(TrimAlphaOrNull(DecodeWilay("/menu/image/mnu094_rootmenu_save.wilay")), 420),
        "art_blades" => ResizeMaxDim(DecodeWilay("/menu/image/mnu094_rootmenu_blades.wilay"), 1024),
        "art_options" => ResizeMaxDim(TrimAlphaOrNull(DecodeWilay("/menu/image/mnu094_rootmenu_option.wilay")), 512),
        "menu_tex" => RenderMenuTexture(),
        "menu_bg" => RenderMenuBackground(1920, 1080),
        "crystal" or "classic" => RenderSquareSprite("/menu/image/mnu094_rootmenu_crystal.wilay", 256, 0.055),
        "cover" => RenderSteamCover(),
        "banner" => RenderSteamBanner(),
        "hero" => RenderSteamHero(),
        "root_ribbon" => ResizeMaxWidth(DecodeWilay("/menu/image/mnu094_rootmenu_bg01.wilay"), 1280),
        "hex_bar" => DecodeWilay("/menu/image/mnu094_rootmenu_base.wilay"),
        "opt_tab" => DecodeWilay("/menu/image/mnu080_option_tab.wilay"),
        "opt_slide" => DecodeWilay("/menu/image/mnu080_option_tab_slide.wilay"),
        "win_sys" => DecodeWilay("/menu/image/cmn_window_system.wilay"),
        "win_blade" => DecodeWilay("/menu/image/cmn_window_blade.wilay"),
        _ => null,
    };

    private RgbaImage? RenderIcon(string name)
    {
        // With size 128 and margin 0.06, the sprite's longest side becomes round(128 × 0.88) = 113
        // pixels, centred on the square.
        const double margin = 0.06;
        const int size = 128;
        return name switch
        {
            "cristal" => RenderSquareSprite("/menu/image/mnu094_rootmenu_crystal.wilay", size, margin),
            "salvar" => RenderSquareSprite("/menu/image/mnu094_rootmenu_save.wilay", size, margin),
            "opcoes" => RenderSquareSprite("/menu/image/mnu094_rootmenu_option.wilay", size, margin),
            "horario" => RenderSquareSprite("/menu/image/mnu094_rootmenu_skiptime.wilay", size, margin),
            "som" => RenderAtlasCell("/menu/image/mnu080_submenu_icon.wilay", 5, 2, 0, 0, size),
            "camera" => RenderAtlasCell("/menu/image/mnu080_submenu_icon.wilay", 5, 2, 1, 0, size),
            "tela" => RenderAtlasCell("/menu/image/mnu080_submenu_icon.wilay", 5, 2, 2, 0, size),
            "configuracoes" => RenderAtlasCell("/menu/image/mnu080_submenu_icon.wilay", 5, 2, 3, 0, size),
            "bolsa" => RenderAtlasCell("/menu/image/mnu094_rootmenu_icon.wilay", 6, 1, 0, 0, size),
            "pergaminho" => RenderAtlasCell("/menu/image/mnu094_rootmenu_icon.wilay", 6, 1, 1, 0, size),
            "personagens" => RenderAtlasCell("/menu/image/mnu094_rootmenu_icon.wilay", 6, 1, 2, 0, size),
            "livros" => RenderAtlasCell("/menu/image/mnu094_rootmenu_icon.wilay", 6, 1, 3, 0, size),
            "vestuario" => RenderAtlasCell("/menu/image/mnu094_rootmenu_icon.wilay", 6, 1, 4, 0, size),
            "viagem" => RenderAtlasCell("/menu/image/mnu094_rootmenu_icon.wilay", 6, 1, 5, 0, size),
            _ => null,
        };
    }

    // -- specific compositions ------------------------------------------------

    /// The title backdrop with an equal strip cut from both sides, scaled down to 1280 wide.
    private RgbaImage? RenderTitleBg()
    {
        var src = DecodeWilay("/menu/image/mnu001_titlebg.wilay");
        if (src is null) return null;
        // Removes the same width from each side. For a 1280-wide source, side = 131 and the kept
        // width is 1018, which ResizeMaxWidth then leaves alone because it only shrinks.
        var side = (int)Math.Round(src.Width * 0.10234375);
        // Max(1, …) keeps the width positive for a source narrower than two strips.
        var width = Math.Max(1, src.Width - side * 2);
        return ResizeMaxWidth(Crop(src, side, 0, width, src.Height), 1280);
    }

    /// The US title logo, cut above the ribbon below it (when found) and trimmed to its pixels.
    private RgbaImage? RenderOfficialLogo(int maxWidth)
    {
        var src = DecodeWilay("/menu/image/mnu001_titlelogo_us.wilay");
        if (src is null) return null;
        // A positive gap row means the rows above it are kept. A result of -1 keeps the whole
        // image before trimming.
        var gapY = FindSwitch2RibbonGapY(src);
        // The trim uses alpha threshold 4 and 8 pixels of padding, which keeps faint edges and
        // leaves more room than the sprite trim (8, 2).
        return ResizeMaxWidth(TrimAlpha(gapY > 0 ? Crop(src, 0, 0, src.Width, gapY) : src, 4, 8), maxWidth);
    }

    private RgbaImage? RenderTornaLogo(int maxWidth)
    {
        var src = DecodeWilay("/menu/image/dlc3_mnu001_titlelogo_us.wilay");
        if (src is null) return null;
        // Unlike the main logo, no ribbon search is done; only the trim and width cap are applied.
        return ResizeMaxWidth(TrimAlpha(src, 4, 8), maxWidth);
    }

    private RgbaImage? RenderMenuTexture()
    {
        var src = DecodeWilay("/menu/image/mnu094_rootmenu_bg03.wilay");
        if (src is null) return null;
        // Cuts 2.5% from the left and right and keeps the band from 26.2% to 73.8% of the height.
        // For 1920×1080 that is x = 48, y = 283, 1824×514, which is then stretched to 1216×266
        // without keeping the aspect ratio.
        var x = (int)Math.Round(src.Width * 0.025);
        var y = (int)Math.Round(src.Height * 0.262);
        var w = src.Width - x * 2;
        var h = (int)Math.Round(src.Height * 0.476);
        return Resize(Crop(src, x, y, w, h), 1216, 266);
    }

    /// A crop of the root-menu backdrop, lit by a soft blue glow from the left edge.
    private RgbaImage? RenderMenuBackground(int outW, int outH)
    {
        var src = DecodeWilay("/menu/image/mnu094_rootmenu_bg03.wilay");
        if (src is null) return null;
        // Keeps the region from 38% to 92% of the width and 26.5% to 73.5% of the height, then
        // stretches it to the requested output size.
        var x = (int)Math.Round(src.Width * 0.38);
        var y = (int)Math.Round(src.Height * 0.265);
        var w = (int)Math.Round(src.Width * 0.54);
        var h = (int)Math.Round(src.Height * 0.47);
        var img = Resize(Crop(src, x, y, w, h), outW, outH);
        var px = img.Rgba;
        for (var py = 0; py < outH; py++)
        {
            // The glow centre sits at 52% of the height, and its vertical radius is 65% of the
            // height.
            var ny = (py - outH * 0.52) / (outH * 0.65);
            for (var pxX = 0; pxX < outW; pxX++)
            {
                // The horizontal distance is measured from a point 4% of the width left of the
                // image and scaled by 34% of the width. The glow therefore fades out completely
                // about 30% of the way across.
                var nx = (pxX + outW * 0.04) / (outW * 0.34);
                var dist = Math.Sqrt(nx * nx + ny * ny);
                var glow = Math.Clamp(1.0 - dist, 0.0, 1.0);
                // Squaring gives a soft falloff, and 0.38 caps the blend. At the left edge on the
                // centre row, dist ≈ 0.118, so glow ≈ 0.882² × 0.38 ≈ 0.30.
                glow = glow * glow * 0.38;
                var o = (py * outW + pxX) * 4;
                // Each channel moves toward the light blue (96, 196, 255) by the glow fraction.
                px[o] = ClampByte(px[o] + glow * (96 - px[o]));
                px[o + 1] = ClampByte(px[o + 1] + glow * (196 - px[o + 1]));
                px[o + 2] = ClampByte(px[o + 2] + glow * (255 - px[o + 2]));
                // Forced opaque. Resize leaves fully transparent output pixels at all zeros, so
                // those areas show as black plus glow.
                px[o + 3] = 255;
            }
        }
        return img;
    }

    /// Steam library cover (600x900): a portrait crop of the key art, a darkened top band and the logo.
    private RgbaImage? RenderSteamCover()
    {
        var art = DecodeWilay("/menu/image/dlc3_mnu105_bg_image.wilay");
        // The logo is rendered before the art check. A missing logo only leaves the cover without
        // one.
        var logo = RenderOfficialLogo(520);
        if (art is null) return null;
        var cropH = art.Height;
        // A crop two-thirds as wide as it is tall matches the 600:900 output ratio.
        var cropW = (int)Math.Round(cropH * (2.0 / 3.0));
        // Places the crop's right edge 6.5% of the width in from the art's right side. For
        // 1920×1080 art, cropW = 720 and cropX = 1920 − 720 − 124 = 1076.
        var cropX = Math.Clamp(art.Width - cropW - (int)(art.Width * 0.065), 0, art.Width - cropW);
        var cover = Resize(Crop(art, cropX, 0, cropW, cropH), 600, 900);
        var px = cover.Rgba;
        for (var y = 0; y < 900; y++)
        {
            // The top 320 rows are darkened: 0.52 at the top, easing as (1 − y/320)^1.6 down to 0
            // at row 320. At row 160 the value is about 0.17.
            var shade = y < 320 ? Math.Pow(1.0 - y / 320.0, 1.6) * 0.52 : 0.0;
            for (var x = 0; x < 600; x++)
            {
                var o = (y * 600 + x) * 4;
                var a = px[o + 3] / 255.0;
                // The art is first flattened onto navy (10, 34, 88) by its own alpha, so the cover
                // has no transparency.
                var r = px[o] * a + 10.0 * (1.0 - a);
                var g = px[o + 1] * a + 34.0 * (1.0 - a);
                var b = px[o + 2] * a + 88.0 * (1.0 - a);
                // Then the colour is blended toward a darker navy (6, 22, 64) by the band's shade
                // value.
                r = r * (1.0 - shade) + 6.0 * shade;
                g = g * (1.0 - shade) + 22.0 * shade;
                b = b * (1.0 - shade) + 64.0 * shade;
                px[o] = ClampByte(r);
                px[o + 1] = ClampByte(g);
                px[o + 2] = ClampByte(b);
                px[o + 3] = 255;
            }
        }
        if (logo is not null)
            AlphaOver(cover, logo, (600 - logo.Width) / 2, 34);
        return cover;
    }

    /// Steam hero (1920x620): the darkened menu backdrop with the key art aligned to the right.
    private RgbaImage? RenderSteamHero()
    {
        var art = DecodeWilay("/menu/image/dlc3_mnu105_bg_image.wilay");
        var bg = RenderMenuBackground(1920, 620);
        // Without key art, the plain glowing backdrop is returned, which may itself be null.
        if (art is null) return bg;
        // When the backdrop failed to decode, a solid opaque navy canvas of the same size stands
        // in.
        var canvas = bg ?? SolidImage(1920, 620, 12, 36, 92, 255);
        DarkenToNavy(canvas, 0.52);
        const int height = 620;
        // The art is scaled to the full height with its aspect ratio kept. A 1920×1080 source
        // becomes 1102×620 and is drawn from x = 818, touching the right edge.
        var width = (int)Math.Round(art.Width * (height / (double)art.Height));
        var scaled = Resize(art, width, height);
        // When the scaled art is wider than the canvas, the negative offset clips its left side in
        // AlphaOver.
        AlphaOver(canvas, scaled, 1920 - width, 0);
        return canvas;
    }

    /// Steam banner (920x430): like the hero, with the logo on the left.
    private RgbaImage? RenderSteamBanner()
    {
        var art = DecodeWilay("/menu/image/dlc3_mnu105_bg_image.wilay");
        var bg = RenderMenuBackground(920, 430);
        var logo = RenderOfficialLogo(390);
        if (art is null) return bg;
        var canvas = bg ?? SolidImage(920, 430, 12, 36, 92, 255);
        DarkenToNavy(canvas, 0.5);
        const int height = 430;
        // At height 430, 1920×1080 art becomes 764 wide and starts at x = 156.
        var width = (int)Math.Round(art.Width * (height / (double)art.Height));
        var scaled = Resize(art, width, height);
        AlphaOver(canvas, scaled, 920 - width, 0);
        if (logo is not null)
            AlphaOver(canvas, logo, 42, (430 - logo.Height) / 2);
        return canvas;
    }

    private RgbaImage? RenderSquareSprite(string wilayPath, int size, double margin)
    {
        var src = DecodeWilay(wilayPath);
        if (src is null) return null;
        // The sprite is trimmed to alpha ≥ 8 with 2 pixels of padding before being fitted, so its
        // transparent border does not shrink the artwork.
        return FitSquare(TrimAlpha(src, 8, 2), size, margin);
    }

    private RgbaImage? RenderAtlasCell(string wilayPath, int cols, int rows, int col, int row, int outSize)
    {
        var src = DecodeWilay(wilayPath);
        if (src is null) return null;
        // Integer division drops any leftover pixels on the right and bottom. An atlas narrower
        // than the column count gives 0 and is rejected below.
        var cellW = src.Width / cols;
        var cellH = src.Height / rows;
        if (cellW <= 0 || cellH <= 0) return null;
        // Col and row select the cell by whole cell sizes, and each cell is trimmed on its own so
        // icons of different extents fill the square alike.
        return FitSquare(TrimAlpha(Crop(src, col * cellW, row * cellH, cellW, cellH), 8, 2), outSize, 0.06);
    }

    // -- texture decoding -----------------------------------------------------

    /// <summary>Reads a .wilay layout file from the archive and decodes one of its embedded LBIM textures.</summary>
    private RgbaImage? DecodeWilay(string virtualPath, int textureIndex = 0)
    {
        var arc = GetArchive();
        if (arc is null) return null;
        var file = arc.ReadFile(virtualPath);
        // Files under 64 bytes are rejected before the header word at offset 36 is read.
        if (file is null || file.Length < 64) return null;

        // The word at offset 36 is the start of the texture section. The uint-to-int cast turns
        // very large values negative, which the next check rejects.
        var texSection = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(36, 4));
        if (texSection <= 0 || texSection + 8 > file.Length) return null;
        // The texture section begins with the table offset and the entry count. Both offsets are
        // relative to the section start.
        var tableOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(texSection, 4));
        var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(texSection + 4, 4));
        if (textureIndex < 0 || textureIndex >= count) return null;

        // Entries are 12 bytes each: the data offset at +4 and the length at +8, also relative to
        // the section. Every caller here uses texture 0.
        var entry = texSection + tableOff + textureIndex * 12;
        if (entry + 12 > file.Length) return null;
        var dataOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(entry + 4, 4));
        var dataLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(entry + 8, 4));
        // A length of at least 40 guarantees the LBIM footer that DecodeLbim reads from the end of
        // the blob.
        if (dataOff < 0 || dataLen < 40 || texSection + dataOff + dataLen > file.Length) return null;
        return DecodeLbim(file.AsSpan(texSection + dataOff, dataLen));
    }

    /// <summary>Decodes an LBIM texture: a 40-byte footer describes size and format of the block-linear data before it.</summary>
    private RgbaImage DecodeLbim(ReadOnlySpan<byte> blob)
    {
        // The footer is the last 40 bytes. Width, height, depth, version, format and mip count sit
        // at +8 to +28, and the magic is at +36.
        var footer = blob.Slice(blob.Length - 40, 40);
        var width = (int)BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(8, 4));
        var height = (int)BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(12, 4));
        var depth = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(16, 4));
        var version = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(20, 4));
        var format = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(24, 4));
        var mipCount = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(28, 4));
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(footer.Slice(36, 4));
        if (magic != 0x4D49424Cu)
            throw new InvalidDataException($"Invalid LBIM magic 0x{magic:X8}");
        // Only single-layer, single-mip, version-1 textures are accepted. Anything else throws,
        // and the public getters turn that into null.
        if (depth != 1 || version != 1 || mipCount != 1 || width <= 0 || height <= 0)
            throw new InvalidDataException($"Unsupported LBIM layout {width}x{height} d={depth} v={version} m={mipCount}");

        // Formats 1 and 37 are stored per pixel (1 and 4 bytes). The others are 4×4 blocks of 8 or
        // 16 bytes.
        var bytesPerBlock = format switch
        {
            1 => 1,
            37 => 4,
            66 => 8,
            68 => 16,
            73 => 8,
            77 => 16,
            _ => throw new NotSupportedException($"Unsupported LBIM format {format}"),
        };
        var uncompressed = format == 1 || format == 37;
        // Block formats round up to whole blocks. A 100×50 BC7 texture is 25×13 blocks of 16
        // bytes.
        var blocksW = uncompressed ? width : (width + 3) / 4;
        var blocksH = uncompressed ? height : (height + 3) / 4;
        // After this step the data is plain row-major, one element (pixel or block) after another.
        var data = DeswizzleTegra(blob, blocksW, blocksH, bytesPerBlock);

        // Format 37 is used as RGBA bytes directly, with no conversion.
        if (format == 37) return new RgbaImage(width, height, data);
        if (format == 1)
        {
            // Single-channel: white with the channel as alpha.
            var mask = new byte[width * height * 4];
            for (var i = 0; i < width * height; i++)
            {
                var o = i * 4;
                mask[o] = 255;
                mask[o + 1] = 255;
                mask[o + 2] = 255;
                mask[o + 3] = data[i];
            }
            return new RgbaImage(width, height, mask);
        }

        var bcFormat = format switch
        {
            66 => CompressionFormat.Bc1WithAlpha,
            68 => CompressionFormat.Bc3,
            73 => CompressionFormat.Bc4,
            77 => CompressionFormat.Bc7,
            _ => throw new NotSupportedException($"Unsupported BCn format {format}"),
        };
        var pixels = bcDecoder.DecodeRaw(data, width, height, bcFormat);
        var rgba = new byte[width * height * 4];
        // Format 73 maps to BC4, a single channel. It is treated like format 1: the red value
        // becomes alpha over white.
        if (format == 73)
        {
            for (var i = 0; i < pixels.Length; i++)
            {
                var o = i * 4;
                rgba[o] = 255;
                rgba[o + 1] = 255;
                rgba[o + 2] = 255;
                rgba[o + 3] = pixels[i].r;
            }
        }
        else
        {
            for (var i = 0; i < pixels.Length; i++)
            {
                var o = i * 4;
                var c = pixels[i];
                rgba[o] = c.r;
                rgba[o + 1] = c.g;
                rgba[o + 2] = c.b;
                rgba[o + 3] = c.a;
            }
        }
        return new RgbaImage(width, height, rgba);
    }

    /// <summary>Undoes the Tegra X1 block-linear layout (64x8-byte GOBs, up to 16 GOBs per block).</summary>
    private static byte[] DeswizzleTegra(ReadOnlySpan<byte> src, int w, int h, int bpp)
    {
        // GOBs are 512 bytes: 64 bytes wide by 8 rows. The block height is the number of GOB rows
        // per block.
        var gobRows = (h + 7) / 8;
        // Takes the smallest power of two covering the GOB rows, capped at 16. A height of 20
        // gives 3 GOB rows and a block height of 4; 135 gives 17 GOB rows, which rounds to 32 and
        // is capped at 16.
        var blockHeight = Math.Min(16, (int)BitOperations.RoundUpToPowerOf2((uint)Math.Max(1, gobRows)));
        // The row width in bytes, rounded up to whole GOBs.
        var gobsPerRow = (w * bpp + 63) / 64;
        var pitch = w * bpp;
        var dst = new byte[pitch * h];
        for (var y = 0; y < h; y++)
        {
            var gobY = y >> 3;
            var inGobY = y & 7;
            // Skips the full block rows above this one, then moves to this GOB row inside the
            // block.
            var rowBase = gobY / blockHeight * gobsPerRow * 512 * blockHeight + gobY % blockHeight * 512;
            var dstRow = y * pitch;
            for (var x = 0; x < pitch; x += 16)
            {
                var inGobX = x & 63;
                // Within a GOB, 16-byte pieces are interleaved. x bit 5 picks a 256-byte half,
                // each row pair is 64 bytes apart, x bit 4 adds 32, and odd rows add 16. For x =
                // 80 and y = 3 this is rowBase + 512 × blockHeight + 64 + 32 + 16.
                var offset = rowBase + (x >> 6) * 512 * blockHeight + (inGobX >> 5 << 8) + (inGobY >> 1 << 6)
                             + ((inGobX >> 4 & 1) << 5) + ((inGobY & 1) << 4);
                // Copies 16 bytes at a time. The last piece of a row is shortened when the pitch
                // is not a multiple of 16.
                var count = Math.Min(16, pitch - x);
                // Pieces that fall outside the source are skipped, leaving zero bytes in the
                // output instead of throwing.
                if (offset >= 0 && offset + count <= src.Length)
                    src.Slice(offset, count).CopyTo(dst.AsSpan(dstRow + x, count));
            }
        }
        return dst;
    }

    private ArhArchive? GetArchive()
    {
        if (archive is not null) return archive;
        if (archiveLoadFailed) return null;
        // Double-checked: only one thread opens the archive, and threads that waited take the
        // result on the second check.
        lock (archiveLock)
        {
            if (archive is not null) return archive;
            if (archiveLoadFailed) return null;
            try
            {
                var arh = Path.Combine(romfsDir, "bf2.arh");
                var ard = Path.Combine(romfsDir, "bf2.ard");
                // Missing files return null without setting archiveLoadFailed, so a later call
                // tries again once the files appear.
                if (!File.Exists(arh) || !File.Exists(ard)) return null;
                archive = new ArhArchive(arh, ard);
                return archive;
            }
            catch (Exception ex)
            {
                archiveLoadFailed = true;
                LauncherLog.Write("art: failed to open bf2.arh: " + ex.Message);
                return null;
            }
        }
    }

    // -- image primitives -----------------------------------------------------

    private static RgbaImage SolidImage(int w, int h, byte r, byte g, byte b, byte a)
    {
        // Used as the opaque fallback canvas when a backdrop cannot be decoded.
        var data = new byte[w * h * 4];
        for (var i = 0; i < data.Length; i += 4)
        {
            data[i] = r;
            data[i + 1] = g;
            data[i + 2] = b;
            data[i + 3] = a;
        }
        return new RgbaImage(w, h, data);
    }

    private static void DarkenToNavy(RgbaImage img, double strength)
    {
        var px = img.Rgba;
        for (var i = 0; i < px.Length; i += 4)
        {
            // Blends each channel toward (7, 24, 66) by strength and forces the pixel opaque. With
            // 0.52, a channel at 255 becomes 255 × 0.48 + 7 × 0.52 ≈ 126.
            px[i] = ClampByte(px[i] * (1.0 - strength) + 7.0 * strength);
            px[i + 1] = ClampByte(px[i + 1] * (1.0 - strength) + 24.0 * strength);
            px[i + 2] = ClampByte(px[i + 2] * (1.0 - strength) + 66.0 * strength);
            px[i + 3] = 255;
        }
    }

    /// <summary>
    /// Finds the first empty row between the logo and the ribbon under it (searched in the
    /// 62%-92% height band), or -1 when there is no such gap.
    /// </summary>
    private static int FindSwitch2RibbonGapY(RgbaImage img)
    {
        // The scan covers rows from 62% up to, but not including, 92% of the height.
        var start = (int)(img.Height * 0.62);
        var end = (int)(img.Height * 0.92);
        var seenInk = false;
        var gap = -1;
        for (var y = start; y < end; y++)
        {
            byte maxAlpha = 0;
            var row = y * img.Width * 4;
            for (var x = 0; x < img.Width; x++)
            {
                var a = img.Rgba[row + x * 4 + 3];
                if (a > maxAlpha) maxAlpha = a;
            }
            // A row counts as ink when any pixel has alpha ≥ 20. Blank rows before the first ink
            // are ignored through seenInk.
            if (maxAlpha >= 20)
            {
                // The first blank row after ink is returned only once ink shows up again below it.
                // With ink to row 699, blank rows from 700 to 740 and ink at 741, the result is
                // 700. Blank rows running to the end of the band give -1.
                if (gap > 0) return gap;
                seenInk = true;
            }
            else if (seenInk && gap < 0)
            {
                gap = y;
            }
        }
        return -1;
    }

    private static RgbaImage Crop(RgbaImage src, int x, int y, int w, int h)
    {
        // Clamps the rectangle into the source and keeps it at least 1×1, so an out-of-range
        // request returns a clipped or single-pixel image instead of throwing.
        x = Math.Clamp(x, 0, src.Width - 1);
        y = Math.Clamp(y, 0, src.Height - 1);
        w = Math.Clamp(w, 1, src.Width - x);
        h = Math.Clamp(h, 1, src.Height - y);
        var data = new byte[w * h * 4];
        var rowBytes = w * 4;
        for (var row = 0; row < h; row++)
            Buffer.BlockCopy(src.Rgba, ((y + row) * src.Width + x) * 4, data, row * rowBytes, rowBytes);
        return new RgbaImage(w, h, data);
    }

    private static RgbaImage? TrimAlphaOrNull(RgbaImage? src) => src is null ? null : TrimAlpha(src, 8, 2);
    private static RgbaImage TrimAlpha(RgbaImage src, byte minAlpha = 8, int pad = 2)
    {
        // Starts with an inverted box so any pixel that passes the threshold widens it.
        int left = src.Width, top = src.Height, right = -1, bottom = -1;
        for (var y = 0; y < src.Height; y++)
        {
            var row = y * src.Width * 4;
            for (var x = 0; x < src.Width; x++)
            {
                if (src.Rgba[row + x * 4 + 3] < minAlpha) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }
        // A fully transparent image comes back unchanged, as the same instance.
        if (right < left || bottom < top) return src;
        // The padding is clamped at the edges. For a 100×100 image with visible pixels in x 20–79
        // and y 10–89 and pad 2, the crop is (18, 8), 64×84.
        var l = Math.Max(0, left - pad);
        var t = Math.Max(0, top - pad);
        var r = Math.Min(src.Width - 1, right + pad);
        var bt = Math.Min(src.Height - 1, bottom + pad);
        return Crop(src, l, t, r - l + 1, bt - t + 1);
    }

    /// <summary>
    /// Only shrinks, and keeps the aspect ratio. 2560×1440 with maxW 1920 becomes 1920×1080, while
    /// anything already narrower is returned as is.
    /// </summary>
    private static RgbaImage? ResizeMaxWidth(RgbaImage? src, int maxW) => src is null ? null :
        src.Width <= maxW ? src : Resize(src, maxW,
            Math.Max(1, (int)Math.Round(src.Height * (maxW / (double)src.Width))));

    /// <summary>
    /// Caps the longest side. 600×900 with a cap of 420 scales by 0.467 to 280×420.
    /// </summary>
    private static RgbaImage? ResizeMaxDim(RgbaImage? src, int maxDim)
    {
        if (src is null) return null;
        var longest = Math.Max(src.Width, src.Height);
        if (longest <= maxDim) return src;
        var scale = maxDim / (double)longest;
        return Resize(src, Math.Max(1, (int)Math.Round(src.Width * scale)), Math.Max(1, (int)Math.Round(src.Height * scale)));
    }

    /// <summary>
    /// Stretches to the exact size and ignores the aspect ratio.
    /// </summary>
    private static RgbaImage? ResizeExact(RgbaImage? src, int w, int h) => src is null ? null : Resize(src, w, h);

    private static RgbaImage FitSquare(RgbaImage src, int size, double marginRatio)
    {
        // The longest side fills the square minus the margin on both sides. This can enlarge a
        // small source as well as shrink a large one.
        var inner = Math.Max(1, (int)Math.Round(size * (1.0 - marginRatio * 2)));
        var scale = inner / (double)Math.Max(src.Width, src.Height);
        var dw = Math.Max(1, (int)Math.Round(src.Width * scale));
        var dh = Math.Max(1, (int)Math.Round(src.Height * scale));
        var resized = Resize(src, dw, dh);
        var canvas = new RgbaImage(size, size, new byte[size * size * 4]); // transparent
        // Integer halving centres the art, putting an odd leftover pixel on the right or bottom.
        var ox = (size - dw) / 2;
        var oy = (size - dh) / 2;
        AlphaOver(canvas, resized, ox, oy);
        return canvas;
    }

    /// <summary>
    /// Resize via alpha-premultiplied filtering: bilinear when enlarging or barely shrinking, and
    /// an area (box) filter when shrinking by more than 1.25x, which keeps detail when downscaled.
    /// </summary>
    private static RgbaImage Resize(RgbaImage src, int dstW, int dstH)
    {
        // Same-size input returns the very same instance, not a copy, so a caller that edits the
        // pixels edits the source.
        if (src.Width == dstW && src.Height == dstH) return src;
        var dst = new byte[dstW * dstH * 4];
        var s = src.Rgba;
        int sw = src.Width, sh = src.Height;
        var sx = sw / (double)dstW;
        var sy = sh / (double)dstH;
        // When either axis shrinks by more than 1.25, the box path handles both axes. An axis
        // being enlarged then covers less than one source pixel per output pixel.
        var downscale = sx > 1.25 || sy > 1.25;

        for (var dy = 0; dy < dstH; dy++)
        {
            for (var dx = 0; dx < dstW; dx++)
            {
                double r = 0;
                double g = 0;
                double b = 0;
                double a = 0;
                if (downscale)
                {
                    // Each output pixel covers the source span [x0, x1) × [y0, y1). Shrinking 1000
                    // to 300 wide gives dx = 1 the span 3.333 to 6.667: pixels 3–6 with weights
                    // 0.667, 1, 1 and 0.667.
                    var x0 = dx * sx;
                    var x1 = (dx + 1) * sx;
                    var y0 = dy * sy;
                    var y1 = (dy + 1) * sy;
                    var xa = Math.Max(0, (int)Math.Floor(x0));
                    var xb = Math.Min(sw - 1, (int)Math.Ceiling(x1) - 1);
                    var ya = Math.Max(0, (int)Math.Floor(y0));
                    var yb = Math.Min(sh - 1, (int)Math.Ceiling(y1) - 1);
                    double wsum = 0;
                    for (var yy = ya; yy <= yb; yy++)
                    {
                        var ov = Math.Min(y1, yy + 1.0) - Math.Max(y0, yy);
                        if (ov <= 0) continue;
                        var row = yy * sw * 4;
                        for (var xx = xa; xx <= xb; xx++)
                        {
                            var oh = Math.Min(x1, xx + 1.0) - Math.Max(x0, xx);
                            if (oh <= 0) continue;
                            var wgt = oh * ov;
                            var p = row + xx * 4;
                            // Colours are weighted by alpha (premultiplied), so the RGB of
                            // transparent pixels does not bleed into edges.
                            var pa = s[p + 3] / 255.0;
                            r += s[p] * pa * wgt;
                            g += s[p + 1] * pa * wgt;
                            b += s[p + 2] * pa * wgt;
                            a += pa * wgt;
                            wsum += wgt;
                        }
                    }
                    if (wsum > 0) { r /= wsum; g /= wsum; b /= wsum; a /= wsum; }
                }
                else
                {
                    // Maps pixel centres to pixel centres. Neighbours are clamped at the border,
                    // so edge pixels repeat instead of reading outside.
                    var fx = (dx + 0.5) * sx - 0.5;
                    var fy = (dy + 0.5) * sy - 0.5;
                    var x0 = Math.Clamp((int)Math.Floor(fx), 0, sw - 1);
                    var y0 = Math.Clamp((int)Math.Floor(fy), 0, sh - 1);
                    var x1 = Math.Min(sw - 1, x0 + 1);
                    var y1 = Math.Min(sh - 1, y0 + 1);
                    var tx = Math.Clamp(fx - x0, 0, 1);
                    var ty = Math.Clamp(fy - y0, 0, 1);
                    var w00 = (1 - tx) * (1 - ty);
                    var w10 = tx * (1 - ty);
                    var w01 = (1 - tx) * ty;
                    var w11 = tx * ty;
                    var p00 = (y0 * sw + x0) * 4;
                    var p10 = (y0 * sw + x1) * 4;
                    var p01 = (y1 * sw + x0) * 4;
                    var p11 = (y1 * sw + x1) * 4;
                    var a00 = s[p00 + 3] / 255.0;
                    var a10 = s[p10 + 3] / 255.0;
                    var a01 = s[p01 + 3] / 255.0;
                    var a11 = s[p11 + 3] / 255.0;
                    r = s[p00] * a00 * w00 + s[p10] * a10 * w10 + s[p01] * a01 * w01 + s[p11] * a11 * w11;
                    g = s[p00 + 1] * a00 * w00 + s[p10 + 1] * a10 * w10 + s[p01 + 1] * a01 * w01 + s[p11 + 1] * a11 * w11;
                    b = s[p00 + 2] * a00 * w00 + s[p10 + 2] * a10 * w10 + s[p01 + 2] * a01 * w01 + s[p11 + 2] * a11 * w11;
                    a = a00 * w00 + a10 * w10 + a01 * w01 + a11 * w11;
                }

                var o = (dy * dstW + dx) * 4;
                // Dividing by the averaged alpha undoes the premultiplication. Pixels with
                // near-zero alpha stay all zero.
                if (a > 1e-5)
                {
                    dst[o] = ClampByte(r / a);
                    dst[o + 1] = ClampByte(g / a);
                    dst[o + 2] = ClampByte(b / a);
                    dst[o + 3] = ClampByte(a * 255);
                }
            }
        }
        return new RgbaImage(dstW, dstH, dst);
    }

    /// <summary>Source-over compositing of <paramref name="src"/> at (ox, oy), clipped to the destination.</summary>
    private static void AlphaOver(RgbaImage dst, RgbaImage src, int ox, int oy)
    {
        var d = dst.Rgba;
        var s = src.Rgba;
        for (var y = 0; y < src.Height; y++)
        {
            var dy = oy + y;
            if (dy < 0 || dy >= dst.Height) continue;
            for (var x = 0; x < src.Width; x++)
            {
                var dx = ox + x;
                if (dx < 0 || dx >= dst.Width) continue;
                var si = (y * src.Width + x) * 4;
                var srcAlpha = s[si + 3];
                // Fully transparent source pixels are skipped, and fully opaque ones are copied as
                // is. Only partial alpha goes through the blend.
                if (srcAlpha == 0) continue;
                var di = (dy * dst.Width + dx) * 4;
                if (srcAlpha == 255)
                {
                    d[di] = s[si];
                    d[di + 1] = s[si + 1];
                    d[di + 2] = s[si + 2];
                    d[di + 3] = 255;
                }
                else
                {
                    // This is the "over" operator on straight (non-premultiplied) colour. A source
                    // at alpha 128 over an opaque pixel gives about 50% of each colour. Over a
                    // transparent pixel the result keeps the source colour with the source alpha.
                    var alpha = srcAlpha / 255.0;
                    var db = d[di + 3] / 255.0;
                    var outA = alpha + db * (1 - alpha);
                    if (outA > 1e-5)
                    {
                        d[di] = ClampByte((s[si] * alpha + d[di] * db * (1 - alpha)) / outA);
                        d[di + 1] = ClampByte((s[si + 1] * alpha + d[di + 1] * db * (1 - alpha)) / outA);
                        d[di + 2] = ClampByte((s[si + 2] * alpha + d[di + 2] * db * (1 - alpha)) / outA);
                        d[di + 3] = ClampByte(outA * 255);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest integer and saturates at 0 and 255.
    /// </summary>
    private static byte ClampByte(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)Math.Round(v);

    // -- PNG encoding ---------------------------------------------------------

    private static readonly uint[] PngCrcTable = BuildPngCrcTable();

    /// <summary>Encodes the RGBA pixels as an 8-bit RGBA PNG with Sub-filtered rows.</summary>
    private static byte[] EncodePng(RgbaImage img)
    {
        using var ms = new MemoryStream(img.Width * img.Height);
        // The fixed 8-byte PNG file signature.
        ms.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });

        Span<byte> ihdr = stackalloc byte[13];
        // IHDR stores width and height big-endian, then bit depth 8 and colour type 6 (8-bit
        // RGBA).
        BinaryPrimitives.WriteInt32BigEndian(ihdr[..4], img.Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr[4..8], img.Height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // RGBA
        WritePngChunk(ms, "IHDR"u8, ihdr);

        var stride = img.Width * 4;
        var raw = new byte[stride + 1];
        // A single row buffer is reused. Its first byte is the filter type for every row.
        raw[0] = 1; // Sub filter
        using (var deflated = new MemoryStream())
        {
            // ZLibStream writes the zlib wrapper that IDAT data must carry. The inner using has to
            // close before the buffer is read, or the final compressed bytes are not flushed.
            using (var z = new ZLibStream(deflated, CompressionLevel.Fastest, leaveOpen: true))
            {
                for (var y = 0; y < img.Height; y++)
                {
                    var row = y * stride;
                    // The first pixel of each row has no left neighbour, so it is stored raw.
                    for (var c = 0; c < 4; c++) raw[1 + c] = img.Rgba[row + c];
                    for (var x = 4; x < stride; x++)
                        raw[1 + x] = (byte)(img.Rgba[row + x] - img.Rgba[row + x - 4]);
                    z.Write(raw, 0, raw.Length);
                }
            }
            // GetBuffer avoids a copy. Only the first Length bytes are valid, hence the explicit
            // span.
            WritePngChunk(ms, "IDAT"u8, deflated.GetBuffer().AsSpan(0, (int)deflated.Length));
        }

        WritePngChunk(ms, "IEND"u8, ReadOnlySpan<byte>.Empty);
        return ms.ToArray();
    }

    private static uint[] BuildPngCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // Uses the reflected CRC-32 polynomial 0xEDB88320, the same CRC that PNG and zlib use.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    // ------------------------------------------------------------------
    // ICO encoder (single multi-size image, PNG-compressed frames)
    // ------------------------------------------------------------------

    private static byte[] EncodeIco(IReadOnlyList<(int Size, byte[] Png)> frames)
    {
        // ICONDIR: 6 bytes, ICONDIRENTRY: 16 bytes each, image data follows.
        const int dirSize = 6;
        const int entrySize = 16;
        // The header holds the 6-byte directory plus one 16-byte entry per frame, all filled in
        // below.
        var header = new byte[dirSize + frames.Count * entrySize];
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0, 2), 0);   // reserved
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2, 2), 1);   // type = icon
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4, 2), (ushort)frames.Count);

        // The image data follows the header directly, so the total size is the header plus every
        // PNG's length.
        var total = header.Length + frames.Sum(f => f.Png.Length);
        var ico = new byte[total];
        Buffer.BlockCopy(header, 0, ico, 0, header.Length);

        // The first frame starts right after the last directory entry. Later frames follow one
        // another in list order.
        var cursor = dirSize + frames.Count * entrySize;
        for (var i = 0; i < frames.Count; i++)
        {
            var (size, png) = frames[i];
            var entry = dirSize + i * entrySize;
            // Width and height take one byte each, and 0 stands for 256. The 256 frame is
            // therefore written as 0.
            ico[entry + 0] = (byte)(size >= 256 ? 0 : size);
            ico[entry + 1] = (byte)(size >= 256 ? 0 : size);
            ico[entry + 2] = 0; // palette colours (0 = >256)
            ico[entry + 3] = 0; // reserved
            BinaryPrimitives.WriteUInt16LittleEndian(ico.AsSpan(entry + 4, 2), 1);   // planes
            BinaryPrimitives.WriteUInt16LittleEndian(ico.AsSpan(entry + 6, 2), 32);  // bit count
            // Each entry records its frame's byte length and its absolute offset in the file.
            BinaryPrimitives.WriteInt32LittleEndian(ico.AsSpan(entry + 8, 4), png.Length);
            BinaryPrimitives.WriteInt32LittleEndian(ico.AsSpan(entry + 12, 4), cursor);
            Buffer.BlockCopy(png, 0, ico, cursor, png.Length);
            cursor += png.Length;
        }
        return ico;
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters, which are kept and lowercased with the
    /// invariant culture.
    /// </summary>
    private static string SanitizeKey(string key) =>
        new string(key.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray()).ToLowerInvariant();

    private static void WriteAtomic(string path, byte[] data)
    {
        // The temp name includes the process and thread ids, so two writers targeting the same
        // path do not share a temp file.
        var tmp = $"{path}.tmp.{Environment.ProcessId}.{Environment.CurrentManagedThreadId}";
        File.WriteAllBytes(tmp, data);
        // The final path receives the content only once the temp file is fully written. An
        // existing file is replaced.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Reads files out of XC2's own archive (<c>romfs/bf2.arh</c> + <c>bf2.ard</c>). The .arh is a
    /// path → (offset, size) index whose string pool and trie nodes are XOR-encoded.
    /// </summary>
    private sealed class ArhArchive
    {
        private readonly string ardPath;
        private readonly byte[] rawArh;
        private readonly byte[] strings;
        private readonly byte[] nodes;
        private readonly uint nodeCount;
        private readonly int fileTableOff;
        private readonly uint fileCount;

        public ArhArchive(string arhPath, string ardPath)
        {
            this.ardPath = ardPath;
            // The whole index is kept in memory. The file table is read from these raw bytes,
            // while the strings and nodes are decoded into copies.
            rawArh = File.ReadAllBytes(arhPath);
            if (rawArh.Length < 0x28 || Encoding.ASCII.GetString(rawArh, 0, 4) != "arh1")
                throw new InvalidDataException("Not an arh1 index file.");

            nodeCount = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x08, 4));
            var stringOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x0C, 4));
            var stringLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x10, 4));
            var nodeOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x14, 4));
            var nodeLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x18, 4));
            fileTableOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x1C, 4));
            fileCount = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x20, 4));
            // The stored word is XORed with a fixed constant to get the key. That key then decodes
            // the string pool and the trie nodes.
            var key = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(0x24, 4)) ^ 0xF3F35353;

            Span<byte> keyBytes = stackalloc byte[4];
            // Written little-endian, so key byte i applies to every position equal to i mod 4.
            BinaryPrimitives.WriteUInt32LittleEndian(keyBytes, key);
            strings = DecodeXor(rawArh, stringOff, stringLen, keyBytes);
            nodes = DecodeXor(rawArh, nodeOff, nodeLen, keyBytes);
        }

        private static byte[] DecodeXor(byte[] src, int off, int len, ReadOnlySpan<byte> key)
        {
            var dst = new byte[len];
            Buffer.BlockCopy(src, off, dst, 0, len);
            // Only whole 4-byte words are XORed. Any trailing 1–3 bytes stay as stored.
            var aligned = len / 4 * 4;
            for (var i = 0; i < aligned; i++) dst[i] ^= key[i & 3];
            return dst;
        }

        /// <summary>Read one file by its virtual archive path (e.g. "/menu/image/x.wilay").</summary>
        public byte[]? ReadFile(string virtualPath)
        {
            var bytes = Encoding.ASCII.GetBytes(virtualPath);
            // The walk starts at node 0, the root, at the first path byte.
            int node = 0, i = 0;
            int value;
            // Walk the trie: a non-negative node value XOR-ed with the next path byte gives the child.
            while ((value = BinaryPrimitives.ReadInt32LittleEndian(nodes.AsSpan(node * 8, 4))) >= 0)
            {
                // A path that ends before a leaf is reached is not in the archive.
                if (i >= bytes.Length) return null;
                var child = value ^ bytes[i];
                // The child index must exist and must point back to this node as its parent.
                // Otherwise the path byte has no edge here.
                if (child < 0 || (uint)child >= nodeCount) return null;
                var childParent = BinaryPrimitives.ReadInt32LittleEndian(nodes.AsSpan(child * 8 + 4, 4));
                if (childParent != node) return null;
                node = child;
                i++;
            }

            // Leaf: the rest of the path sits in the string pool, followed by the file index.
            var leafOff = -value;
            if (leafOff < 0 || leafOff >= strings.Length) return null;
            // The suffix is NUL-terminated and followed by a 4-byte file index, so both must fit
            // in the pool.
            var terminator = Array.IndexOf(strings, (byte)0, leafOff);
            if (terminator < 0 || terminator + 1 + 4 > strings.Length) return null;
            var remaining = bytes.Length - i;
            // The leaf must consume exactly what remains of the path.
            if (terminator - leafOff != remaining) return null;
            // The match is an exact, case-sensitive byte comparison.
            for (var k = 0; k < remaining; k++) if (strings[leafOff + k] != bytes[i + k]) return null;

            var fileIndex = BinaryPrimitives.ReadUInt32LittleEndian(strings.AsSpan(terminator + 1, 4));
            if (fileIndex >= fileCount) return null;
            // File records are 24 bytes: the .ard offset (64-bit) at +0, the stored size at +8,
            // the uncompressed size at +12 and flags at +16.
            var entry = fileTableOff + (int)fileIndex * 24;
            var ardOff = BinaryPrimitives.ReadUInt64LittleEndian(rawArh.AsSpan(entry, 8));
            var compressedSize = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(entry + 8, 4));
            var uncompressed = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(entry + 12, 4));
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(rawArh.AsSpan(entry + 16, 4));

            // Flag bit 1: the entry is an xbc1-wrapped zlib stream.
            var data = new byte[(int)compressedSize + ((flags & 2) != 0 ? 0x30 : 0)];
            // A new stream is opened for each call with ReadWrite sharing, so concurrent reads
            // from different keys do not share a file position.
            using (var fs = new FileStream(ardPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek((long)ardOff, SeekOrigin.Begin);
                var read = 0;
                while (read < data.Length)
                {
                    var got = fs.Read(data, read, data.Length - read);
                    // On a short file the loop stops early, and the unread tail of the buffer
                    // stays zero.
                    if (got <= 0) break;
                    read += got;
                }
            }

            if ((flags & 2) != 0)
            {
                // A zlib blob: 48-byte 'xbc1' header, the zlib stream right after it.
                if (data.Length < 0x30 || Encoding.ASCII.GetString(data, 0, 4) != "xbc1")
                    throw new InvalidDataException("Expected xbc1 header for " + virtualPath);
                // The xbc1 header holds the decompressed size at +8 and the zlib length at +12.
                var storedSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8, 4));
                var zlibSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12, 4));
                // The zlib input is bounded by the header length but never runs past the bytes
                // actually read.
                using var ms = new MemoryStream(data, 0x30, Math.Min(zlibSize, data.Length - 0x30), false);
                using var z = new ZLibStream(ms, CompressionMode.Decompress);
                // This is only an initial capacity. When the header gives no size, the record's
                // uncompressed size is used, and the stream grows as needed.
                using var outMs = new MemoryStream(storedSize > 0 ? storedSize : (int)uncompressed);
                z.CopyTo(outMs);
                return outMs.ToArray();
            }
            // Entries without the flag are returned exactly as stored.
            return data;
        }
    }

    /// <summary>
    /// Pixels are row-major RGBA with 4 bytes each and no row padding. Every helper indexes them as
    /// (y × Width + x) × 4.
    /// </summary>
    private sealed record RgbaImage(int Width, int Height, byte[] Rgba);
}
