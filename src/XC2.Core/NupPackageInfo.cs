/*
 * Record describing one package: title id, file counts, sizes, base-game flag.
 */
namespace XC2.Core;

public sealed record NupPackageInfo(
    int Index,
    ulong TitleId,
    string TitleIdHex,
    uint RootDirIndex,
    int FileCount,
    long UncompressedBytes,
    long StoredBytes,
    bool IsBaseGame);
