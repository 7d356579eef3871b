namespace XC2.Core;

/// <summary>
/// Detected save snapshot (Backups folder, emulator candidate, alternate Switch path, etc.).
/// </summary>
public sealed record SaveSnapshotEntry(
    string Id,
    string Label,
    string SourceCategory,
    string FilePath,
    ParsedSaveInfo Info,
    bool IsActiveMatch);

/// <summary>Detected emulator save.</summary>
public sealed record EmulatorSaveCandidate(
    string EmulatorName,
    string DirPath,
    string FilePath,
    ParsedSaveInfo Info,
    bool HasTorna);

/// <summary>Snapshot of save activity for the overview view.</summary>
public sealed record SaveOverview(
    ParsedSaveInfo? ActiveMain,
    ParsedSaveInfo? ActiveTorna,
    bool HasBf2Options,
    bool HasIraOptions,
    string ActiveSaveDir,
    string BackupsDir,
    SaveSnapshotEntry[] Snapshots,
    string[] DetectedEmulatorDirs,
    EmulatorSaveCandidate[] EmulatorSaves);
