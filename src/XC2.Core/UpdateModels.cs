namespace XC2.Core;

/// <summary>Outcome of an update check.</summary>
public sealed record UpdateCheckResult(
    string CurrentVersion,          // the running version
    string LatestVersion,           // version string of the latest release
    string LatestTag,               // the matched release tag
    bool HasUpdate,
    string ReleaseName,
    string ReleaseNotes,            // Markdown
    string ReleaseUrl,              // release page URL
    string PublishedAt,
    string AssetName,               // ZIP asset name
    string AssetUrl,                // ZIP asset download URL
    long AssetSizeBytes,
    string ChecksumsUrl,            // checksums file URL
    DateTime CheckedAt,
    string? Error = null,
    string? ChecksumAssetName = null); // checksums asset name

/// <summary>Progress of an update download and apply.</summary>
public sealed record UpdateProgress(
    string Stage,
    double Percent,
    string Detail,
    bool IsDone = false,
    bool IsError = false);

/// <summary>Outcome of an applied update.</summary>
public sealed record UpdateApplyResult(
    bool Success,
    string TargetTag,
    int FilesUpdated,
    int AddedHintsCount,
    int TotalHintsCount,
    bool LauncherReplaced,
    string NewLauncherPath,
    string Summary);
