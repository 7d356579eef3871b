namespace XC2.Core;

/// <summary>One file record of an arh1 index: id, offset in the .ard, stored and expanded size, flags.</summary>
public sealed record Arh1Entry(uint Fid, ulong Offset, uint Size, uint Expanded, uint Flags);
