/*
 * Builds minimal valid saves in code and tests two things. First, SaveManager backups, restores
 * and exports in temporary folders. Restore snapshots the current save before overwriting it, and
 * adds no snapshot when the incoming save matches the active one. Second, SaveParser reads the
 * leader, blades and play time, or rejects a short file.
 */
using System.Buffers.Binary;
using XC2.Core;

namespace XC2.Tests;

public class SaveTests
{
    // A save with the magic and size SaveParser checks: Rex (driver 1) leads with Pyra engaged in slot 0.
    private static byte[] Save(uint gold, bool hikari = false)
    {
        var d = new byte[SaveParser.Bf2MinSize];
        BinaryPrimitives.WriteUInt32LittleEndian(d, SaveParser.Bf2Magic);
        // The parser reports the value at 0x10 as Gold, which tells the test's saves apart.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(0x10), gold);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(0x14), 77);
        // Play time packs hours from bit 12 up, minutes in bits 6 to 11 and seconds in the low 6
        // bits: 12, 34 and 56 read back as "12h 34m" with PlaySeconds 56.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(1087700), (12u << 12) | (34u << 6) | 56u);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(956628), 1);
        // Rows start at 0x3C and are 0x5A0 bytes apart, so this row begins at 0x5DC; the 25 at
        // +0x94 is the leader level the parser reports.
        var driver = 0x3C + 0x5A0; // second driver row
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(driver + 34), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(driver + 36), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(driver + 38), 1113);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(driver + 40), 1001);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(driver + 0x94), 25);
        // This byte picks Mythra (Hikari with jpNames) as the active blade instead of Pyra.
        d[1093261] = (byte)(hikari ? 1 : 0);
        return d;
    }

    [Fact]
    public void BackupRestoreWithAutoBackupAndExport()
    {
        var active = TestEnvironment.NewDir("save-user");
        var backups = TestEnvironment.NewDir("save-backups");
        var saveA = Save(gold: 1000);
        var saveB = Save(gold: 2000);
        File.WriteAllBytes(Path.Combine(active, "bf2savefile.sav"), saveA);
        // bf2option.sav travels with the main save into backups and exports.
        File.WriteAllBytes(Path.Combine(active, "bf2option.sav"), [1, 2, 3]);
        var manager = new SaveManager(active, TestEnvironment.NewDir("project"), backups);

        var backup = manager.CreateBackup("Antes do chefe");
        Assert.Equal("Antes do chefe", backup.Label);
        Assert.Equal(saveA, File.ReadAllBytes(backup.FilePath));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(backup.FilePath)!, "bf2option.sav")));

        var incoming = Path.Combine(TestEnvironment.NewDir("incoming"), "bf2savefile.sav");
        File.WriteAllBytes(incoming, saveB);
        // Restoring first backs up the active save under an auto label, so two snapshots exist
        // afterwards.
        var restored = manager.RestoreFromFile(incoming);
        Assert.Equal(2000u, restored.Gold);
        Assert.Equal(saveB, File.ReadAllBytes(Path.Combine(active, "bf2savefile.sav")));

        var overview = manager.Inspect();
        Assert.Equal(2000u, overview.ActiveMain!.Gold);
        Assert.Equal(2, overview.Snapshots.Length);
        var auto = Assert.Single(overview.Snapshots, s => s.Label == "Auto-backup antes da troca");
        Assert.Equal(saveA, File.ReadAllBytes(auto.FilePath));

        var export = manager.ExportActiveToFolder(Path.Combine(TestEnvironment.NewDir("export"), "xc2"));
        Assert.Equal(saveB, File.ReadAllBytes(Path.Combine(export, "bf2savefile.sav")));
        Assert.True(File.Exists(Path.Combine(export, "bf2option.sav")));

        // The same save again (here as its folder) leaves no new backup.
        manager.RestoreFromFile(export);
        Assert.Equal(2, Directory.GetDirectories(backups).Length);

        var bad = Path.Combine(TestEnvironment.NewDir("bad"), "bf2savefile.sav");
        // 4096 zero bytes lack the magic and the minimum size, so the restore is refused and the
        // active save stays untouched.
        File.WriteAllBytes(bad, new byte[4096]);
        Assert.Throws<InvalidDataException>(() => manager.RestoreFromFile(bad));
        Assert.Equal(saveB, File.ReadAllBytes(Path.Combine(active, "bf2savefile.sav")));
    }

    [Fact]
    public void ParserReadsLeaderSetBladeAndPlayTimeAndSwapsPyraForMythra()
    {
        var path = Path.Combine(TestEnvironment.NewDir("parse"), "bf2savefile.sav");
        File.WriteAllBytes(path, Save(gold: 5, hikari: true));

        var info = SaveParser.ParseFile(path);
        Assert.True(info.IsValid);
        Assert.Equal(("Rex", 25, "Mythra", true, "12h 34m", 56), (info.LeaderName, info.LeaderLevel, info.ActiveBladeName, info.IsMythraActive, info.PlayTimeFormatted, info.PlaySeconds));
        Assert.Equal(new[] { "MOMO", "Mythra" }, info.EngagedBlades);
        Assert.Equal("Rex & Mythra · Nv. 25 · 12h 34m", info.SummaryLine);
        Assert.Equal("Hikari", SaveParser.ParseFile(path, jpNames: true).ActiveBladeName);

        // Dropping the last byte puts the file under Bf2MinSize, which makes it invalid.
        File.WriteAllBytes(path, Save(gold: 5)[..^1]);
        Assert.False(SaveParser.ParseFile(path).IsValid);
    }
}
