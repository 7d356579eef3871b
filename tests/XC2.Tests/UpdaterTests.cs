/*
 * Tests LauncherUpdater against FakeGitHub, which serves a release JSON, a zip and a checksums
 * file by exact URL. The tests cover telling a newer tag from the current one and checking the
 * zip's SHA-256 before any file changes. They also cover replacing files and merging hints while
 * keeping the old launcher, rolling back from a journal left mid-apply, and copying bundled
 * runtime files only when missing or different.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using XC2.Core;

namespace XC2.Tests;

public class UpdaterTests
{
    private const string Zip = "XC2Recomp-v0.2.9.zip";

    /// <summary>Serves a fake GitHub release: the API answer, the zip and the checksums, by URL.</summary>
    private sealed class FakeGitHub(Dictionary<string, byte[]> files, HttpStatusCode apiStatus = HttpStatusCode.OK) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            // Only the API URL gets apiStatus. A known URL under OK returns its bytes, an unknown
            // one gets 404, and a non-OK API status comes back with no body.
            var status = url.Contains("api.github.com") ? apiStatus : HttpStatusCode.OK;
            return Task.FromResult(files.TryGetValue(url, out var body) && status == HttpStatusCode.OK
                ? new HttpResponseMessage(status) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(status == HttpStatusCode.OK ? HttpStatusCode.NotFound : status));
        }
    }

    /// <summary>
    /// The checksums file is in sha256sum form: lowercase hash, two spaces, then the name. Passing
    /// sums replaces the hash, so a test can serve a wrong one.
    /// </summary>
    private static Dictionary<string, byte[]> Release(string tag, byte[] zip, string? sums = null) => new()
    {
        ["https://api.github.com/repos/norsavo/XC2Recomp/releases/latest"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            tag_name = tag, name = "Release " + tag, body = "notas", html_url = "https://github.com/norsavo/XC2Recomp/releases/tag/" + tag,
            published_at = "2025-01-02T03:04:05Z",
            assets = new object[]
            {
                new { name = "SHA256SUMS.txt", browser_download_url = "https://dl.test/SHA256SUMS.txt", size = 100 },
                new { name = Zip, browser_download_url = "https://dl.test/" + Zip, size = zip.Length },
            }
        })),
        ["https://dl.test/" + Zip] = zip,
        ["https://dl.test/SHA256SUMS.txt"] = Encoding.UTF8.GetBytes(
            (sums ?? Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant()) + "  " + Zip + "\n"),
    };

    private static byte[] BuildZip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // The archive is disposed before ToArray so its central directory gets written; leaveOpen
        // keeps the MemoryStream usable after that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write(text);
        return ms.ToArray();
    }

    [Fact]
    public async Task CheckFindsOnlyANewerReleaseAndReportsHttpFailuresAsError()
    {
        var zip = BuildZip(("a.txt", "a"));

        // v0.2.9 counts as newer than the running version, which the test expects to read 0.2.8;
        // v0.2.8 does not.
        var newer = await LauncherUpdater.CheckForUpdatesAsync(CancellationToken.None, handler: new FakeGitHub(Release("v0.2.9", zip)));
        Assert.True(newer.HasUpdate);
        Assert.Null(newer.Error);
        Assert.Equal(("0.2.8", "0.2.9", "v0.2.9"), (newer.CurrentVersion, newer.LatestVersion, newer.LatestTag));
        Assert.Equal(("https://dl.test/" + Zip, (long)zip.Length), (newer.AssetUrl, newer.AssetSizeBytes));
        Assert.Equal(("https://dl.test/SHA256SUMS.txt", "SHA256SUMS.txt"), (newer.ChecksumsUrl, newer.ChecksumAssetName));

        var same = await LauncherUpdater.CheckForUpdatesAsync(CancellationToken.None, handler: new FakeGitHub(Release("v0.2.8", zip)));
        Assert.False(same.HasUpdate);

        // A 403 from the API gives no update and a non-empty Error rather than an exception.
        var limited = await LauncherUpdater.CheckForUpdatesAsync(CancellationToken.None,
            handler: new FakeGitHub(Release("v0.2.9", zip), HttpStatusCode.Forbidden));
        Assert.False(limited.HasUpdate);
        Assert.False(string.IsNullOrWhiteSpace(limited.Error));
    }

    [Fact]
    public async Task ApplyRefusesABadChecksumThenReplacesFilesMergesHintsAndKeepsTheOldLauncher()
    {
        var root = TestEnvironment.NewDir("upd-root");
        var installDir = Path.Combine(root, "game");
        Directory.CreateDirectory(installDir);
        File.WriteAllText(Path.Combine(installDir, "xenoblade2_code.dll"), "old dll");
        File.WriteAllLines(Path.Combine(installDir, "xenoblade2.hints"), ["h1", "h2"]);
        var processPath = Path.Combine(TestEnvironment.NewDir("upd-bin"), "XC2Launcher.exe");
        File.WriteAllText(processPath, "old launcher");
        // The entries are the launcher, the dll, a file in a folder the install lacks, and hints
        // with one known line, two new ones and a blank line.
        var zip = BuildZip(("XC2Launcher.exe", "new launcher"), ("xenoblade2_code.dll", "new dll"),
            ("pc_ui/runtime.dat", "runtime"), ("xenoblade2.hints", "h2\nh3\n\nh4\n"));
        var progress = new List<UpdateProgress>();

        // The handler is built from zip's current value on each call, so reassigning zip below
        // changes what the next Apply serves.
        async Task<UpdateApplyResult> Apply(string? sums)
        {
            var handler = new FakeGitHub(Release("v0.2.9", zip, sums));
            var release = await LauncherUpdater.CheckForUpdatesAsync(CancellationToken.None, handler: handler);
            return await LauncherUpdater.DownloadAndApplyAsync(release, root, installDir, processPath, progress.Add, CancellationToken.None, handler);
        }

        // A checksum of 64 zeros must be refused before anything is written: the dll, the launcher
        // and the missing folder stay as they were.
        await Assert.ThrowsAsync<InvalidDataException>(() => Apply(new string('0', 64)));
        Assert.Equal("old dll", File.ReadAllText(Path.Combine(installDir, "xenoblade2_code.dll")));
        Assert.Equal("old launcher", File.ReadAllText(processPath));
        Assert.False(File.Exists(Path.Combine(installDir, "pc_ui", "runtime.dat")));

        var result = await Apply(null);

        Assert.True(result.Success);
        // 4 files are replaced; h3 and h4 are new and the blank line is dropped, giving 4 hints in
        // all.
        Assert.Equal(("v0.2.9", 4, 2, 4), (result.TargetTag, result.FilesUpdated, result.AddedHintsCount, result.TotalHintsCount));
        Assert.True(result.LauncherReplaced);
        Assert.Equal(processPath, result.NewLauncherPath);
        Assert.Equal("new dll", File.ReadAllText(Path.Combine(installDir, "xenoblade2_code.dll")));
        Assert.Equal("runtime", File.ReadAllText(Path.Combine(installDir, "pc_ui", "runtime.dat")));
        Assert.Equal(["h1", "h2", "h3", "h4"], File.ReadAllLines(Path.Combine(installDir, "xenoblade2.hints")));
        Assert.Equal("new launcher", File.ReadAllText(processPath));
        // The launcher is replaced at its own path, and the previous one is kept with .old
        // appended until CleanupPreviousBinary removes it. The journal is gone once the apply
        // ends.
        Assert.Equal("old launcher", File.ReadAllText(processPath + ".old"));
        Assert.False(File.Exists(Path.Combine(root, ".xc2-update.json")));
        Assert.True(progress.Last().IsDone);

        LauncherUpdater.CleanupPreviousBinary(processPath);
        Assert.False(File.Exists(processPath + ".old"));

        // A release whose hints are all known leaves the hints file untouched, so no new hints are reported.
        var hints = Path.Combine(installDir, "xenoblade2.hints");
        // Both files get the same time an hour back, so the hints file's time can be compared
        // exactly and is not newer than the dll.
        var hourAgo = DateTime.UtcNow.AddHours(-1);
        File.SetLastWriteTimeUtc(Path.Combine(installDir, "xenoblade2_code.dll"), hourAgo);
        File.SetLastWriteTimeUtc(hints, hourAgo);
        zip = BuildZip(("xenoblade2.hints", "h4\nh1\n"));
        Assert.Equal(0, (await Apply(null)).AddedHintsCount);
        Assert.Equal(hourAgo, File.GetLastWriteTimeUtc(hints));
        Assert.False(GameInstall.Inspect(installDir, root).HintsNewerThanAot);
    }

    [Fact]
    public void RecoverRollsBackAJournalLeftWhileApplying()
    {
        var root = TestEnvironment.NewDir("upd-recover");
        var id = Guid.NewGuid().ToString("N");
        // Mid-apply: the original dll is in its backup with the new one in place; a new file in a new folder is in place.
        var dll = Path.Combine(root, "xenoblade2_code.dll");
        File.WriteAllText(dll + ".xc2-" + id + ".bak", "old dll");
        File.WriteAllText(dll, "new dll");
        var newDir = Path.Combine(root, "pc_ui");
        var added = Path.Combine(newDir, "runtime.dat");
        Directory.CreateDirectory(newDir);
        File.WriteAllText(added, "runtime");
        // The journal uses these property names and the applying phase. HadOriginal decides
        // whether a backup is restored or the file deleted.
        File.WriteAllText(Path.Combine(root, ".xc2-update.json"), JsonSerializer.Serialize(new
        {
            Id = id,
            Phase = "applying",
            Files = new[]
            {
                new { Destination = dll, HadOriginal = true, Launcher = false },
                new { Destination = added, HadOriginal = false, Launcher = false },
            },
            NewDirectories = new[] { newDir },
        }));

        LauncherUpdater.RecoverInterruptedUpdate(root);

        Assert.Equal("old dll", File.ReadAllText(dll));
        Assert.False(Directory.Exists(newDir));
        // Recovery restores the backup and removes the added file, its new folder and the journal,
        // leaving only the dll.
        Assert.Equal(["xenoblade2_code.dll"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public void SyncCopiesOnlyMissingOrDifferentBundledFiles()
    {
        var root = TestEnvironment.NewDir("upd-sync");
        var bundle = new Dictionary<string, string>
        {
            ["files.txt"] = "same.dll\r\nsub/changed.dat\nmissing.txt\n",
            ["same.dll"] = "same",
            ["sub/changed.dat"] = "bundled",
            ["missing.txt"] = "missing",
        };
        // Returns a fresh stream on each call for a bundled name and null otherwise.
        Stream? Open(string f) => bundle.TryGetValue(f, out var t) ? new MemoryStream(Encoding.UTF8.GetBytes(t)) : null;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "same.dll"), "same");
        var sameTime = File.GetLastWriteTimeUtc(Path.Combine(root, "same.dll"));
        File.WriteAllText(Path.Combine(root, "sub", "changed.dat"), "outdated");

        // same.dll matches and keeps its write time, changed.dat differs and missing.txt is
        // absent; the call is expected to return (1, 2).
        Assert.Equal((1, 2), LauncherUpdater.SyncBundledRuntimeIfOutdated(root, root, Open));

        foreach (var f in new[] { "same.dll", "sub/changed.dat", "missing.txt" })
            Assert.Equal(bundle[f], File.ReadAllText(Path.Combine(root, f)));
        Assert.Equal(sameTime, File.GetLastWriteTimeUtc(Path.Combine(root, "same.dll")));
        // A second sync finds nothing to copy, and with no manifest at all nothing is done.
        Assert.Equal((0, 0), LauncherUpdater.SyncBundledRuntimeIfOutdated(root, root, Open));
        Assert.Equal((0, 0), LauncherUpdater.SyncBundledRuntimeIfOutdated(root, root, _ => null));
    }
}
