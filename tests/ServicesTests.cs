/*
 * Unit tests for the smaller services: text lookup by UI culture, the diagnostics log and its
 * rollover, the CRC list and XML config parsers, CRC-32, LZO decompression against a stored
 * sample, and the connector's address order.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxbeTro.Services;
using Xunit;

namespace IxbeTro.Tests;

public class LocTests
{
    [Fact]
    public void Texts_follow_the_users_language_and_fall_back_to_english()
    {
        // CurrentUICulture is restored in finally so the test cultures do not leak into later
        // tests on this thread.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("tr-TR");
            // Init is rerun after each culture change because it reads the culture at that point.
            Loc.Init();
            Assert.Equal("OYNA", Loc.T("play"));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Loc.Init();
            // A language without its own texts gets English, a format argument fills its
            // placeholder, and an unknown key comes back unchanged.
            Assert.Equal("PLAY", Loc.T("play"));
            Assert.Equal("Could not write the server configuration: disk full", Loc.T("servercfg_failed", "disk full"));
            Assert.Equal("no_such_key", Loc.T("no_such_key"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }
}

public class DiagnosticsLogTests
{
    [Fact]
    public void A_failure_is_logged_with_its_error_chain_and_a_full_log_rolls_to_old()
    {
        // A log one byte over 2 MiB makes the next write roll the file to .old.
        File.WriteAllText(DiagnosticsLog.FilePath, new string('x', 2 * 1024 * 1024 + 1));

        DiagnosticsLog.Write("Patch failed", new InvalidOperationException("boom", new IOException("disk")));

        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(DiagnosticsLog.FilePath + ".old").Length);
        var log = File.ReadAllText(DiagnosticsLog.FilePath);
        // The message is followed by the exception chain, with inner exceptions marked by -->.
        Assert.Contains("Patch failed; error=System.InvalidOperationException: boom", log);
        Assert.Contains("--> System.IO.IOException: disk", log);
    }
}

public class ParserTests
{
    [Fact]
    public void CrcPatch_list_reads_both_line_forms_and_skips_comments()
    {
        // Lines starting with # or ; and blank lines are skipped, and both CRLF and LF end a line.
        // The first field is a hex CRC in either case, the second the size and the last the path,
        // with fields in between ignored; forward slashes come back as backslashes.
        var list = CrcEntry.ParseList("# header\r\n; note\r\n\r\n1a2b3c4d 120 pack/item.eix\r\nDEADBEEF 7 1 2 bgm\\login.mp3\n");

        Assert.Equal(2, list.Count);
        Assert.Equal((0x1a2b3c4du, 120L, @"pack\item.eix"), (list[0].Crc, list[0].Size, list[0].RelPath));
        Assert.Equal((0xdeadbeefu, 7L, @"bgm\login.mp3"), (list[1].Crc, list[1].Size, list[1].RelPath));
    }

    [Fact]
    public void Torrent_config_reads_run_path_notice_patch_and_deletes()
    {
        var config = TorrentConfig.Parse("""
            <config run_path="metin2client.exe" notice_url="http://news.test/">
              <foreground_patch crcpatch_url="crcpatch.txt" crcversion="1.0.3"/>
              <delete_info path=" old\file.dat "/>
              <delete_info path=""/>
            </config>
            """);

        // Delete paths are trimmed, and empty ones are dropped.
        Assert.Equal(("metin2client.exe", "http://news.test/"), (config.RunPath, config.NoticeUrl));
        Assert.Equal(("crcpatch.txt", "1.0.3"), (config.CrcPatchUrl, config.CrcVersion));
        Assert.Equal([@"old\file.dat"], config.Deletes);
    }

    [Fact]
    public void Url_config_defaults_the_local_path_and_requires_the_remote_one()
    {
        var urls = UrlConfig.Parse("""<url remoteConfigPath="http://host.test/patch/metin2torrent.config.xml"/>""");

        Assert.Equal("metin2torrent.config.xml", urls.LocalConfigPath);
        Assert.Equal("http://host.test/patch/metin2torrent.config.xml", urls.RemoteConfigPath);
        // A missing remoteConfigPath raises InvalidDataException.
        Assert.Throws<InvalidDataException>(() => UrlConfig.Parse("""<url localConfigPath="a.xml"/>"""));
    }
}

public class Crc32Tests
{
    [Fact]
    public async Task Crc32_matches_the_known_vector_and_file_and_buffer_agree()
    {
        // The standard CRC-32 check value for the ASCII digits 1 to 9.
        Assert.Equal(0xCBF43926u, Crc32.Compute(Encoding.ASCII.GetBytes("123456789")));

        // A 1003-byte slice is written to a file whose CRC must equal the in-memory one.
        var data = MiniLzoTests.SampleContent()[..1003];
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, data);
            Assert.Equal(Crc32.Compute(data), await Crc32.ComputeFileAsync(path, CancellationToken.None));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

public class MiniLzoTests
{
    // data/sample.lz was made with Debian's python3-lzo from this content:
    // struct.pack('<I', len(d)) + lzo.compress(d, 1, False); the repeated random block gives far matches.
    internal static byte[] SampleContent()
    {
        // A fixed seed and formula make the content identical on every run, which the stored
        // sample depends on; changing any of this breaks the LZO test.
        uint x = 12345;
        var block = new byte[20000];
        for (int i = 0; i < block.Length; i++)
        {
            x = (x * 1103515245 + 12345) & 0x7fffffff;
            // Each step keeps 31 bits and takes bits 16 to 23 as the byte.
            block[i] = (byte)(x >> 16);
        }
        var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 400).Select(i => $"{i % 50:00} patch line {i * 7 % 31}\n")));
        // Block, text, block: 40000 pseudo-random bytes around the text.
        return [.. block, .. text, .. block];
    }

    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "data", "sample.lz");

    [Fact]
    public void A_real_lzo1x_stream_unpacks_in_memory_and_file_to_file()
    {
        var expected = SampleContent();
        // Both decompression paths must give the same bytes; the file-to-file path also returns
        // the length and CRC that Patcher checks.
        Assert.Equal(expected, MiniLzo.DecompressLz(File.ReadAllBytes(SamplePath)));

        var output = Path.GetTempFileName();
        try
        {
            var result = MiniLzo.DecompressLzFileToFile(SamplePath, output, CancellationToken.None);
            Assert.Equal(new MiniLzo.FileResult(expected.Length, Crc32.Compute(expected)), result);
            Assert.Equal(expected, File.ReadAllBytes(output));
        }
        finally
        {
            File.Delete(output);
        }
    }

    [Fact]
    public void A_cut_stream_fails()
    {
        var input = Path.GetTempFileName();
        var output = Path.GetTempFileName();
        try
        {
            // Dropping the last 200 bytes must throw EndOfStreamException rather than yield short
            // output.
            File.WriteAllBytes(input, File.ReadAllBytes(SamplePath)[..^200]);
            Assert.Throws<EndOfStreamException>(() => MiniLzo.DecompressLzFileToFile(input, output, CancellationToken.None));
        }
        finally
        {
            File.Delete(input);
            File.Delete(output);
        }
    }
}

public class NetworkConnectorTests
{
    [Fact]
    public async Task IPv4_is_tried_first_and_a_failed_address_falls_over_to_the_next()
    {
        var tried = new ConcurrentQueue<IPAddress>();
        // The delegate stands in for the real connect: IPv4 loopback is refused and IPv6 succeeds.
        using var stream = await NetworkConnector.ConnectResolvedAsync(
            [IPAddress.IPv6Loopback, IPAddress.Loopback], 443, CancellationToken.None, (address, _, _) =>
            {
                tried.Enqueue(address);
                return address.Equals(IPAddress.Loopback)
                    ? Task.FromException<Stream>(new SocketException((int)SocketError.ConnectionRefused))
                    : Task.FromResult<Stream>(new MemoryStream());
            });

        Assert.IsType<MemoryStream>(stream);
        // Although listed second, IPv4 is tried first, and its refusal moves on to IPv6.
        Assert.Equal([IPAddress.Loopback, IPAddress.IPv6Loopback], tried);
    }

    [Fact]
    public async Task No_address_throws()
    {
        // An empty address list throws SocketException.
        await Assert.ThrowsAsync<SocketException>(() => NetworkConnector.ConnectResolvedAsync(
            [], 443, CancellationToken.None, (_, _, _) => Task.FromResult<Stream>(new MemoryStream())));
    }
}
