/*
 * Brings a game folder in line with a server's file list. RunAsync reads the URL file, fetches the
 * server config and then the CRC list, and marks each missing or differing file. It downloads and
 * verifies those files in parallel, then removes the config's delete paths, reporting each phase
 * through the caller's IProgress. DownloadFileAsync carries one file from a temp download to its
 * final move. Config is set by RunAsync and read afterwards by ClientExists. Every path that comes
 * from the server goes through LocalPath before it touches the disk.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace IxbeTro.Services;

/// <summary>
/// Oyun klasorunu sunucunun crcpatch.txt listesine gore yamalar;
/// config_clnt.dat yazar, oyunu ve config.exe'yi baslatir.
/// </summary>
public sealed class Patcher
{
    private readonly string _gameDir;
    /// <summary>
    /// Every connection this client opens is made by NetworkConnector.ConnectAsync instead of the
    /// handler's default socket connect.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        ConnectCallback = NetworkConnector.ConnectAsync,
    });

    public Patcher(string gameDir)
    {
        _gameDir = gameDir;
    }

    /// <summary>Ayni anda indirilen dosya sayisi (launcher.ini parallel=, 1-16).</summary>
    public int MaxParallelDownloads { get; set; } = 4;

    /// <summary>Sunucunun metin2torrent.config.xml icerigi; yukleme asamasindan sonra dolar.</summary>
    public TorrentConfig? Config { get; private set; }

    /// <summary>
    /// Returns a result instead of throwing: cancelling through ct gives Success false with no
    /// Error report, and any other exception is logged, reported as the Error phase and returned
    /// with its message.
    /// </summary>
    public async Task<PatchResult> RunAsync(IProgress<PatchProgress> progress, CancellationToken ct)
    {
        try
        {
            progress.Report(new PatchProgress { Phase = PatchPhase.Init });
            progress.Report(new PatchProgress { Phase = PatchPhase.LoadingConfig });
            var urls = UrlConfig.LoadDiskOrEmbedded(Path.Combine(_gameDir, "TorrentPatch.url.xml"));
            var configUri = new Uri(urls.RemoteConfigPath);
            Config = TorrentConfig.Parse(await _http.GetStringAsync(configUri, ct));

            progress.Report(new PatchProgress { Phase = PatchPhase.LoadingList });
            var listUri = new Uri(configUri, Config.CrcPatchUrl);
            var entries = CrcEntry.ParseList(await _http.GetStringAsync(listUri, ct));

            var outdated = new List<CrcEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                progress.Report(new PatchProgress
                {
                    Phase          = PatchPhase.Checking,
                    FilesTotal     = entries.Count,
                    FilesDone      = i,
                    OverallPercent = i * 100.0 / entries.Count,
                    CurrentFile    = entry.RelPath,
                });
                var file = new FileInfo(LocalPath(entry.RelPath));
                // The size test runs first, so a CRC is computed only for a file that exists with
                // the expected length; a file of equal length but different bytes is still caught
                // by the CRC.
                if (!file.Exists || file.Length != entry.Size
                    || await Crc32.ComputeFileAsync(file.FullName, ct) != entry.Crc)
                    outdated.Add(entry);
            }

            // Ilerleme dosya boyutlarina gore agirliklanir; paralel indirmeler tek kilitte toplanir.
            var sync      = new object();
            var watch     = Stopwatch.StartNew();
            // Weights are the uncompressed sizes from the list; the floor of 1 keeps
            // OverallPercent from dividing by zero when nothing is outdated.
            double total  = Math.Max(1, outdated.Sum(e => e.Size));
            double done   = 0;
            long received = 0;
            int filesDone = 0;
            // MaxParallelDownloads goes straight to MaxDegreeOfParallelism, where -1 means no
            // limit and 0 makes the ParallelOptions setter throw.
            var options   = new ParallelOptions { MaxDegreeOfParallelism = MaxParallelDownloads, CancellationToken = ct };
            // If one download throws, ForEachAsync stops starting new ones and rethrows, so the
            // run lands in the error branch and the delete step is skipped.
            await Parallel.ForEachAsync(outdated, options, async (entry, token) =>
            {
                // counted holds how much of this file's size has already been added to done, so
                // each call adds only the difference.
                double counted = 0;
                void Advance(long read, double filePercent, bool finished)
                {
                    lock (sync)
                    {
                        // Example: a 1000-byte entry at 40 percent gives share 400 and adds 400 to
                        // done; the next call at 100 percent adds the remaining 600. The percent
                        // comes from the compressed download while the size is the unpacked one,
                        // so the weighting is proportional, not byte-exact.
                        var share = entry.Size * filePercent / 100;
                        // received counts compressed bytes across all downloads and feeds the
                        // speed, whose 0.001-second floor avoids division by zero on the first
                        // read.
                        received += read;
                        done     += share - counted;
                        counted   = share;
                        if (finished) filesDone++;
                        // Reporting inside the lock keeps the counters in each report consistent
                        // with each other across the parallel downloads.
                        progress.Report(new PatchProgress
                        {
                            Phase            = PatchPhase.Downloading,
                            FilesTotal       = outdated.Count,
                            FilesDone        = filesDone,
                            CurrentFile      = entry.RelPath,
                            FilePercent      = filePercent,
                            OverallPercent   = done * 100 / total,
                            SpeedBytesPerSec = received / Math.Max(0.001, watch.Elapsed.TotalSeconds),
                        });
                    }
                }

                // Example: pack\item.eix listed in .../patch/files/crcpatch.txt resolves to
                // .../patch/files/pack/item.eix.lz.
                var url = new Uri(listUri, entry.RelPath.Replace('\\', '/') + ".lz");
                await DownloadFileAsync(url, entry, (read, percent) => Advance(read, percent, false), token);
                // Runs only after the file was verified and moved, so FilesDone counts finished
                // files, and the final share brings this file to its full size even when no
                // Content-Length was sent.
                Advance(0, 100, true);
            });

            progress.Report(new PatchProgress { Phase = PatchPhase.Deleting, OverallPercent = 100 });
            // Deletes run after all downloads; a path outside the game folder throws from
            // LocalPath and fails the whole run, and an already missing file is skipped.
            foreach (var path in Config.Deletes)
            {
                var local = LocalPath(path);
                if (File.Exists(local)) File.Delete(local);
            }

            progress.Report(new PatchProgress
            {
                Phase          = outdated.Count == 0 ? PatchPhase.UpToDate : PatchPhase.Done,
                FilesTotal     = outdated.Count,
                FilesDone      = outdated.Count,
                OverallPercent = 100,
                FilePercent    = 100,
            });
            return new PatchResult { Success = true, RunPath = Config.RunPath, UpdatedFiles = outdated.Count };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter limits this branch to the caller's token; a cancellation from elsewhere,
            // such as an HTTP timeout, falls through to the error branch.
            return new PatchResult { Success = false };
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Write($"Patch failed; game={_gameDir}", ex);
            progress.Report(new PatchProgress { Phase = PatchPhase.Error, ErrorMessage = ex.Message });
            return new PatchResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>.lz dosyasini indirir, acar, boyut ve CRC tutarsa hedefin uzerine tasir.</summary>
    private async Task DownloadFileAsync(Uri url, CrcEntry entry, Action<long, double> onRead, CancellationToken ct)
    {
        // Two temp files keep the target untouched until the unpacked data has passed its checks;
        // both are removed in finally, where deleting the already moved unpacked path does
        // nothing.
        var packed   = Path.GetTempFileName();
        var unpacked = Path.GetTempFileName();
        try
        {
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the reported file percent stays 0 until the caller's
                // final Advance.
                var length = response.Content.Headers.ContentLength ?? 0;
                await using var input  = await response.Content.ReadAsStreamAsync(ct);
                await using var output = File.Create(packed);
                var buffer = new byte[1024 * 1024];
                long got   = 0;
                while (await input.ReadAsync(buffer, ct) is var read && read > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    got += read;
                    onRead(read, length > 0 ? Math.Min(100, got * 100.0 / length) : 0);
                }
            }

            // Decompression runs on the thread pool and returns the unpacked length and CRC, which
            // must both match the list entry.
            var result = await Task.Run(() => MiniLzo.DecompressLzFileToFile(packed, unpacked, ct), ct);
            if (result.Length != entry.Size || result.Crc32 != entry.Crc)
                throw new InvalidDataException($"Yama dosyasi dogrulanamadi: {entry.RelPath} (crc {Crc32.ToHex(result.Crc32)}, boyut {result.Length})");

            var target = LocalPath(entry.RelPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The existing target is overwritten only after verification; its directory is created
            // first for files in new subfolders.
            File.Move(unpacked, target, true);
        }
        finally
        {
            File.Delete(packed);
            File.Delete(unpacked);
        }
    }

    /// <summary>Secilen sunucunun kodunu config_clnt.dat dosyasina yazar.</summary>
    public void WriteServerConfig(int serverCode)
        => File.WriteAllText(Path.Combine(_gameDir, "config_clnt.dat"), $"server_code={serverCode}");

    /// <summary>
    /// False until RunAsync has loaded Config.
    /// </summary>
    public bool ClientExists()
        => !string.IsNullOrEmpty(Config?.RunPath) && File.Exists(LocalPath(Config.RunPath));

    /// <summary>
    /// A null runPath becomes the game folder itself, which File.Exists rejects, so Start throws
    /// FileNotFoundException.
    /// </summary>
    public void LaunchGame(string? runPath) => Start(LocalPath(runPath ?? ""));

    public void LaunchConfig() => Start(LocalPath("config.exe"));

    private void Start(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Dosya bulunamadi: " + path, path);
        // The returned Process is disposed at once, so no handle to the started program is kept.
        Process.Start(new ProcessStartInfo(path) { WorkingDirectory = _gameDir, UseShellExecute = true })?.Dispose();
    }

    /// <summary>Istemci yolu '\' ile gelir; yerel ayiriciya cevrilir ve oyun klasorunun disina cikamaz.</summary>
    private string LocalPath(string relPath)
    {
        // Backslashes become the local separator, and GetFullPath resolves any .. segments before
        // the containment check.
        var full   = Path.GetFullPath(Path.Combine(_gameDir, relPath.Replace('\\', Path.DirectorySeparatorChar)));
        var inside = Path.GetRelativePath(_gameDir, full);
        // Example: ..\victim.txt gives a relative path starting with .. and a separator, so it is
        // refused; a name such as ..data passes because a separator must follow. A rooted result
        // means the path landed on another drive or root.
        if (inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside))
            throw new InvalidDataException("Yol oyun klasorunun disinda: " + relPath);
        return full;
    }
}
