using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XC2.Tests;

/// <summary>Points every per-user folder (HOME, local app data, desktop) at a temp folder before any test runs.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing one root.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "xc2-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs as the assembly loads, so the per-user variables point under Root before any test reads
    /// them.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "AppData", "Local"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
