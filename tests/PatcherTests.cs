/*
 * Exercises Patcher end to end against a LocalServer. Each test serves a config, a CRC list and
 * packed files, points the game folder's URL file at the server, runs the patcher and then checks
 * the files on disk and the recorded progress. Each test instance gets its own temp game folder,
 * which Dispose deletes.
 */
using System.Collections.Concurrent;
using System.Text;
using IxbeTro.Services;
using Xunit;

namespace IxbeTro.Tests;

public class PatcherTests : IDisposable
{
    private readonly string _game = Directory.CreateTempSubdirectory("ixbetro-game-").FullName;

    public void Dispose() => Directory.Delete(_game, true);

    /// <summary>
    /// Reports are stored synchronously in arrival order, so Last() is the final report, whereas
    /// Progress&lt;T&gt; would post them asynchronously; ConcurrentQueue copes with parallel
    /// downloads reporting from several threads.
    /// </summary>
    private sealed class Recorder : IProgress<PatchProgress>
    {
        public ConcurrentQueue<PatchProgress> Seen { get; } = new();
        public void Report(PatchProgress value) => Seen.Enqueue(value);
    }

    // A literal-only LZO1X stream behind the 4-byte length header (1 to 238 bytes).
    private static byte[] Pack(byte[] data) => [.. BitConverter.GetBytes(data.Length), (byte)(17 + data.Length), .. data, 0x11, 0, 0];

    /// <summary>
    /// Builds one list line as hex CRC, size and path, the form CrcEntry.ParseList reads.
    /// </summary>
    private static string Line(byte[] data, string path) => $"{Crc32.ToHex(Crc32.Compute(data))} {data.Length} {path}\n";

