namespace XC2.Core;

/// <summary>
/// Disk + NUP preflight look before any extraction runs.
/// </summary>
public sealed record SetupPreflightResult(
    NupInspection Nup,
    string TargetInstallDir,
    long FreeDiskBytes,
    long RequiredBytesWithReserve,
    bool HasEnoughDiskSpace,
    string? CompilerExePath,
    bool HasCompilerExe,
    bool TargetAlreadyHasRomfs,
    bool TargetAlreadyHasAot,
    bool ReadyToRun,
    string? BlockingReason);

/// <summary>
/// Inputs for the full setup pipeline. Defaults are conservative — leave the
/// AOT recompile opt-in so the wizard's main path is "install and go".
/// </summary>
public sealed record SetupRequest(
    string NupPath,
    string TargetInstallDir,
    string ProjectRoot,
    bool ForceRecompileAot = false,
    bool CopyBundledOverlays = true,
    long ReserveBytes = 15L * 1024 * 1024 * 1024);

/// <summary>One frame of live progress for the wizard UI.</summary>
public sealed record SetupProgress(
    string Stage,
    int StageIndex,
    int StageCount,
    double Percent,
    string Detail,
    string? LogLine = null,
    bool IsDone = false,
    bool IsError = false);

/// <summary>
/// Final outcome of the pipeline. Success means the engine is fully installed
/// and ready to launch.
/// </summary>
public sealed record SetupResult(
    bool Success,
    string TargetInstallDir,
    int BaseFilesExtracted,
    int AddonsBuilt,
    bool AotCompiled,
    string DisplayVersion,
    double ElapsedSeconds,
    string Summary);
