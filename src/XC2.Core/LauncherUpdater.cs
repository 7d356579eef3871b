using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace XC2.Core;

/// <summary>
/// Checks the launcher's GitHub releases and applies one (launcher, runtime files, AOT hints)
/// through a single UpdateFileTransaction.
/// </summary>
public static class LauncherUpdater
{
    private const string Owner = "norsavo";
    private const string Repo = "XC2Recomp";
    private const string LatestReleaseApiUrl = "https://api.github.com/repos/" + Owner + "/" + Repo + "/releases/latest";
    /// <summary>
    /// 512 * 1024 * 1024 = 536,870,912 bytes. This caps both the advertised size and the bytes
    /// actually received.
    /// </summary>
    private const long MaxDownloadBytes = 512L * 1024 * 1024;

    // Same client setup as UnburgerDownloader.
    private static readonly HttpClient Http = CreateHttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 5,
    }, disposeHandler: true);

    private static HttpClient CreateHttpClient(HttpMessageHandler handler, bool disposeHandler)
    {
        var client = new HttpClient(handler, disposeHandler) { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("XC2Recomp-Launcher/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    public static string CurrentVersion => typeof(LauncherUpdater).Assembly.GetName().Version!.ToString(3);

    public static string ReleasesPageUrl(string owner, string repo) => $"https://github.com/{owner}/{repo}/releases";

    /// <summary>Default: the official repo API. Optional override for tests (http loopback only).</summary>
    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken ct, string? apiUrlOverride = null, HttpMessageHandler? handler = null)
    {
        // Passing an override URL is the only way plain-http loopback asset URLs are accepted.
        // Otherwise assets must be https.
        bool allowLoopback = !string.IsNullOrWhiteSpace(apiUrlOverride);
        // The client does not dispose a handler passed in; it stays owned by the caller.
        using var customClient = handler != null ? CreateHttpClient(handler, disposeHandler: false) : null;
        var client = customClient ?? Http;

        var current = CurrentVersion;
        // The result starts as "no update", with latest equal to current. A failed HTTP status
        // returns this with Error set, while exceptions from the request itself propagate.
        var result = new UpdateCheckResult(current, current, "", false, "", "", ReleasesPageUrl(Owner, Repo),
            "", "", "", 0, "", DateTime.UtcNow);

        using var resp = await client.GetAsync(allowLoopback ? apiUrlOverride : LatestReleaseApiUrl, ct);
        if (!resp.IsSuccessStatusCode)
        {
            LauncherLog.Write($"updater: check failed: HTTP {(int)resp.StatusCode}");
            return result with
            {
                Error = resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests
                    ? "Limite de requisições da API do GitHub atingido no momento. Tente novamente mais tarde."
                    : $"Não foi possível consultar as releases do GitHub (HTTP {(int)resp.StatusCode})."
            };
        }

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        string Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

        string tag = Text(root, "tag_name");
        // "v1.10.0" becomes "1.10.0". Versions compare numerically, so 1.10.0 > 1.9.3. A tag that
        // does not parse leaves HasUpdate false.
        string latest = tag.TrimStart('v', 'V');
        result = result with
        {
            LatestVersion = latest,
            LatestTag = tag,
            HasUpdate = Version.TryParse(latest, out var v) && v > Version.Parse(current),
            ReleaseName = Text(root, "name"),
            ReleaseNotes = Text(root, "body"),
            ReleaseUrl = Uri.TryCreate(Text(root, "html_url"), UriKind.Absolute, out var html) ? html.ToString() : result.ReleaseUrl,
            PublishedAt = Text(root, "published_at"),
        };

        if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
        {
            foreach (var asset in assets.EnumerateArray())
            {
                string name = Text(asset, "name");
                // Assets without an absolute URL of an accepted scheme are skipped before any name
                // matching.
                if (!Uri.TryCreate(Text(asset, "browser_download_url"), UriKind.Absolute, out var url) ||
                    !(url.Scheme == Uri.UriSchemeHttps || (allowLoopback && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)))
                    continue;
                // The first .zip asset becomes the package, and the first SHA256SUMS.txt or
                // .sha256 asset becomes the checksum source. Later matches are ignored.
                if (result.AssetUrl == "" && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    result = result with
                    {
                        AssetName = name,
                        AssetUrl = url.ToString(),
                        AssetSizeBytes = asset.TryGetProperty("size", out var size) && size.TryGetInt64(out long s) ? s : 0,
                    };
                else if (result.ChecksumsUrl == "" && (name.Equals("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase) ||
                         name.EndsWith(".sha256", StringComparison.OrdinalIgnoreCase)))
                    result = result with { ChecksumsUrl = url.ToString(), ChecksumAssetName = name };
            }
        }
        return result;
    }

    public static async Task<UpdateApplyResult> DownloadAndApplyAsync(UpdateCheckResult release, string projectRoot,
        string installDir, string? processPath, Action<UpdateProgress> onProgress, CancellationToken ct,
        HttpMessageHandler? handler = null)
    {
        using var customClient = handler != null ? CreateHttpClient(handler, disposeHandler: false) : null;
        var client = customClient ?? Http;
        string tempZip = Path.Combine(Path.GetTempPath(), $"xc2_update_{Environment.ProcessId}_{Guid.NewGuid():N}.zip.tmp");
        string staging = tempZip + ".d";
        try
        {
            onProgress(new UpdateProgress("Verificando", 2, $"Baixando as somas de verificação de {release.LatestTag}..."));
            string? expected = null;
            if (release.ChecksumsUrl != "")
                foreach (var line in (await client.GetStringAsync(release.ChecksumsUrl, ct)).Split('\n'))
                {
                    // A null separator splits on whitespace. This accepts "hash  name" and "hash
                    // *name" (the '*' is trimmed), and also a line holding only the digest, as in
                    // a single-file .sha256.
                    var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 1 || (parts.Length == 2 && parts[1].TrimStart('*') == release.AssetName))
                    {
                        expected = parts[0];
                        break;
                    }
                }
            // Without both a published digest and a package URL the update is refused, before
            // anything is downloaded.
            if (expected == null || release.AssetUrl == "")
                throw new InvalidDataException($"A release {release.LatestTag} não lista o SHA-256 do pacote {release.AssetName}.");

            await DownloadAsync(client, release, tempZip, onProgress, ct);
            // Convert.ToHexString yields upper case, and published sums are often lower case,
            // hence the case-insensitive compare.
            await using (var zipStream = File.OpenRead(tempZip))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(zipStream, ct)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"O SHA-256 de {release.AssetName} não confere com o publicado. Atualização recusada.");

            onProgress(new UpdateProgress("Aplicando", 92, "Instalando os arquivos da atualização..."));
            // The transaction holds a mutex: create, commit and dispose it on one thread.
            var result = await Task.Run(() => Apply(release, tempZip, staging, projectRoot, installDir, processPath, ct), ct);
            LauncherLog.Write($"updater: applied {release.LatestTag} ({result.FilesUpdated} files, +{result.AddedHintsCount} hints, launcher={result.LauncherReplaced})");
            onProgress(new UpdateProgress("Concluído", 100, result.Summary, IsDone: true));
            return result;
        }
        finally
        {
            // The temp zip and staging folder are removed whether the update succeeded, failed or
            // was cancelled.
            try { File.Delete(tempZip); } catch { /* ignore */ }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { /* ignore */ }
        }
    }

    private static async Task DownloadAsync(HttpClient client, UpdateCheckResult release, string path,
        Action<UpdateProgress> onProgress, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering up to 512 MiB in
        // memory.
        using var resp = await client.GetAsync(release.AssetUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("Limite de download do GitHub atingido. Tente novamente mais tarde.");
        resp.EnsureSuccessStatusCode();
        // Without a Content-Length header, the size reported by the API is used. If that is 0 too,
        // progress switches to the indeterminate form below.
        long totalBytes = resp.Content.Headers.ContentLength ?? release.AssetSizeBytes;
        if (totalBytes > MaxDownloadBytes)
            throw new InvalidDataException($"Tamanho inesperado do pacote de atualização ({totalBytes:N0} B).");

        await using var net = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 17, useAsync: true);
        var buffer = new byte[65536];
        long received = 0, lastTick = Environment.TickCount64;
        int read;
        while ((read = await net.ReadAsync(buffer, ct)) > 0)
        {
            received += read;
            if (received > MaxDownloadBytes)
                throw new InvalidDataException("Download excedeu o limite máximo permitido para o pacote de atualização.");
            await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            // Progress fires at most every 100 ms. The download maps onto 5–90%: 64 MiB of 128
            // gives 5 + 0.5 × 85 = 47.5. An unknown total shows a fixed 45.
            if (Environment.TickCount64 - lastTick >= 100)
            {
                lastTick = Environment.TickCount64;
                onProgress(new UpdateProgress("Baixando", totalBytes > 0 ? 5 + (double)received / totalBytes * 85.0 : 45,
                    totalBytes > 0
                        ? $"Baixando {release.AssetName}… {received / 1048576.0:F2} / {totalBytes / 1048576.0:F2} MiB"
                        : $"Baixando {release.AssetName}… {received / 1048576.0:F2} MiB"));
            }
        }
    }

    private static UpdateApplyResult Apply(UpdateCheckResult release, string zipPath, string staging,
        string projectRoot, string installDir, string? processPath, CancellationToken ct)
    {
        var entries = new List<string>();
        using (var zip = ZipFile.OpenRead(zipPath))
            foreach (var entry in zip.Entries)
            {
                // Every entry is extracted to staging first, so nothing in installDir changes
                // until the transaction. Directory entries and empty normalized paths are skipped.
                var rel = ArhOverlayBuilder.ValidateAndNormalizeArchivePath(entry.FullName);
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || rel == "")
                    continue;
                var target = Path.Combine(staging, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Without overwrite, a second entry with the same path throws, and the update
                // stops before any file is copied.
                entry.ExtractToFile(target);
                entries.Add(rel);
            }

        var launcherName = string.IsNullOrEmpty(processPath) ? null : Path.GetFileName(processPath);
        bool launcherReplaced = false;
        int hintsAdded = 0, hintsTotal = 0;
        using (var tx = new UpdateFileTransaction(projectRoot))
        {
            foreach (var rel in entries)
            {
                var source = Path.Combine(staging, rel);
                // Only a top-level entry whose name equals the running executable's file name
                // replaces processPath. An entry of that name in a subfolder has a longer rel and
                // is copied normally.
                if (launcherName != null && rel.Equals(launcherName, StringComparison.OrdinalIgnoreCase))
                {
                    tx.Copy(source, processPath!, launcher: true);
                    launcherReplaced = true;
                }
                else if (rel.Equals("xenoblade2.hints", StringComparison.OrdinalIgnoreCase))
                {
                    var hintsPath = Path.Combine(installDir, "xenoblade2.hints");
                    // Hints are merged rather than replaced. Existing lines keep their order, and
                    // incoming non-blank lines are appended once each. Existing {a,b} plus
                    // incoming {b,c,c} adds c, for 3 in total.
                    var lines = File.Exists(hintsPath) ? File.ReadAllLines(hintsPath).ToList() : [];
                    var known = lines.ToHashSet();
                    var added = File.ReadAllLines(source).Where(l => !string.IsNullOrWhiteSpace(l) && known.Add(l)).ToList();
                    lines.AddRange(added);
                    hintsAdded = added.Count;
                    hintsTotal = lines.Count(l => !string.IsNullOrWhiteSpace(l));
                    // The hints file is rewritten only when at least one line is new.
                    if (added.Count > 0) tx.WriteHints(hintsPath, lines);
                }
                else
                {
                    tx.Copy(source, Path.Combine(installDir, rel));
                }
            }
            tx.Commit(ct);
        }

        var summary = $"Atualização {release.LatestTag} aplicada ({entries.Count} arquivos" +
                      (hintsAdded > 0 ? $", {hintsAdded} novos hints AOT)." : ").");
        return new UpdateApplyResult(true, release.LatestTag, entries.Count, hintsAdded, hintsTotal,
            launcherReplaced, launcherReplaced ? processPath! : "", summary);
    }

    public static void RecoverInterruptedUpdate(string root)
    {
        // Recovery consists only of constructing and disposing a transaction on root.
        using var _ = new UpdateFileTransaction(root);
    }

    public static void CleanupPreviousBinary(string? processPath)
    {
        // File.Delete does nothing when the .old file does not exist. Other failures, such as a
        // locked file, propagate.
        if (!string.IsNullOrEmpty(processPath))
            File.Delete(processPath + ".old");
    }

    public static void WaitForPreviousProcess(int pid, int timeoutMs)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id. A timeout
            // returns silently, the same as a normal exit.
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(timeoutMs);
        }
        catch (ArgumentException)
        {
            // already exited
        }
    }

    /// <summary>
    /// Files are compared by SHA-256. Only missing or differing files are copied, and removed
    /// counts existing files that were outdated and got overwritten. Returns (0, 0) when the bundle
    /// has no files.txt.
    /// </summary>
    public static (int removed, int copied) SyncBundledRuntimeIfOutdated(string projectRoot, string installDir,
        Func<string, Stream?> openBundled)
    {
        string[] files;
        using (var list = openBundled("files.txt"))
        {
            if (list == null) return (0, 0);
            // TrimEntries strips the '\r' from CRLF lists, and empty lines are dropped.
            files = new StreamReader(list).ReadToEnd().Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // A file listed in files.txt but missing from the bundle throws, which aborts the whole
        // sync.
        Stream Open(string rel) => openBundled(rel)
            ?? throw new FileNotFoundException("Arquivo ausente no runtime embutido: " + rel, rel);

        int removed = 0, copied = 0;
        using var tx = new UpdateFileTransaction(projectRoot);
        foreach (var rel in files)
        {
            var dest = Path.Combine(installDir, rel);
            if (File.Exists(dest))
            {
                byte[] bundled;
                using (var s = Open(rel)) bundled = SHA256.HashData(s);
                using (var s = File.OpenRead(dest))
                    if (SHA256.HashData(s).AsSpan().SequenceEqual(bundled)) continue;
                removed++;
            }
            // The factory defers opening the bundled stream to the transaction.
            tx.Copy(() => Open(rel), dest);
            copied++;
        }
        tx.Commit();
        if (copied > 0)
            LauncherLog.Write($"runtime-sync: {copied} files copied ({removed} outdated)");
        return (removed, copied);
    }
}
