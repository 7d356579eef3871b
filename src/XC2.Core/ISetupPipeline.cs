/*
 * Declares what a setup pipeline exposes: a status name, an availability flag, a synchronous
 * preflight check of a package and target, a full cancellable run with progress callbacks, and a
 * recompile-only run.
 */
namespace XC2.Core;

public interface ISetupPipeline
{
    string StatusName { get; }
    bool IsAvailable { get; }

    SetupPreflightResult Inspect(
        string nupPath, string targetInstallDir, string projectRoot);

    Task<SetupResult> RunAsync(
        SetupRequest request,
        Action<SetupProgress> onProgress,
        CancellationToken ct);

    Task<SetupResult> RecompileAotOnlyAsync(
        string targetInstallDir, string projectRoot,
        Action<SetupProgress> onProgress, CancellationToken ct);
}
