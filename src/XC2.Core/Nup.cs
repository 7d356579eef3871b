/*
 * Immutable records that carry results between steps: control data with its hash, the summary of
 * an inspected file, and the outcome of a RomFS build.
 */
namespace XC2.Core;

/// <summary>
/// Record equality compares RawNacp by array reference, not by its contents.
/// </summary>
public sealed record NupControlInfo(
    byte[] RawNacp,
    string DisplayVersion,
    string GameTitle,
    string VerificationNote,
    string Sha256Hex);

public sealed record NupInspection(
    string NupPath,
    long NupFileBytes,
    ulong BaseTitleId,
    string BaseTitleIdHex,
    string DisplayVersion,
    string GameTitle,
    bool IsXenoblade2Switch2,
    int PackageCount,
    int TotalFileCount,
    long TotalUncompressedBytes,
    long EstimatedOutputBytes,
    NupPackageInfo[] Packages,
    bool ZstdAvailable,
    string ZstdPath);

public sealed record RomfsBuildResult(string OutputPath, string TitleIdHex, int DirCount, int FileCount, long SizeBytes, string Sha256Hex);
