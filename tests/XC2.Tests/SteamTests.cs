/*
 * Tests SteamIntegration against a fake Steam folder under the test root. It covers account
 * discovery from userdata and loginusers.vdf, and adding, updating and removing a shortcut in a
 * binary shortcuts.vdf that already holds another entry. It also covers copying artwork into the
 * grid folder and writing a desktop .url file.
 */
using System.Text;
using XC2.Core;

namespace XC2.Tests;

public class SteamTests
{
    private const string Name = "Xenoblade Chronicles 2 PC Edition";

    [Fact]
    public void AccountsAreFoundAndTheShortcutIsAddedUpdatedAndRemovedKeepingTheOtherEntry()
    {
        var steam = TestEnvironment.NewDir("steam");
        // The anonymous folder has no numeric id and is not expected among the accounts.
        foreach (var d in new[] { "userdata/1001/config", "userdata/2002/config", "userdata/anonymous", "config" })
            Directory.CreateDirectory(Path.Combine(steam, d));
        // The two 64-bit ids are 76561197960265728 plus 1001 and plus 2002; that is how each
        // persona is expected to pair with its userdata folder.
        File.WriteAllText(Path.Combine(steam, "config", "loginusers.vdf"), """
            "users"
            {
            	"76561197960266729" { "AccountName" "rex" "PersonaName" "Rex" }
            	"76561197960267730"
            	{
            		"AccountName"		"pyra"
            		"PersonaName"		"Pyra"
            	}
            }
            """);
        // An existing shortcut keyed 0: a map start, string and int32 fields, and a nested tags
        // map. End marks then close tags, the entry, the shortcuts map and the file.
        var other = Vdf(0, "shortcuts", 0, "0", 2, "appid", 1234, 1, "AppName", "Other Game", 1, "Exe", "\"C:\\other.exe\"",
            0, "tags", 1, "0", "favorite", 8, 8, 8, 8);
        var shortcuts = Path.Combine(steam, "userdata", "2002", "config", "shortcuts.vdf");
        File.WriteAllBytes(shortcuts, other);
        var art = TestEnvironment.NewDir("art");
        File.WriteAllBytes(Path.Combine(art, @"03_biblioteca\capa_600x900.png"), [1]);
        File.WriteAllBytes(Path.Combine(art, @"01_atalhos\png\xc2_cristal_256.png"), [2]);

        var accounts = SteamIntegration.DiscoverAccounts(steam);

        Assert.Equal([("1001", "Rex"), ("2002", "Pyra")], accounts.Select(a => (a.UserId, a.PersonaName)));
        var account = accounts[1];
        Assert.Equal(shortcuts, account.ShortcutsPath);

        var (appId, artCount) = SteamIntegration.AddOrUpdateShortcut(account.ShortcutsPath, account.GridDir,
            @"C:\XC2\Xenoblade2Launcher.exe", @"C:\XC2", @"C:\XC2\icon.ico", art, "", false);
        var added = File.ReadAllBytes(shortcuts);
        Assert.True(appId >= 0x80000000u);
        Assert.Equal(2, artCount);
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(account.GridDir, appId + "p.png")));
        Assert.Equal([2], File.ReadAllBytes(Path.Combine(account.GridDir, appId + "_icon.png")));
        // The new entry must go in before the last two end marks, leaving every earlier byte
        // intact. The pattern 0, '1', 0 is the new entry's key.
        Assert.Equal(other[..^2], added[..(other.Length - 2)]);
        Assert.Equal(1, Count(added, "\u00001\u0000"));
        Assert.Equal(1, Count(added, Name));

        // Updating with no icon or art keeps the app id, copies nothing and replaces the launch
        // options rather than adding a second entry.
        var again = SteamIntegration.AddOrUpdateShortcut(account.ShortcutsPath, account.GridDir,
            @"C:\XC2\Xenoblade2Launcher.exe", @"C:\XC2", null, null, "-windowed", false);
        var updated = File.ReadAllBytes(shortcuts);
        Assert.Equal((appId, 0), again);
        Assert.Equal(other[..^2], updated[..(other.Length - 2)]);
        Assert.Equal(1, Count(updated, Name));
        Assert.Equal(1, Count(updated, "-windowed"));

        Assert.True(SteamIntegration.RemoveShortcut(shortcuts, false));
        // Removal must restore the original bytes exactly, and a second removal finds nothing.
        Assert.Equal(other, File.ReadAllBytes(shortcuts));
        Assert.False(SteamIntegration.RemoveShortcut(shortcuts, false));
    }

    [Fact]
    public void TheDesktopShortcutPointsAtTheLauncherWithItsIcon()
    {
        var desktop = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "Desktop")).FullName;
        var exe = Path.Combine(TestEnvironment.NewDir("launcher"), "Xenoblade2Launcher.exe");

        // The test creates Desktop under the test root, where the .url file is expected.
        SteamIntegration.CreateDesktopShortcut(exe, "/icons/cristal.ico");

        var text = File.ReadAllText(Path.Combine(desktop, Name + ".url"));
        Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, text);
        Assert.StartsWith("URL=file:///", text.Split('\n')[1]);
        Assert.Contains("IconFile=/icons/cristal.ico", text);
    }

    /// <summary>Binary VDF bytes: a byte is a type or end mark, a string is written with its 0, an int as int32.</summary>
    private static byte[] Vdf(params object[] parts) => parts.SelectMany(p => p switch
    {
        string s => Encoding.UTF8.GetBytes(s + "\0"),
        int i when i > 8 => BitConverter.GetBytes(i),
        int b => [(byte)b],
        _ => throw new ArgumentException(),
    }).ToArray();

    private static int Count(byte[] data, string needle)
    {
        // Latin-1 maps each byte to one char, so any bytes decode and matches line up byte for
        // byte. Resuming at at + 1 also counts overlapping matches.
        var text = Encoding.Latin1.GetString(data);
        int n = 0;
        for (int at = text.IndexOf(needle); at >= 0; at = text.IndexOf(needle, at + 1)) n++;
        return n;
    }
}
