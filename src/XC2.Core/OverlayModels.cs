namespace XC2.Core;

/// <summary>What an overlay build packs: the pack's identity and the archive files it replaces.</summary>
public sealed class OverlayBuildSpec
{
    /// <summary>
    /// Unset strings are empty rather than null, and Entries is an empty list, so an unfilled spec
    /// describes a pack with zero replaced files instead of throwing on access.
    /// </summary>
    public string PackId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Kind { get; init; } = "";
    /// <summary>
    /// LanguageId stays null when no language is given; JpNames, the source fields and Version are
    /// optional metadata.
    /// </summary>
    public int? LanguageId { get; init; }
    public bool JpNames { get; init; }
    public string? SourceRepo { get; init; }
    public string? SourceUrl { get; init; }
    public string? Version { get; init; }
    public List<OverlayBuildEntry> Entries { get; init; } = [];
}

/// <summary>One replaced archive file: its virtual path, where its bytes come from, and its size.</summary>
public sealed record OverlayBuildEntry(string VirtualPath, string SourceKey, long Size);

/// <summary>Outcome of an overlay build: the pack folder with its bf2.arh and bf2.ard.append.</summary>
public sealed record OverlayBuildResult(
    string PackId,
    string DisplayName,
    string PackDir,
    int ReplacedFiles,
    long AppendSizeBytes,
    long ArhSizeBytes,
    bool PreservesPcMenu,
    int? LanguageId,
    bool JpNames,
    string ArhSha256,
    string AppendSha256);
