namespace XC2.Core;

/// <summary>The subsdk1 stub written by Subsdk1StubBuilder.</summary>
public sealed record Subsdk1StubResult(string Path, int SizeBytes, int ExportCount, string BuildIdHex, string Sha256);
