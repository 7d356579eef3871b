namespace XC2.Core;

/// <summary>Resource packs, user mods and DLC addons of the current install, for the Mods view.</summary>
public sealed record ModsOverview(
    string ActivePackId,
    string LocalizationDir,
    ResourcePackInfo[] Packs,
    ResourcePackInfo[] AvailablePacks,
    ResourcePackInfo[] UserMods,
    DlcAddonInfo[] Addons);

/// <summary>One installed resource pack (translation, BDAT overlay or user mod).</summary>
public sealed record ResourcePackInfo(
    string Id,
    string DisplayName,
    string Directory,
    int FileCount,
    long SizeBytes,
    bool IsActive,
    string Kind,
    string? Version = null,
    int? LanguageId = null,
    bool JpNames = false,
    string? SourceUrl = null,
    bool PreservesPcMenu = false);
