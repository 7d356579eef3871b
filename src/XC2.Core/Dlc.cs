namespace XC2.Core;

/// <summary>
/// A DLC addon file with its title id, display name, category,
/// size in bytes and whether it is present.
/// </summary>
public sealed record DlcAddonInfo(
    string FileName,
    string TitleId,
    string DisplayName,
    string Category,
    long SizeBytes,
    bool Present);
