/*
 * Reads a save file whole, hashes it and turns fixed-offset little-endian fields into a
 * ParsedSaveInfo record for display. ParseFile sends missing or unreadable files to Invalid. Files
 * that are too short or lack the expected first word come back as torna or unknown, with
 * placeholder text. For files that pass, it reads gold, map jump, packed play time and a flag
 * byte. It then finds the party leader's driver record among sixteen fixed-size slots and resolves
 * the leader, blade, region and landmark names through PresenceNames.Current.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace XC2.Core;

/// <summary>
/// Every field is filled on each return path. Failed reads carry their reason in LandmarkName and
/// SummaryLine.
/// </summary>
public sealed record ParsedSaveInfo(
    string Path,
    string FileName,
    long SizeBytes,
    string Sha256,
    DateTime LastWriteLocal,
    bool IsValid,
    string Kind,                        // bf2 | torna | unknown
    uint MapJumpId,
    string RegionName,
    string LandmarkName,
    string LeaderName,
    int LeaderLevel,
    string ActiveBladeName,
    bool IsMythraActive,
    string[] EngagedBlades,
    int PlayHours,
    int PlayMinutes,
    int PlaySeconds,
    uint Gold,
    string PlayTimeFormatted,
    string SummaryLine
);

public static class SaveParser
{
    public const uint Bf2Magic = 0x0003A15B;
    /// <summary>
    /// Any file that passes the size check is long enough for every fixed offset below, the highest
    /// being the flag byte at 1093261, so those reads need no bounds checks.
    /// </summary>
    public const int Bf2MinSize = 1093264;

    // Offsets conhecidos no blob Switch (BF2 DE).
    private const int OffMoney = 0x10;
    private const int OffMapJump = 0x14;
    private const int OffDrivers = 0x3C;
    /// <summary>
    /// Driver records lie back to back: slot i starts at OffDrivers + i * DriverSize, so slot 2
    /// starts at 0x3C + 2 * 0x5A0 = 2940. The Driver* offsets are relative to that start.
    /// </summary>
    private const int DriverSize = 0x5A0;
    private const int DriverOffId = 34;
    private const int DriverOffSetBlade = 36;
    private const int DriverOffBlades = 38;
    private const int DriverOffLevel = 0x94;

    private const int OffPartyLeader = 956628;
    private const int OffPlayTime = 1087700;

    // Flag de Hikari: >0 engaja Mythra no lugar de Pyra.
    private const int OffHikari = 1093261;

    private const ushort BladePyra = 1001;
    private const ushort BladeMythra = 1002;

    public static ParsedSaveInfo ParseFile(string filePath, bool portuguese = true, bool jpNames = false)
    {
        var fi = new FileInfo(filePath);
        if (!fi.Exists)
        {
            return Invalid(filePath, "Arquivo não encontrado");
        }

        byte[] data;
        try
        {
            data = File.ReadAllBytes(filePath);
        }
        catch (Exception ex)
        {
            return Invalid(filePath, ex.Message);
        }

        // The hash is taken before the format check, so torna and unknown files also get a
        // lowercase hex digest.
        var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var name = fi.Name;
        // Only the file name decides this, through a case-insensitive substring match; the file
        // contents are not checked.
        var isTorna = name.Contains("ira", StringComparison.OrdinalIgnoreCase);

        if (data.Length < Bf2MinSize || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4)) != Bf2Magic)
        {
            var kind = isTorna ? "torna" : "unknown";
            // IsValid is true only for torna-named files over 1024 bytes. All game fields are
            // zeroed, and the names are fixed placeholder strings.
            return new ParsedSaveInfo(
                filePath, name, data.Length, sha, fi.LastWriteTime,
                IsValid: isTorna && data.Length > 1024,
                Kind: kind,
                MapJumpId: 0,
                RegionName: isTorna ? (jpNames ? "Ira — O País Dourado" : "Torna — The Golden Country") : "Save desconhecido",
                LandmarkName: isTorna ? (jpNames ? "Progresso de Ira" : "Progresso de Torna") : name,
                LeaderName: isTorna ? "Lora" : "",
                LeaderLevel: 0,
                ActiveBladeName: isTorna ? (jpNames ? "Shin" : "Jin") : "",
                IsMythraActive: false,
                EngagedBlades: Array.Empty<string>(),
                PlayHours: 0,
                PlayMinutes: 0,
                PlaySeconds: 0,
                Gold: 0,
                PlayTimeFormatted: "--:--",
                SummaryLine: $"{data.Length / 1024:N0} KiB"
            );
        }

        var names = PresenceNames.Current;
        var gold = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(OffMoney, 4));
        var mapJump = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(OffMapJump, 4));
        var playTime = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(OffPlayTime, 4));
        // Play time is packed with hours above bit 12, minutes in bits 6-11 and seconds in bits
        // 0-5, so 13895 gives 3 h, 25 m and 7 s.
        var hours = (int)(playTime >> 12);
        var minutes = (int)((playTime >> 6) & 63);
        var seconds = (int)(playTime & 63);
        var hikari = data[OffHikari] != 0;

        var leaderId = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(OffPartyLeader, 2));
        // Ids outside 1..16 fall back to 1, so a zero or out-of-range leader field still selects a
        // driver.
        if (leaderId == 0 || leaderId > 16)
        {
            leaderId = 1;
        }

        var leaderLv = 0;
        var activeBlade = (ushort)0;
        var engaged = new List<string>();

        // Stops at the first slot whose id matches the leader. If none matches, the level stays 0,
        // the engaged list stays empty and the active blade stays 0.
        for (var i = 0; i < 16; i++)
        {
            var off = OffDrivers + i * DriverSize;
            if (off + DriverSize > data.Length)
            {
                break;
            }

            var rowId = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + DriverOffId, 2));
            if (rowId != leaderId)
            {
                continue;
            }

            leaderLv = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + DriverOffLevel, 2));
            var setIdx = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + DriverOffSetBlade, 2));
            var b0 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + DriverOffBlades, 2));
            var b1 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + DriverOffBlades + 2, 2));
            var b2 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + DriverOffBlades + 4, 2));
            var blades = new[] { b0, b1, b2 };

            foreach (var raw in blades)
            {
                if (raw == 0)
                {
                    continue;
                }

                // When the flag byte is set, blade 1001 is looked up as 1002. Names that come back
                // null or empty are left out of the engaged list.
                var effective = raw == BladePyra && hikari ? BladeMythra : raw;
                var bn = names.Blade(effective, portuguese, jpNames);
                if (!string.IsNullOrEmpty(bn))
                {
                    engaged.Add(bn);
                }
            }

            // The set index picks the active blade only when it is 0-2 and that slot is filled.
            // Otherwise the first filled slot is used, or 0 when all three are empty.
            if (setIdx < 3 && blades[setIdx] != 0)
            {
                activeBlade = blades[setIdx];
            }
            else
            {
                activeBlade = blades.FirstOrDefault(x => x != 0);
            }

            // The same substitution as in the engaged list is applied after selection, so it
            // covers the fallback path too.
            if (activeBlade == BladePyra && hikari)
            {
                activeBlade = BladeMythra;
            }

            break;
        }

        var region = names.Region(mapJump, portuguese, jpNames);
        var landmark = names.Landmark(mapJump, portuguese, jpNames);
        var leaderName = names.Driver(leaderId, portuguese, jpNames);
        // An active blade of 0 leaves the name empty, and the summary then drops the ampersand
        // part.
        var bladeName = activeBlade != 0 ? names.Blade(activeBlade, portuguese, jpNames) : "";
        // Seconds are left out and minutes are zero-padded, for example 3h 05m.
        var ptStr = $"{hours}h {minutes:D2}m";

        var summary = string.IsNullOrEmpty(bladeName)
            ? $"{leaderName} · Nv. {leaderLv} · {ptStr}"
            : $"{leaderName} & {bladeName} · Nv. {leaderLv} · {ptStr}";

        // IsMythraActive is true only when the flag byte is set and blade 1002 is active after
        // substitution.
        return new ParsedSaveInfo(
            filePath, name, data.Length, sha, fi.LastWriteTime,
            IsValid: true,
            Kind: "bf2",
            MapJumpId: mapJump,
            RegionName: region,
            LandmarkName: landmark,
            LeaderName: leaderName,
            LeaderLevel: leaderLv,
            ActiveBladeName: bladeName,
            IsMythraActive: hikari && activeBlade == BladeMythra,
            EngagedBlades: engaged.ToArray(),
            PlayHours: hours,
            PlayMinutes: minutes,
            PlaySeconds: seconds,
            Gold: gold,
            PlayTimeFormatted: ptStr,
            SummaryLine: summary
        );
    }

    private static ParsedSaveInfo Invalid(string path, string reason)
    {
        // A size of 0, an empty hash and DateTime.MinValue mark a file that was never read.
        return new ParsedSaveInfo(
            path, Path.GetFileName(path), 0, "", DateTime.MinValue, false, "unknown",
            0, "", reason, "", 0, "", false, Array.Empty<string>(), 0, 0, 0, 0, "--:--", reason);
    }
}
