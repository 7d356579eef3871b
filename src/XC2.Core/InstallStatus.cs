using System;

namespace XC2.Core;

/// <summary>
/// Immutable snapshot of the detected install state.
/// </summary>
public sealed record InstallStatus(
    string InstallDir,
    string ProjectRoot,
    string ModeLabel,
    bool HasExe,
    bool HasAotDll,
    bool HasRomfs,
    bool HasDlss,
    bool HasNacp,
    bool HasIni,
    string ExePath,
    string IniPath,
    string RomfsDir,
    string SaveUserDir,
    string LocalizationDir,
    string AddonsDir,
    string ShaderCacheDir,
    string LogPath,
    string FidelityPath,
    string ExeShortHash,
    string AotShortHash,
    DateTime ExeWriteTime,
    int ShaderCacheFiles,
    long ShaderCacheBytes,
    int ShaderCatalogCount,
    bool ShaderCachePrecompiled,
    DlcAddonInfo[] Addons,
    string VisualKitDir,
    bool IsReadyToPlay,
    string[] AvailableInstallDirs,
    // Additive fields, default-valued so callers that don't supply them
    // still construct successfully.
    string? DlssVersion = null,
    int HintsCount = 0,
    bool HintsNewerThanAot = false,
    bool HasExefsForAot = false);
