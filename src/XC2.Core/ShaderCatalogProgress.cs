namespace XC2.Core;

/// <summary>Progress snapshot of a shader catalog export.</summary>
public sealed record ShaderCatalogProgress(
    string Stage,
    int StageIndex,
    int StageCount,
    double Percent,
    int ShadersFound,
    string Detail,
    bool IsDone = false,
    bool IsError = false);
