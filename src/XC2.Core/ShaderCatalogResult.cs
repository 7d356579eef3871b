namespace XC2.Core;

/// <summary>Final result of a shader catalog export.</summary>
public sealed record ShaderCatalogResult(
    string OutputPath,
    int UniqueShaders,
    long SizeBytes,
    ulong CatalogHash,
    double ElapsedSeconds);
