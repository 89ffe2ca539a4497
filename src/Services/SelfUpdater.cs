/*
 * Updates the running launcher executable in three steps. CheckAsync fetches a JSON manifest over
 * HTTPS, validates its fields and returns it only when its version is newer than the executing
 * assembly's. DownloadAsync streams the file to the process path plus ".update", hashing it as it
 * goes and checking its size and SHA-256. StartReplacement then writes and launches a PowerShell
 * script that waits for this process to exit and swaps the files, and SafeStartupCleanupAsync
 * removes the ".update", ".update.ps1" and ".old" leftovers of those steps. Every request goes
 * through the one HttpClient the instance owns, which Dispose releases.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxbeTro.Services;

/// <summary>
/// Kept mutable because CheckAsync rewrites Url into an absolute HTTPS address and lowercases
/// Sha256 before returning it. DownloadAsync reads Url, Size and Sha256.
/// </summary>
public sealed class LauncherUpdateManifest
{
    public string Version { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class LauncherUpdateProgress
{
    public long ReceivedBytes { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>
    /// For example, 524288 of 2097152 bytes gives 25. A TotalBytes of zero or less yields 0 instead
    /// of dividing by zero.
    /// </summary>
    public double Percent => TotalBytes <= 0 ? 0 : ReceivedBytes * 100.0 / TotalBytes;
}

public readonly record struct LauncherUpdateResult(bool Updated);

public sealed class SelfUpdater : IDisposable
{
    public const string UpdateBaseUrl = "https://cdn.patch-host.example/launcher/";
    /// <summary>
    /// Both the manifest and the download requests use this client. The 5-minute Timeout and the
    /// 15-second connect limit apply to each request, and sockets are opened through
    /// NetworkConnector.ConnectAsync.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        ConnectCallback = NetworkConnector.ConnectAsync,
    })
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    public SelfUpdater()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("IxbeTro-SelfUpdate/1.0");
    }

    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// DefaultManifestUrl also builds the manifest file name from this value, so on any other
    /// architecture both properties throw.
    /// </summary>
    public static string CurrentArchitecture => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X86 => "win-x86",
        Architecture.X64 => "win-x64",
        Architecture.Arm64 => "win-arm64",
        _ => throw new PlatformNotSupportedException($"Desteklenmeyen launcher mimarisi: {RuntimeInformation.ProcessArchitecture}"),
    };

    /// <summary>Ilk denemeden sonra yeniden kurulum denemesine kadar beklenen sure.</summary>
    public static TimeSpan FirstRevertCooldown { get; } = TimeSpan.FromSeconds(30);

    public static string DefaultManifestUrl =>
        UpdateBaseUrl + "manifest-" + CurrentArchitecture + ".json";

    public async Task<LauncherUpdateManifest?> CheckAsync(string manifestUrl, CancellationToken ct)
    {
        // Rejects anything other than an absolute HTTPS manifest address before any request is
        // made.
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri) ||
            manifestUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("update_manifest mutlak bir HTTPS adresi olmali.");
        }

        // Appends a seconds timestamp so each check requests a distinct URL. An address that
        // already has a query string gets "&t=" instead of a second "?".
        var separator = manifestUrl.Contains('?') ? '&' : '?';
        var requestUrl = manifestUrl + separator + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        DiagnosticsLog.Write($"Self-update check begin; manifest={manifestUrl}; current={CurrentVersion}");
        string? json = null;
        Exception? lastError = null;
        // Makes two attempts with a 500 ms pause between them. Failures, HttpClient timeouts
        // included, are retried, but cancellation of ct is rethrown at once. If both attempts
        // fail, the last exception propagates.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                json = await _http.GetStringAsync(requestUrl, ct);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                lastError = ex;
                DiagnosticsLog.Write($"Self-update check attempt failed; attempt={attempt}/2; error={DiagnosticsLog.Describe(ex)}");
                if (attempt < 2)
                    await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            }
        }

        if (json is null) throw lastError ?? new HttpRequestException("Self-update manifesti indirilemedi.");

        var manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(
            json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Launcher update manifesti bos.");

        if (!Version.TryParse(manifest.Version, out var remoteVersion))
            throw new InvalidDataException("Manifest surumu gecersiz: " + manifest.Version);
        if (string.IsNullOrWhiteSpace(manifest.Url))
            throw new InvalidDataException("Manifest url alani eksik.");
        // Requires exactly 64 hex characters, the length of a hex SHA-256 digest. Letter case is
        // normalised only after all checks pass.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Manifest SHA-256 alani gecersiz.");
        if (manifest.Size <= 0)
            throw new InvalidDataException("Manifest boyut alani gecersiz.");
        // An empty architecture field is accepted on any architecture. Only a present value that
        // differs from the running one is rejected.
        if (!string.IsNullOrWhiteSpace(manifest.Architecture) &&
            !manifest.Architecture.Equals(CurrentArchitecture, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Launcher mimarisi uyusmuyor: manifest=" +
                manifest.Architecture + ", calisan=" + CurrentArchitecture);
        }
        if (remoteVersion <= CurrentVersion)
        {
            DiagnosticsLog.Write($"Self-update current; remote={remoteVersion}");
            return null;
        }

        // A relative Url resolves against the manifest address, so "app.exe" lands in the
        // manifest's folder. An absolute Url is kept as is but must still be HTTPS.
        var resolved = new Uri(manifestUri, manifest.Url);
        if (resolved.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Launcher update EXE adresi HTTPS olmali.");
        manifest.Url = resolved.AbsoluteUri;
        manifest.Sha256 = manifest.Sha256.ToLowerInvariant();
        DiagnosticsLog.Write($"Self-update available; remote={remoteVersion}; architecture={CurrentArchitecture}; size={manifest.Size}; url={manifest.Url}");
        return manifest;
    }

    /// <summary>Manifesti kontrol eder; yeni surum varsa indirip dogrular.</summary>
    public async Task<LauncherUpdateResult> CheckAndApplyAsync(string manifestUrl, Action<LauncherUpdateProgress> onProgress)
    {
        // Runs without cancellation and stops after the verified download. The file is left at the
        // ".update" path, which StartReplacementHelper rebuilds from the launcher path.
        var manifest = await CheckAsync(manifestUrl, CancellationToken.None);
        if (manifest is null) return new LauncherUpdateResult(false);
        await DownloadAsync(manifest, new ActionProgress(onProgress), CancellationToken.None);
        return new LauncherUpdateResult(true);
    }

    public Task<LauncherUpdateResult> EnsureInstallAsync(string manifestUrl, Action<LauncherUpdateProgress> onProgress)
        => CheckAndApplyAsync(manifestUrl, onProgress);

    public async Task<string> DownloadAsync(
        LauncherUpdateManifest manifest,
        IProgress<LauncherUpdateProgress>? progress,
        CancellationToken ct)
    {
        // The temporary file sits beside the running executable under the name the helper and the
        // startup cleanup expect. Any previous copy is overwritten by FileMode.Create.
        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("Calisan launcher yolu belirlenemedi.");
        var tempExe = current + ".update";
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it. A declared
            // Content-Length that disagrees with the manifest fails before any byte is written,
            // while a missing one is covered later by the byte count.
            using var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is { } contentLength &&
                contentLength != manifest.Size)
            {
                throw new InvalidDataException(
                    $"Update boyutu manifestle uyusmuyor: {contentLength} != {manifest.Size}");
            }

            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(tempExe, FileMode.Create, FileAccess.Write,
                FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Each chunk is written, hashed and counted in the same order it was read, so the
            // digest covers exactly the bytes on disk without reading the file again.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1024 * 1024];
            long received = 0;
            while (await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct) is var read && read > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                hash.AppendData(buffer, 0, read);
                received += read;
                progress?.Report(new LauncherUpdateProgress { ReceivedBytes = received, TotalBytes = manifest.Size });
            }

            await output.FlushAsync(ct);
            // Catches bodies shorter or longer than the manifest size when the server sent no
            // Content-Length.
            if (received != manifest.Size)
                throw new InvalidDataException($"Update eksik indi: {received} != {manifest.Size}");

            var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update SHA-256 uyusmazligi: " + actual);
            }

            DiagnosticsLog.Write($"Self-update download verified; bytes={received}; sha256={actual}");
            return tempExe;
        }
        catch
        {
            // The using-declared streams belong to the try block and are disposed before this
            // catch runs, so the partial file is closed and can be deleted. Delete errors are
            // swallowed so that the original exception is the one rethrown.
            try { if (File.Exists(tempExe)) File.Delete(tempExe); } catch { }
            throw;
        }
    }

    public static void StartReplacementHelper(string launcherPath) => StartReplacement(launcherPath + ".update");

    /// <summary>Onceki guncellemeden kalan dosyalari siler; hata firlatmaz.</summary>
    public static Task SafeStartupCleanupAsync() => Task.Run(() =>
    {
        var current = Environment.ProcessPath;
        if (current is null) return;
        // Each leftover is deleted on its own, so one locked file does not stop the rest. Deleting
        // a file that does not exist does not throw, so a normal start logs nothing.
        foreach (var leftover in new[] { current + ".update", current + ".update.ps1", current + ".old" })
        {
            try { File.Delete(leftover); }
            catch (Exception ex) { DiagnosticsLog.Write("Self-update cleanup failed; path=" + leftover, ex); }
        }
    });

    public static void StartReplacement(string downloadedExe)
    {
        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("Calisan launcher yolu belirlenemedi.");
        var script = current + ".update.ps1";
        // The script waits for the launcher process to exit. It then makes up to 60 attempts, one
        // second apart, to move the current exe to ".old" and move the download into place,
        // restoring the backup if the second move fails. On success it starts the new exe from its
        // own folder, then removes the backup and itself. After 60 failed attempts it exits with
        // code 1.
        const string text = """
param([int]$ParentPid, [string]$Source, [string]$Destination)
$ErrorActionPreference = 'Stop'
Wait-Process -Id $ParentPid -ErrorAction SilentlyContinue
$Backup = $Destination + '.old'
for ($attempt = 0; $attempt -lt 60; $attempt++) {
    try {
        Remove-Item -LiteralPath $Backup -Force -ErrorAction SilentlyContinue
        Move-Item -LiteralPath $Destination -Destination $Backup -Force
        try {
            Move-Item -LiteralPath $Source -Destination $Destination -Force
        } catch {
            Move-Item -LiteralPath $Backup -Destination $Destination -Force -ErrorAction SilentlyContinue
            throw
        }
        Start-Process -FilePath $Destination -WorkingDirectory (Split-Path -LiteralPath $Destination)
        Remove-Item -LiteralPath $Backup -Force -ErrorAction SilentlyContinue
        Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue
        exit 0
    } catch {
        Start-Sleep -Seconds 1
    }
}
exit 1
""";
        File.WriteAllText(script, text, new UTF8Encoding(true));
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each value as a separate argument, so paths with spaces need no
        // manual quoting. Bypass lets the script run whatever execution policy the machine has.
        startInfo.ArgumentList.Add("-NoLogo");
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-File");
        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add("-ParentPid");
        // The script blocks on this process id, so the swap only happens after the caller exits
        // the launcher.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("-Source");
        startInfo.ArgumentList.Add(downloadedExe);
        startInfo.ArgumentList.Add("-Destination");
        startInfo.ArgumentList.Add(current);
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Launcher updater baslatilamadi.");
        DiagnosticsLog.Write("Self-update replacement helper started; launcher shutting down");
    }

    public void Dispose() => _http.Dispose();

    // Ilerleme cagiran is parcaciginda bildirilir; MainWindow Dispatcher'a kendisi aktarir.
    private sealed class ActionProgress(Action<LauncherUpdateProgress> report) : IProgress<LauncherUpdateProgress>
    {
        public void Report(LauncherUpdateProgress value) => report(value);
    }
}
