/*
 * Checks that ReadLogTail returns the last lines joined by \n, or a placeholder for a missing
 * file, and that LauncherLog writes launcher.log in the folder given to Init.
 */
using XC2.Core;

namespace XC2.Tests;

public class LogTests
{
    [Fact]
    public void TheTailKeepsTheLastLinesAndTheLauncherLogLandsInItsFolder()
    {
        var dir = TestEnvironment.NewDir("logs");
        var game = Path.Combine(dir, "xenoblade2.log");
        File.WriteAllLines(game, Enumerable.Range(1, 10).Select(i => "line " + i));

        Assert.Equal("line 8\nline 9\nline 10", GameRunner.ReadLogTail(game, 3));
        Assert.Equal("(Arquivo ainda não gerado)", GameRunner.ReadLogTail(Path.Combine(dir, "none.log")));

        LauncherLog.Init(dir);
        // Init changes static state, so the finally resets it with null for the other tests.
        try
        {
            // Write prefixes the line, so only its ending is compared.
            LauncherLog.Write("test: hello");
            Assert.Equal(Path.Combine(dir, "launcher.log"), LauncherLog.LogPath);
            Assert.EndsWith(" test: hello", GameRunner.ReadLogTail(LauncherLog.LogPath, 1));
        }
        finally { LauncherLog.Init(null); }
    }
}
