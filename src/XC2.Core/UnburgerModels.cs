namespace XC2.Core;

/// <summary>Progress of an Unburger download and install.</summary>
public sealed record UnburgerProgress(
    string Stage,
    double Percent,
    string Detail,
    bool IsDone = false,
    bool IsError = false);

/// <summary>Outcome of an Unburger install.</summary>
public sealed record UnburgerInstallResult(
    bool Success,
    string PackId,
    string DisplayName,
    string Version,
    int ReplacedFiles,
    long AppendSizeBytes,
    bool PreservesPcMenu,
    string ReleaseUrl);