    private string Local(string relPath) => Path.Combine(_game, relPath.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>
    /// The config, list and packed files sit under /patch and /patch/files, matching how Patcher
    /// resolves each address relative to the previous one.
    /// </summary>
    private async Task<LocalServer> ServeAsync(string crcpatch, Dictionary<string, byte[]> packed, string delete = @"old\gone.dat")
    {
        var server = await new LocalServer().StartAsync();
        server.Files["/patch/metin2torrent.config.xml"] = Encoding.UTF8.GetBytes($"""
            <config run_path="metin2client.exe" notice_url="http://news.test/">
              <foreground_patch crcpatch_url="files/crcpatch.txt" crcversion="1.0.3"/>
              <delete_info path="{delete}"/>
            </config>
            """);
        server.Files["/patch/files/crcpatch.txt"] = Encoding.UTF8.GetBytes(crcpatch);
        foreach (var (path, lz) in packed)
            server.Files["/patch/files/" + path + ".lz"] = lz;
        // Written after start because the server URL, with its OS-chosen port, is known only then.
        File.WriteAllText(Path.Combine(_game, "TorrentPatch.url.xml"),
            $"""<url localConfigPath="metin2torrent.config.xml" remoteConfigPath="{server.Url}/patch/metin2torrent.config.xml"/>""");
        return server;
    }

    [Fact]
    public async Task Patching_replaces_outdated_and_missing_files_deletes_old_ones_then_is_up_to_date()
    {
        // The client on disk already matches, item.eix has the new length but other bytes, and
        // map\a.epk is missing, so exactly two files should download.
        byte[] client = [1, 2, 3, 4], item = Encoding.ASCII.GetBytes("new item table"), map = Encoding.ASCII.GetBytes("new map");
        var crcpatch = "# files\n" + Line(client, "metin2client.exe") + Line(item, @"pack\item.eix") + Line(map, @"pack\map\a.epk");
        await using var server = await ServeAsync(crcpatch, new()
        {
            ["metin2client.exe"] = Pack(client), ["pack/item.eix"] = Pack(item), ["pack/map/a.epk"] = Pack(map),
        });
        File.WriteAllBytes(Local("metin2client.exe"), client);
        // An old timestamp proves the matching client was left alone rather than rewritten.
        File.SetLastWriteTimeUtc(Local("metin2client.exe"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Directory.CreateDirectory(Local("pack"));
        File.WriteAllText(Local(@"pack\item.eix"), "old item table");
        Directory.CreateDirectory(Local("old"));
        File.WriteAllText(Local(@"old\gone.dat"), "old");
        var patcher = new Patcher(_game);
        var progress = new Recorder();

        var result = await patcher.RunAsync(progress, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal((2, "metin2client.exe"), (result.UpdatedFiles, result.RunPath));
        Assert.Equal(item, File.ReadAllBytes(Local(@"pack\item.eix")));
        Assert.Equal(map, File.ReadAllBytes(Local(@"pack\map\a.epk")));
        Assert.Equal(2020, File.GetLastWriteTimeUtc(Local("metin2client.exe")).Year);
        Assert.False(File.Exists(Local(@"old\gone.dat")));
        Assert.Equal(PatchPhase.Done, progress.Seen.Last().Phase);
        // The last file's final report must bring OverallPercent to exactly 100 with both files
        // counted.
        Assert.Contains(progress.Seen, p => p.Phase == PatchPhase.Downloading && p.FilesDone == 2 && p.OverallPercent == 100);
        Assert.Equal("1.0.3", patcher.Config?.CrcVersion);
        Assert.True(patcher.ClientExists());

        // A second run finds every file current and the delete target already gone.
        var again = new Recorder();
        var second = await patcher.RunAsync(again, CancellationToken.None);

        Assert.True(second.Success, second.ErrorMessage);
        Assert.Equal(0, second.UpdatedFiles);
        Assert.Equal(PatchPhase.UpToDate, again.Seen.Last().Phase);
    }

    [Fact]
    public async Task A_served_file_that_fails_its_crc_is_an_error_and_leaves_the_target()
    {
        var item = Encoding.ASCII.GetBytes("new item table");
        // The packed content unpacks to text of the same length with a different CRC, so the check
        // fails only after the download.
        await using var server = await ServeAsync(Line(item, @"pack\item.eix"), new()
        {
            ["pack/item.eix"] = Pack(Encoding.ASCII.GetBytes("bad item table")),
        });
        Directory.CreateDirectory(Local("pack"));
        File.WriteAllText(Local(@"pack\item.eix"), "old item table");
        var progress = new Recorder();

        var result = await new Patcher(_game).RunAsync(progress, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains(@"pack\item.eix", result.ErrorMessage);
        Assert.Equal(PatchPhase.Error, progress.Seen.Last().Phase);
        Assert.Equal("old item table", File.ReadAllText(Local(@"pack\item.eix")));
    }

    [Fact]
    public async Task Patch_and_delete_paths_that_leave_the_game_folder_are_refused()
    {
        var data = Encoding.ASCII.GetBytes("outside");
        // The game folder is nested one level down, so ..\victim.txt and ..\keep.dat would land in
        // the temp root beside it.
        await using var server = await ServeAsync(Line(data, @"..\victim.txt"), new(), @"..\keep.dat");
        // The victim file is served at the address the escaping path resolves to, so only the path
        // check stops it.
        server.Files["/patch/victim.txt.lz"] = Pack(data);
        var game = Directory.CreateDirectory(Local("client")).FullName;
        File.Copy(Local("TorrentPatch.url.xml"), Path.Combine(game, "TorrentPatch.url.xml"));
        File.WriteAllText(Local("keep.dat"), "keep");

        var download = await new Patcher(game).RunAsync(new Recorder(), CancellationToken.None);
        // An empty list makes the delete path the only escaping path in the second run.
        server.Files["/patch/files/crcpatch.txt"] = [];
        var delete = await new Patcher(game).RunAsync(new Recorder(), CancellationToken.None);

        Assert.False(download.Success);
        Assert.False(File.Exists(Local("victim.txt")));
        Assert.False(delete.Success);
        Assert.True(File.Exists(Local("keep.dat")));
    }

    [Fact]
    public void Picking_a_server_writes_its_code_to_config_clnt()
    {
        new Patcher(_game).WriteServerConfig(4);

        Assert.Equal("server_code=4", File.ReadAllText(Path.Combine(_game, "config_clnt.dat")));
    }

    [Fact]
    public void Without_the_game_play_is_off_and_the_settings_tool_is_reported_missing()
    {
        var patcher = new Patcher(_game);

        // No RunAsync has run, so Config is null and ClientExists is false.
        Assert.False(patcher.ClientExists());
        Assert.Throws<FileNotFoundException>(() => patcher.LaunchGame("metin2client.exe"));
        Assert.Throws<FileNotFoundException>(patcher.LaunchConfig);
    }
}
