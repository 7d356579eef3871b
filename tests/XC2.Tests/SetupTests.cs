/*
 * Exercises the native setup pipeline end to end against a NUP archive that WriteNup builds on
 * disk. Craft makes a two-package archive and a project folder whose runtime folder is filled from
 * the nearest stubs/runtime ancestor of the test binaries. InstallAsync runs the full pipeline for
 * the tests that start from an installed game. The tests check Inspect's verdict, the files and
 * progress frames that RunAsync produces, AOT recompilation against a hints file, and launching
 * through GameRunner.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using XC2.Core;

namespace XC2.Tests;

public class SetupTests
{
    /// <summary>
    /// Title id of the second package; the install is expected to turn it into one add-on file
    /// named by this id in 16 lowercase hex digits.
    /// </summary>
    private const ulong DlcTitleId = 0x0400e95004039001;

    /// <summary>
    /// One archive tree entry: Data is null for a folder. Index is its position in the dirs or
    /// files list, and NameOff is its byte offset in the shared string table.
    /// </summary>
    private sealed class Node(string name, byte[]? data = null)
    {
        public readonly string Name = name;
        public readonly byte[]? Data = data;
        public readonly List<Node> Kids = [];
        public int Index, NameOff;
    }

    /// <summary>An uncompressed NUP v1: 128-byte header, the file blobs, then the TOC
    /// (packages, dirs, files, children, strings) whose SHA-256 the header holds.</summary>
    private static void WriteNup(string path, params (ulong TitleId, (string Path, byte[] Data)[] Files)[] packages)
    {
        List<Node> dirs = [], files = [];
        var strings = new MemoryStream();
        // Each package gets its own root folder with an empty name. Path segments before the last
        // make or reuse folders, found by name, and the last segment becomes the file.
        var roots = packages.Select(p =>
        {
            var root = new Node("");
            foreach (var (rel, data) in p.Files)
            {
                var parts = rel.Split('/');
                var dir = root;
                foreach (var part in parts[..^1])
                {
                    var next = dir.Kids.Find(k => k.Name == part);
                    if (next == null) dir.Kids.Add(next = new Node(part));
                    dir = next;
                }
                dir.Kids.Add(new Node(parts[^1], data));
            }
            return root;
        }).ToList();
        // Pre-order walk, so a node gets its string offset and list index before its children. For
        // Craft's base package this gives folders root, romfs, exefs and control as 0 to 3, and
        // files bf2.arh, bf2.ard, main, subsdk1 and control.nacp as 0 to 4. The add-on then adds
        // folders 4 to 6 and file 5.
        void Walk(Node n)
        {
            n.NameOff = (int)strings.Length;
            strings.Write(Encoding.UTF8.GetBytes(n.Name));
            var list = n.Data == null ? dirs : files;
            n.Index = list.Count;
            list.Add(n);
            n.Kids.ForEach(Walk);
        }
        roots.ForEach(Walk);

        // Strings follow the 0x30-byte TOC header and the fixed records: 64 bytes per package, 24
        // per folder, 80 per file and 4 per child. For Craft's archive that is 48 + 128 + 168 +
        // 480 + 44 = 868.
        long strOff = 0x30 + packages.Length * 64 + dirs.Count * 24 + files.Count * 80 + dirs.Sum(d => d.Kids.Count) * 4;
        var ms = new MemoryStream();
        var toc = new BinaryWriter(ms);
        // These header fields take 4 + 4 + 5*8 = 48 bytes, the 0x30 in strOff, so the two must
        // change together.
        toc.Write("TOC\x01"u8);
        toc.Write(packages.Length);
        toc.Write((long)dirs.Count);
        toc.Write((long)files.Count);
        toc.Write(strOff);
        toc.Write(strings.Length);
        toc.Write(0L);
        for (int i = 0; i < packages.Length; i++)
        {
            toc.Write(packages[i].TitleId);
            toc.Write(roots[i].Index);
            toc.Write(new byte[52]);
        }
        // Each folder's children are a contiguous run of the child table starting at first. This
        // only lines up because the child table below walks dirs in the same order.
        int first = 0;
        foreach (var d in dirs)
        {
            toc.Write(d.NameOff);
            toc.Write(d.Name.Length);
            toc.Write(first);
            toc.Write(d.Kids.Count);
            toc.Write(0L);
            first += d.Kids.Count;
        }
        // Blobs follow the 128-byte header in files order, so each offset is 128 plus the sizes of
        // the files before it.
        long blob = 128;
        foreach (var f in files)
        {
            toc.Write(f.NameOff);
            toc.Write(f.Name.Length);
            toc.Write((long)f.Data!.Length);
            toc.Write(blob);
            toc.Write((long)f.Data.Length);
            toc.Write(SHA256.HashData(f.Data));
            toc.Write(new byte[16]); // compression 0 (stored) + padding
            blob += f.Data.Length;
        }
        // Folders and files share one index space: a file is dirs.Count plus its files index. With
        // 7 folders, the add-on's a.bin is 7 + 5 = 12.
        foreach (var k in dirs.SelectMany(d => d.Kids))
            toc.Write(k.Data == null ? k.Index : dirs.Count + k.Index);
        toc.Write(strings.ToArray());
        var tocBytes = ms.ToArray();

        // At 8 the header holds where the blobs end, which is also where the TOC starts. At 16 it
        // holds the TOC length and at 24 the TOC's SHA-256; all other bytes stay zero.
        var header = new byte[128];
        "NUP\x01"u8.CopyTo(header);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), blob);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(16), tocBytes.Length);
        SHA256.HashData(tocBytes).CopyTo(header, 24);
        using var fs = File.Create(path);
        fs.Write(header);
        foreach (var f in files) fs.Write(f.Data);
        fs.Write(tocBytes);
    }

    /// <summary>A NUP with a base package (title id given) and one DLC, a project root whose runtime/
    /// holds copies of the repository's stand-ins, and the (not yet created) target folder.</summary>
    private static (string Nup, string Root, string Target) Craft(ulong titleId = NupArchive.Xc2Switch2TitleId)
    {
        var dir = TestEnvironment.NewDir("setup");
        // The name sits at the start and the version at 0x3060; Inspect is expected to report that
        // version as DisplayVersion 3.0.1.
        var nacp = new byte[NupArchive.NacpSize];
        "Xenoblade Chronicles 2"u8.CopyTo(nacp);
        "3.0.1"u8.CopyTo(nacp.AsSpan(0x3060));
        var nup = Path.Combine(dir, "xc2.nup");
        // Only the first 20 of the 0x20 bytes are set; the first test looks for those 20 bytes in
        // the installed subsdk1.
        var buildId = new byte[0x20];
        buildId.AsSpan(0, 20).Fill(0xAB);
        WriteNup(nup,
            (titleId, [("romfs/bf2.arh", [1, 2, 3]), ("romfs/bf2.ard", new byte[5000]),
                ("exefs/main", "NSO0 main"u8.ToArray()), ("control/control.nacp", nacp),
                ("exefs/subsdk1", Subsdk1StubBuilder.BuildStubBytes(buildId, ["GetNGXResultAsString"]))]),
            (DlcTitleId, [("romfs/dlc/a.bin", [9, 9])]));

        // Climbs from the test binary folder until an ancestor holds stubs/runtime. If none does,
        // GetDirectoryName ends up returning null and Path.Combine throws.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "runtime")))
            stubs = Path.GetDirectoryName(stubs)!;
        var root = Path.Combine(dir, "project");
        Directory.CreateDirectory(Path.Combine(root, "runtime"));
        foreach (var f in Directory.GetFiles(Path.Combine(stubs, "stubs", "runtime")))
            File.Copy(f, Path.Combine(root, "runtime", Path.GetFileName(f)));
        return (nup, root, Path.Combine(dir, "games"));
    }

    /// <summary>
    /// Runs the full pipeline on a fresh craft with a no-op progress callback and no cancellation.
    /// </summary>
    private static async Task<(string Root, string Target)> InstallAsync()
    {
        var (nup, root, target) = Craft();
        await new NativeSetupPipeline().RunAsync(new SetupRequest(nup, target, root), _ => { }, default);
        return (root, target);
    }

    [Fact]
    public async Task ACraftedNupInspectsReadyAndInstallsAGameReadyToPlay()
    {
        var (nup, root, target) = Craft();
        var pipeline = new NativeSetupPipeline();

        // Inspect runs before anything is written, yet it must already see both packages, the NACP
        // version and the compiler.
        var pre = pipeline.Inspect(nup, target, root);
        Assert.True(pre.ReadyToRun, pre.BlockingReason);
        Assert.Equal(2, pre.Nup.PackageCount);
        Assert.Equal("3.0.1", pre.Nup.DisplayVersion);
        Assert.True(pre.HasCompilerExe);

        // A thread-safe queue, so frames can be added from any thread.
        var frames = new ConcurrentQueue<SetupProgress>();
        var result = await pipeline.RunAsync(new SetupRequest(nup, target, root), frames.Enqueue, default);

        var install = GameInstall.Inspect(target, root);
        Assert.True(install.IsReadyToPlay);
        Assert.True(install.HasNacp);
        Assert.Equal($"{DlcTitleId:x16}.romfs", Assert.Single(install.Addons).FileName);
        Assert.StartsWith("SNX AOT", File.ReadAllText(Path.Combine(target, "xenoblade2_code.dll")));
        Assert.False(File.Exists(Path.Combine(target, "snx_aot.exe")));
        // 5 is the base package's file count and 1 is the single add-on.
        Assert.Equal((true, 5, 1, true), (result.Success, result.BaseFilesExtracted, result.AddonsBuilt, result.AotCompiled));
        Assert.Contains(frames, f => f.StageIndex == 6 && f.LogLine?.StartsWith("snx_aot: wrote") == true);
        Assert.True(frames.Last().IsDone);

        // The subsdk1 stub keeps the build id note and its one export's `adr x0` finds the whole status string.
        var stub = File.ReadAllBytes(Path.Combine(target, "xenoblade2_data", "exefs", "subsdk1"));
        Assert.Equal(Enumerable.Repeat((byte)0xAB, 20), stub.AsSpan(0x1100 + 0x70, 20).ToArray());
        uint adr = BinaryPrimitives.ReadUInt32LittleEndian(stub.AsSpan(0x100 + 0x80, 4));
        // ARM64 adr decoding: immlo is bits 29-30 and immhi bits 5-23, and immhi<<2 | immlo is
        // added to the instruction's own offset. For immhi 0x10 and immlo 1 that is 0x41, so the
        // string starts at 0x1C1 and runs to the next zero byte.
        int str = 0x100 + 0x80 + (int)((adr >> 29 & 3) | (adr >> 5 & 0x7FFFF) << 2);
        Assert.Equal("NVSDK_NGX_HostBridge_Inactive", Encoding.ASCII.GetString(stub, str, Array.IndexOf(stub, (byte)0, str) - str));
    }

    [Fact]
    public async Task BlocksAForeignTitleIdAndAnInstallWithNoWayToGetNativeCode()
    {
        // A title id other than the expected one must block at Inspect, with the id in the reason.
        // RunAsync must then throw that same message before it creates the target folder.
        var (nup, root, target) = Craft(0x0100e95004038000);
        var pipeline = new NativeSetupPipeline();
        var pre = pipeline.Inspect(nup, target, root);
        Assert.False(pre.ReadyToRun);
        Assert.Contains("0100e95004038000", pre.BlockingReason);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => pipeline.RunAsync(new SetupRequest(nup, target, root), _ => { }, default));
        Assert.Equal(pre.BlockingReason, ex.Message);
        Assert.False(Directory.Exists(target));

        // Without the compiler only a bundled xenoblade2_code.dll makes the install possible; it is copied, not compiled.
        (nup, root, target) = Craft();
        File.Delete(Path.Combine(root, "runtime", "snx_aot.exe"));
        Assert.Contains("snx_aot.exe", pipeline.Inspect(nup, target, root).BlockingReason);
        File.WriteAllText(Path.Combine(root, "runtime", "xenoblade2_code.dll"), "bundled");
        var result = await pipeline.RunAsync(new SetupRequest(nup, target, root), _ => { }, default);
        Assert.False(result.AotCompiled);
        Assert.Equal("bundled", File.ReadAllText(Path.Combine(target, "xenoblade2_code.dll")));
    }

    [Fact]
    public async Task AotRecompileRewritesTheCodeDllAndAFailingCompilerIsAnError()
    {
        var (root, target) = await InstallAsync();
        // The expected dll text holds the SHA-256 of main's bytes followed directly by these
        // bytes, so a recompile that skipped the hints would give another hash.
        var hints = "0x7100001000\n"u8.ToArray();
        File.WriteAllBytes(Path.Combine(target, "xenoblade2.hints"), hints);
        var pipeline = new NativeSetupPipeline();
        var frames = new ConcurrentQueue<SetupProgress>();

        var result = await pipeline.RecompileAotOnlyAsync(target, root, frames.Enqueue, default);

        var main = File.ReadAllBytes(Path.Combine(target, "xenoblade2_data", "exefs", "main"));
        var expected = Convert.ToHexStringLower(SHA256.HashData([.. main, .. hints]));
        Assert.Contains("sha256 " + expected, File.ReadAllText(Path.Combine(target, "xenoblade2_code.dll")));
        Assert.True(result.AotCompiled);
        // A recompile on its own is reported as a single stage.
        Assert.All(frames, f => Assert.Equal(1, f.StageCount));

        // Rewriting the copied stand-in keeps its run bit.
        File.WriteAllText(Path.Combine(root, "runtime", "snx_aot.exe"), "#!/bin/sh\necho 'snx_aot: exefs corrompido' >&2\nexit 3\n");
        // The script writes to stderr and exits with 3; the exception message must carry that
        // stderr text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => pipeline.RecompileAotOnlyAsync(target, root, _ => { }, default));
        Assert.Contains("exefs corrompido", ex.Message);
    }

    [Fact]
    public async Task PlayStartsTheInstalledGameWithThePlanEnvAndReportsItsExit()
    {
        var (root, target) = await InstallAsync();
        var install = GameInstall.Inspect(target, root);
        var plan = GameRunner.BuildPlan(install, new LauncherConfig(), null);
        var runner = new GameRunner();
        // TrySetResult ignores any later Exited call. WaitAsync throws TimeoutException after 30
        // seconds instead of hanging the test.
        var exited = new TaskCompletionSource<int>();
        runner.Exited += (code, _) => exited.TrySetResult(code);

        runner.Launch(plan);

        Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // The launched program's log must show the size list from the plan's environment.
        Assert.Contains("SNX_VK_NATIVE_SIZES=3840x2160,3072x1728", File.ReadAllText(install.LogPath));
    }
}
