/*
 * Downloads a Switch 2 package from a GitHub release and turns it into a local overlay for an
 * installed game. DownloadAndInstallLatestAsync first checks that the game is closed and the base
 * bf2.arh/bf2.ard exist. It then asks the releases API for the latest release and uses
 * ParseLatestSwitch2Asset to pick a zip asset. It streams that asset to a temporary file under a
 * size cap and hands the opened archive to ArhOverlayBuilder. Progress runs from 2 to 100 through
 * the onProgress callback, and the temporary zip is removed however the run ends.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace XC2.Core;

/// <summary>
/// Downloads the latest Switch 2 archive from the official Xenoblade-2-Unburger repository,
/// then converts BDAT files into the game's ARH/ARD pack layout.
/// </summary>
public static class UnburgerDownloader
{
    public const string OfficialRepoSlug = "example-user/Xenoblade-2-Unburger";
    public const string OfficialRepoUrl = "https://github.com/example-user/Xenoblade-2-Unburger";
    public const string LatestReleaseApiUrl =
        "https://api.github.com/repos/" + OfficialRepoSlug + "/releases/latest";

    /// <summary>
    /// Hard cap of 100 MiB (104,857,600 bytes), checked against both the declared length and the
    /// bytes actually received.
    /// </summary>
    private const long MaxDownloadBytes = 100L * 1024 * 1024;

    /// <summary>
    /// One client shared by every call that does not pass a handler override, so its default
    /// headers and timeout apply to both the API request and the download.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        // Up to five redirects are followed automatically for either request.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(5),
        };
        // The GitHub REST API rejects requests without a User-Agent, and the Accept value asks for
        // its JSON media type.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("XC2Recomp-Launcher/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    /// <summary>Default: official repo API. Optional override for tests (http loopback only).</summary>
    public static async Task<UnburgerInstallResult> DownloadAndInstallLatestAsync(
        InstallStatus install,
        Action<UnburgerProgress>? onProgress,
        CancellationToken ct,
        string? apiUrlOverride = null,
        HttpMessageHandler? httpHandlerOverride = null)
    {
        // Installing while the game runs is refused before any network traffic.
        if (GameRunner.IsGameRunning())
            throw new InvalidOperationException(
                "Feche o jogo antes de baixar ou instalar o Xenoblade 2 Unburger.");

        // Switch 2 packs rebuild BDAT into ARH/ARD; require the base romfs archives to be present.
        string baseArh = Path.Combine(install.RomfsDir, "bf2.arh");
        string baseArd = Path.Combine(install.RomfsDir, "bf2.ard");
        // Both archives must exist on disk even when HasRomfs is true, because the overlay is
        // built against them.
        if (!install.HasRomfs || !File.Exists(baseArh) || !File.Exists(baseArd))
            throw new InvalidOperationException(
                "Instale o arquivo .nup da Switch 2 Edition 3.0.1 primeiro.");

        // A URL override also unlocks plain-http loopback download links in
        // ParseLatestSwitch2Asset; without an override only https links are accepted.
        bool allowLoopback = !string.IsNullOrWhiteSpace(apiUrlOverride);
        string apiUrl = string.IsNullOrWhiteSpace(apiUrlOverride)
            ? LatestReleaseApiUrl
            : apiUrlOverride;

        // The injected handler belongs to the caller, so disposeHandler is false and disposing
        // this client leaves the handler usable.
        using var customClient = httpHandlerOverride != null
            ? new HttpClient(httpHandlerOverride, disposeHandler: false)
                {
                    Timeout = TimeSpan.FromMinutes(5),
                }
            : null;

        if (customClient != null)
        {
            // A new client has no defaults, so the shared client's headers are repeated here to
            // keep override runs behaving like real ones.
            customClient.DefaultRequestHeaders.UserAgent.ParseAdd("XC2Recomp-Launcher/1.0");
            customClient.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        }

        var client = customClient ?? Http;

        onProgress?.Invoke(new UnburgerProgress(
            "Consultando GitHub", 2, $"Consultando a release mais recente em {OfficialRepoSlug}...",
            false, false));

        using var apiReq = new HttpRequestMessage(HttpMethod.Get, apiUrl);
        using var apiResp = await client.SendAsync(apiReq, ct);
        // Rate-limit statuses are turned into a manual-download message before
        // EnsureSuccessStatusCode would raise a generic HTTP error.
        if (apiResp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException(
                "Limite de requisições da API do GitHub atingido no momento. Baixe o arquivo Switch2 .zip manualmente em github.com/example-user/Xenoblade-2-Unburger/releases e arraste para a janela.");

        apiResp.EnsureSuccessStatusCode();

        var (tagName, releaseUrl, assetName, downloadUrl, declaredSize) =
            ParseLatestSwitch2Asset(await apiResp.Content.ReadAsStringAsync(ct), allowLoopback);

        // Process id plus a GUID keeps concurrent runs, in one process or several, from writing to
        // the same temp file.
        string tempZip = Path.Combine(
            Path.GetTempPath(),
            $"xc2_unburger_{Environment.ProcessId}_{Guid.NewGuid():N}.zip.tmp");

        try
        {
            onProgress?.Invoke(new UnburgerProgress(
                "Baixando Unburger (Switch 2)",
                6,
                $"Baixando {assetName} ({tagName})...",
                false, false));

            using var dlReq = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            // ResponseHeadersRead returns before the body is buffered, so the size cap can stop an
            // oversized download while it is still streaming.
            using var dlResp = await client.SendAsync(dlReq, HttpCompletionOption.ResponseHeadersRead, ct);

            if (dlResp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
                throw new InvalidOperationException(
                    "Limite de download do GitHub atingido. Baixe o Switch2 .zip pelo navegador e arraste para a aba Mods.");

            dlResp.EnsureSuccessStatusCode();

            // Falls back to the size the API reported when the response has no Content-Length;
            // both may be 0, meaning unknown.
            long totalBytes = dlResp.Content.Headers.ContentLength ?? declaredSize;
            // This early check only covers a declared size; the loop below still enforces the cap,
            // since the header may be missing or wrong.
            if (totalBytes > MaxDownloadBytes)
                throw new InvalidDataException(
                    $"Tamanho inesperado do arquivo Unburger ({totalBytes:N0} B).");

            await using (var net = await dlResp.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(
                             tempZip, FileMode.Create, FileAccess.Write, FileShare.None,
                             bufferSize: 1 << 17, useAsync: true))
            {
                var buffer = new byte[65536];
                long received = 0;
                long lastTick = Environment.TickCount64;
                int read;
                while ((read = await net.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    received += read;
                    // The check comes before the write, so the temp file never holds more than the
                    // cap.
                    if (received > MaxDownloadBytes)
                        throw new InvalidDataException("Download excedeu o limite máximo permitido para o pacote Unburger.");

                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);

                    long now = Environment.TickCount64;
                    // Progress is reported at most about every 100 ms so a fast stream does not
                    // flood the callback.
                    if (now - lastTick >= 100)
                    {
                        lastTick = now;
                        // The download spans 6–60%; for example, 25 MiB of 50 MiB gives 6 + 0.5 ×
                        // 54 = 33. With an unknown total it stays at a fixed 32.
                        double percent = totalBytes > 0 ? 6 + (double)received / totalBytes * 54.0 : 32;
                        string status = totalBytes > 0
                            ? $"Baixando {assetName}… " +
                              $"{received / 1048576.0:F2} / {totalBytes / 1048576.0:F2} MiB"
                            : $"Baixando {assetName}… {received / 1048576.0:F2} MiB";
                        onProgress?.Invoke(new UnburgerProgress(
                            "Baixando Unburger (Switch 2)", percent, status, false, false));
                    }
                }
            }

            onProgress?.Invoke(new UnburgerProgress(
                "Construindo overlay local",
                62,
                "Convertendo arquivos BDAT (" + tagName + ") preservando bf2.ard original...",
                false, false));

            // The zip reading and building are synchronous, so they run on the thread pool. The
            // token passed to Task.Run only stops a task that has not started; ct is also passed
            // to BuildFromZip.
            var buildResult = await Task.Run(() =>
            {
                // The file streams are closed before this point, so the zip is complete when it is
                // reopened for reading.
                using var archive = ZipFile.OpenRead(tempZip);
                var spec = ArhOverlayBuilder.DetectFromZip(archive, assetName)
                    ?? throw new InvalidDataException(
                           $"O arquivo {assetName} não contém o layout Switch 2 esperado (romfs/ub/*.bdat).");

                return ArhOverlayBuilder.BuildFromZip(
                    install,
                    archive,
                    spec,
                    overrideVersion: tagName,
                    overrideSourceUrl: releaseUrl,
                    onProgress: (frac, msg) =>
                    {
                        // Builder progress from 0 to 1 is clamped and mapped onto 62–98%; for
                        // example, 0.5 becomes 62 + 18 = 80.
                        double mapped = 62 + Math.Clamp(frac, 0, 1) * 36.0;
                        onProgress?.Invoke(new UnburgerProgress(
                            "Construindo overlay local", mapped, msg, false, false));
                    },
                    ct: ct);
            }, ct);

            LauncherLog.Write(
                $"unburger: installed {buildResult.PackId} {tagName} " +
                $"({buildResult.ReplacedFiles} files, {buildResult.AppendSizeBytes:N0} B append, " +
                $"pc_menu={buildResult.PreservesPcMenu})");

            string menuNote = buildResult.PreservesPcMenu
                ? " · Menu PC preservado"
                : "";
            string detail =
                $"{buildResult.DisplayName} ({tagName}) pronto " +
                $"({buildResult.ReplacedFiles:N0} BDATs{menuNote}).";

            onProgress?.Invoke(new UnburgerProgress("Concluído", 100, detail, true, false));

            return new UnburgerInstallResult(
                true,
                buildResult.PackId,
                buildResult.DisplayName,
                tagName,
                buildResult.ReplacedFiles,
                buildResult.AppendSizeBytes,
                buildResult.PreservesPcMenu,
                releaseUrl);
        }
        finally
        {
            // Runs on success, failure and cancellation, so the temp zip is never left behind.
            TryDeleteFile(tempZip);
        }
    }

    private static (string TagName, string ReleaseUrl, string AssetName, string DownloadUrl, long Size)
        ParseLatestSwitch2Asset(string json, bool allowLoopback)
    {
        // Returns the first asset that passes every filter; asset order in the JSON decides which
        // one wins when several qualify.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A missing or null tag_name becomes "latest", and that value flows into messages and the
        // stored version.
        string tagName = root.TryGetProperty("tag_name", out var tagEl)
            ? tagEl.GetString() ?? "latest"
            : "latest";

        // A missing or non-absolute html_url falls back to the repository's releases page.
        string releaseUrl = root.TryGetProperty("html_url", out var htmlEl) &&
                             Uri.TryCreate(htmlEl.GetString(), UriKind.Absolute, out var htmlUri)
            ? htmlUri.ToString()
            : "https://github.com/" + OfficialRepoSlug + "/releases";

        if (!root.TryGetProperty("assets", out var assets) ||
            assets.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("A release do GitHub não retornou lista de arquivos.");

        foreach (var asset in assets.EnumerateArray())
        {
            string name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            // The name must contain "Switch2" and end in ".zip", both ignoring case;
            // "Pack-switch2-v1.ZIP" matches, while "Pack-Switch2.7z" and "Pack.zip" are skipped.
            if (!name.Contains("Switch2", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                continue;

            string dl = asset.TryGetProperty("browser_download_url", out var dlEl)
                ? dlEl.GetString() ?? ""
                : "";

            if (!Uri.TryCreate(dl, UriKind.Absolute, out var dlUri))
                continue;

            // Only https is accepted, or http to a loopback host when a test override is active.
            bool safeScheme = dlUri.Scheme == Uri.UriSchemeHttps ||
                               (allowLoopback && dlUri.Scheme == Uri.UriSchemeHttp && dlUri.IsLoopback);
            if (!safeScheme)
                continue;

            // A missing or non-integer size yields 0, which the caller treats as an unknown
            // length.
            long size = asset.TryGetProperty("size", out var sizeEl) && sizeEl.TryGetInt64(out long s)
                ? s
                : 0;

            return (tagName, releaseUrl, name, dlUri.ToString(), size);
        }

        throw new InvalidDataException(
            $"Nenhum pacote Switch 2 (.zip) encontrado na release {tagName} de {OfficialRepoSlug}.");
    }

    /// <summary>
    /// Errors are swallowed so cleanup in a finally block cannot replace the exception that is
    /// already propagating.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }
}
