using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace XC2.Core;

/// <summary>One progress tick of the NVIDIA DLSS side-load.</summary>
public sealed record DlssProgress(
    string Stage,
    double Percent,
    string Detail,
    bool IsDone = false,
    bool IsError = false);

/// <summary>Result of installing the NVIDIA DLSS library into the game directory.</summary>
public sealed record DlssInstallResult(
    bool Success,
    string DllPath,
    string Version,
    string SignerSubject,
    long SizeBytes);

/// <summary>
/// Downloads, imports, verifies and installs the official NVIDIA DLSS Super Resolution
/// shared library (nvngx_dlss.dll) from the official NVIDIA GitHub repository
/// (https://github.com/NVIDIA/DLSS, branch main, lib/Windows_x86_64/rel/nvngx_dlss.dll).
/// <para>
/// The library is not bundled inside XC2 Recomp; it is fetched from the upstream NVIDIA
/// repository at download time. Before installation the file is validated for:
/// </para>
/// <list type="bullet">
///   <item><description>A non-trivial PE image (MZ header, PE signature, AMD64 machine type).</description></item>
///   <item><description>A valid WinTrust Authenticode signature whose signing certificate
///       subject names NVIDIA Corporation.</description></item>
///   <item><description>A parsed ProductVersion / FileVersion string.</description></item>
/// </list>
/// <para>The library is placed beside the game executable so nvngx_dlss.dll resolves on the
/// native Windows loader search path (same directory as the launched .exe).</para>
/// </summary>
public static class DlssDownloader
{
    public const string OfficialDownloadUrl =
        "https://raw.githubusercontent.com/NVIDIA/DLSS/main/lib/Windows_x86_64/rel/nvngx_dlss.dll";

    public const string OfficialRepoUrl = "https://github.com/NVIDIA/DLSS";

    /// <summary>
    /// A single shared client is used for every download rather than one per call.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("XC2Recomp-Launcher/1.0");
        return client;
    }

    /// <summary>Reads the dotted FileVersion / ProductVersion of the installed nvngx_dlss.dll, or null if absent.</summary>
    public static string? GetInstalledVersion(string installDir)
    {
        try
        {
            var dll = Path.Combine(installDir, "nvngx_dlss.dll");
            if (!File.Exists(dll)) return null;
            var v = FileVersionInfo.GetVersionInfo(dll);
            var raw = (v.FileVersion ?? v.ProductVersion ?? "").Trim();
            // A present file without version data still returns a non-null marker, so callers
            // treat it as installed.
            if (string.IsNullOrEmpty(raw)) return "instalado";
            var parts = raw.Split(new[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .ToList();
            while (parts.Count > 3 && parts[^1] == "0") parts.RemoveAt(parts.Count - 1);
            return string.Join('.', parts);
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------------
    // WinTrust P/Invoke: verify the Authenticode signature of the downloaded file.
    // ---------------------------------------------------------------------

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Field order and sequential layout must match the native structure. cbStruct is set to the
    /// marshalled size so WinTrust can tell which layout it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2 ({00AAC56B-CD44-11D0-8CC2-00C04FC295EE}).</summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Verifies Authenticode trust using the native WinTrust API (wintrust.dll).
    /// Returns the WinVerifyTrust result code (0 when the signature is trusted).
    /// </summary>
    private static int VerifyAuthenticodeTrust(string filePath)
    {
        var wide = Marshal.StringToCoTaskMemUni(filePath);
        var fileInfoPtr = IntPtr.Zero;
        try
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = wide,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero,
            };
            // WINTRUST_DATA refers to the file info only through a pointer, so the struct is
            // copied to unmanaged memory. That memory, and the path string, must stay allocated
            // through both WinVerifyTrust calls, which is why they are freed only in finally.
            fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // No UI is shown and no revocation lookups are made, so verification runs without a
            // window handle and without network access for revocation.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwStateAction = 1, // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00001000 | 0x00000010, // WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE
            };

            var action = WinTrustActionGenericVerifyV2;

            // Verify, then close the state data held by WinTrust.
            var rc = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The close call must reuse the same data, because WinTrust stored its state handle in
            // hWVTStateData during the verify call. Capturing rc first keeps the close call's
            // result from replacing the verification result.
            data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return rc;
        }
        finally
        {
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfoPtr);
            if (wide != IntPtr.Zero) Marshal.FreeCoTaskMem(wide);
        }
    }

    /// <summary>
    /// Downloads the official NVIDIA DLSS DLL from the official NVIDIA GitHub repository,
    /// validates Authenticode trust and header integrity, then installs it into
    /// <paramref name="installDir"/> (beside the game executable).
    /// </summary>
    public static async Task<DlssInstallResult> DownloadOfficialAsync(
        string installDir,
        Action<DlssProgress>? onProgress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(installDir);
        var destPath = Path.Combine(installDir, "nvngx_dlss.dll");
        // The process id in the temp name keeps two launcher processes from writing the same file.
        // The download never goes straight to destPath, so an unverified file is never left under
        // the loaded name.
        var tmpPath = destPath + $".dl.{Environment.ProcessId}.tmp";

        try
        {
            onProgress?.Invoke(new DlssProgress(
                "Conectando à NVIDIA", 2,
                "Conectando ao repositório oficial github.com/NVIDIA/DLSS...", false, false));

            using var req = new HttpRequestMessage(HttpMethod.Get, OfficialDownloadUrl);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            var total = resp.Content.Headers.ContentLength ?? 0;
            // A missing Content-Length yields 0 and skips this early check. The same
            // 5,000,000-byte floor is enforced again in VerifyNvidiaDll.
            if (total > 0 && total < 5_000_000)
                throw new InvalidDataException(
                    $"Tamanho inesperado do binário NVIDIA DLSS ({total:N0} B).");

            // The using block closes the temp file before verification and the move. Both need it
            // closed and fully flushed.
            await using (var net = await resp.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write,
                FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                long lastTick = Environment.TickCount64;
                while (true)
                {
                    var read = await net.ReadAsync(buffer, ct);
                    if (read <= 0) break;
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;

                    var tick = Environment.TickCount64;
                    // Progress is reported at most once every 120 ms, so the last chunks may
                    // produce no tick before the verification stage.
                    if (tick - lastTick >= 120)
                    {
                        lastTick = tick;
                        // The download maps to 5–90 %. For example, 10 of 20 MiB gives 5 + 0.5 ×
                        // 85 = 47.5. With an unknown length it stays at 45. Verification then
                        // reports 93 and completion reports 100.
                        var pct = total > 0 ? 5 + received / (double)total * 85 : 45;
                        var mbR = received / 1048576.0;
                        var mbT = total > 0 ? total / 1048576.0 : 0;
                        var detail = total > 0
                            ? $"Baixando nvngx_dlss.dll oficial… {mbR:F1} / {mbT:F1} MiB"
                            : $"Baixando nvngx_dlss.dll oficial… {mbR:F1} MiB";
                        onProgress?.Invoke(new DlssProgress("Baixando NVIDIA DLSS", pct, detail, false, false));
                    }
                }
            }

            onProgress?.Invoke(new DlssProgress("Verificando assinatura NVIDIA", 93,
                "Validando assinatura digital Authenticode (NVIDIA Corporation)...", false, false));

            // Verification does blocking file reads and native calls, so it runs off the caller's
            // thread.
            var (version, subject, size) = await Task.Run(() => VerifyNvidiaDll(tmpPath), ct);

            // The move happens only after VerifyNvidiaDll returns without throwing. overwrite
            // replaces any previously installed copy.
            File.Move(tmpPath, destPath, overwrite: true);
            LauncherLog.Write(
                $"dlss: installed official nvngx_dlss.dll v{version} ({size:N0} B) signed by '{subject}'");
            var final = $"NVIDIA DLSS v{version} instalado e verificado ({size / 1048576.0:F1} MiB).";
            onProgress?.Invoke(new DlssProgress("Concluído", 100, final, true, false));
            return new DlssInstallResult(true, destPath, version, subject, size);
        }
        catch
        {
            // This runs on any failure, including cancellation, HTTP errors and a rejected
            // signature. The exception is rethrown after cleanup.
            TryDelete(tmpPath);
            throw;
        }
    }

    /// <summary>
    /// Imports a local nvngx_dlss.dll file (must be Authenticode signed by NVIDIA Corporation),
    /// verifies it, and installs it beside the game.
    /// </summary>
    public static DlssInstallResult InstallFromLocalFile(string sourcePath, string installDir)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("Arquivo nvngx_dlss.dll não encontrado.", sourcePath);

        // Verification comes before any change to installDir, so a rejected file leaves the
        // existing install untouched.
        var (version, subject, size) = VerifyNvidiaDll(sourcePath);

        Directory.CreateDirectory(installDir);
        var destPath = Path.Combine(installDir, "nvngx_dlss.dll");
        // When the user picks the already-installed file, nothing is copied. The path comparison
        // ignores case, as Windows paths do.
        if (!Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
        {
            // Copying to a temp file and then moving it means destPath is never left half-written
            // if the copy fails.
            var tmp = destPath + $".copy.{Environment.ProcessId}.tmp";
            try
            {
                File.Copy(sourcePath, tmp, overwrite: true);
                File.Move(tmp, destPath, overwrite: true);
            }
            catch
            {
                TryDelete(tmp);
                throw;
            }
        }

        LauncherLog.Write(
            $"dlss: imported local nvngx_dlss.dll v{version} ({size:N0} B) signed by '{subject}'");
        return new DlssInstallResult(true, destPath, version, subject, size);
    }

    /// <summary>
    /// Verifies a given nvngx_dlss.dll file: header integrity (MZ, PE signature, AMD64),
    /// Authenticode trust (WinTrust validation), and a NVIDIA Corporation publisher
    /// subject on the code-signing certificate. Used by both the remote downloader and
    /// the local-import path.
    /// Returns (version, signerSubject, sizeBytes).
    /// </summary>
    public static (string version, string signerSubject, long sizeBytes)
        VerifyNvidiaDll(string filePath)
    {
        var fi = new FileInfo(filePath);
        if (!fi.Exists || fi.Length < 5_000_000)
            throw new InvalidDataException("O arquivo não parece ser uma biblioteca nvngx_dlss.dll válida.");

        // Header integrity: MZ header, PE signature, COFF machine 0x8664 (AMD64).
        using (var stream = File.OpenRead(filePath))
        {
            Span<byte> header = stackalloc byte[64];
            if (stream.Read(header) < 64 || header[0] != 'M' || header[1] != 'Z')
                throw new InvalidDataException("Cabeçalho PE (MZ) inválido.");
            var peOffset = BitConverter.ToInt32(header.Slice(0x3C, 4));
            // The offset must point past the 64-byte DOS header just read. It must also leave room
            // for the 4-byte "PE\0\0" signature plus the 2-byte machine field. Negative values
            // from a corrupt header fail the first test.
            if (peOffset < 64 || peOffset + 6 > fi.Length)
                throw new InvalidDataException("Offset PE inválido.");
            stream.Seek(peOffset, SeekOrigin.Begin);
            Span<byte> sig = stackalloc byte[6];
            if (stream.Read(sig) < 6 || sig[0] != 'P' || sig[1] != 'E' || sig[2] != 0 || sig[3] != 0)
                throw new InvalidDataException("Assinatura PE inválida.");
            // The machine field immediately follows the signature and is little-endian. 0x8664 is
            // the x86-64 value.
            var machine = BitConverter.ToUInt16(sig.Slice(4, 2));
            if (machine != 0x8664)
                throw new InvalidDataException(
                    "A biblioteca nvngx_dlss.dll deve ser 64-bit (x86-64).");
        }

        // Authenticode verification (WinTrust native signature verifier).
        var trustRc = VerifyAuthenticodeTrust(filePath);
        if (trustRc != 0)
            throw new InvalidDataException(
                $"Falha na validação da assinatura digital Authenticode (código 0x{trustRc:X8}).");

        // The code-signing certificate subject must name NVIDIA Corporation.
        string signerSubject;
        try
        {
            using var signerCert = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(filePath));
            signerSubject = signerCert.Subject ?? "";
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(
                "Não foi possível ler o certificado digital do arquivo: " + ex.Message);
        }

        // The check is a case-insensitive substring match on the full certificate subject string.
        if (!signerSubject.Contains("NVIDIA Corporation", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Assinatura digital não pertence à NVIDIA Corporation (" + signerSubject + ").");

        var fv = FileVersionInfo.GetVersionInfo(filePath);
        var rawVer = (fv.FileVersion ?? fv.ProductVersion ?? "").Trim();
        var versionParts = rawVer
            .Split(new[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .ToList();
        while (versionParts.Count > 3 && versionParts[^1] == "0") versionParts.RemoveAt(versionParts.Count - 1);
        // If no version components are found, "DLSS" is returned instead of an empty string.
        var version = versionParts.Count > 0 ? string.Join('.', versionParts) : "DLSS";

        return (version, signerSubject, fi.Length);
    }

    /// <summary>
    /// Cleanup errors are swallowed so they never replace the exception being rethrown.
    /// </summary>
    private static void TryDelete(string? p)
    {
        try { if (File.Exists(p)) File.Delete(p); } catch { }
    }
}
