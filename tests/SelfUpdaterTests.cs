/*
 * Tests SelfUpdater against a local HTTPS server whose self-signed certificate is trusted while
 * the class runs. Each test serves its own manifest and checks whether an .update file appears
 * beside the running test host. Dispose deletes leftover update files after each test.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IxbeTro.Services;
using Xunit;

namespace IxbeTro.Tests;

/// <summary>An HTTPS server on localhost whose self-signed certificate is trusted while the tests run.</summary>
public sealed class HttpsFixture : IAsyncLifetime
{
    private readonly X509Certificate2 _certificate;
    internal LocalServer Server { get; } = new();

    public HttpsFixture()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // The certificate is issued for localhost in both subject and SAN, valid from a day before
        // creation to a day after.
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Opens the current user's Root store for writing and applies the change while it is open; the
    /// store is closed when disposed.
    /// </summary>
    private static void Trust(Action<X509Store> change)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        change(store);
    }

    public async Task InitializeAsync()
    {
        // Trust is added before the server starts, so the first request already passes validation.
        Trust(store => store.Add(_certificate));
        await Server.StartAsync(_certificate);
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Trust(store => store.Remove(_certificate));
        _certificate.Dispose();
    }
}

public class SelfUpdaterTests : IClassFixture<HttpsFixture>, IDisposable
{
    /// <summary>
    /// The updater works beside the running process, which here is the test host, so its .update,
    /// .update.ps1 and .old siblings are the files to check and clean.
    /// </summary>
    private static readonly string Exe = Environment.ProcessPath!;
    private static readonly string[] Leftovers = [Exe + ".update", Exe + ".update.ps1", Exe + ".old"];
    private static readonly byte[] NewLauncher = Encoding.ASCII.GetBytes("new launcher build");
    private readonly LocalServer _server;

    public SelfUpdaterTests(HttpsFixture https) => _server = https.Server;

    public void Dispose()
    {
        foreach (var path in Leftovers) File.Delete(path);
    }

    /// <summary>
    /// A $$ raw string keeps the JSON's single braces literal and interpolates with double braces.
    /// The architecture is the updater's own so that check passes, and url is relative to the
    /// manifest address.
    /// </summary>
    private string Manifest(string version, string sha256)
    {
        _server.Files["/launcher/manifest.json"] = Encoding.UTF8.GetBytes($$"""
            {"version":"{{version}}","architecture":"{{SelfUpdater.CurrentArchitecture}}","url":"IxbeTro.exe","sha256":"{{sha256}}","size":{{NewLauncher.Length}}}
            """);
        _server.Files["/launcher/IxbeTro.exe"] = NewLauncher;
        return _server.Url + "/launcher/manifest.json";
    }

    /// <summary>
    /// Convert.ToHexString yields upper-case hex.
    /// </summary>
    private static readonly string RightSha = Convert.ToHexString(SHA256.HashData(NewLauncher));

    [Fact]
    public async Task A_newer_launcher_is_downloaded_and_verified_beside_the_exe()
    {
        var reports = new List<LauncherUpdateProgress>();

        var result = await new SelfUpdater().CheckAndApplyAsync(Manifest("99.0.0", RightSha), reports.Add);

        Assert.True(result.Updated);
        Assert.Equal(NewLauncher, File.ReadAllBytes(Exe + ".update"));
        Assert.Equal(100, reports.Last().Percent);
    }

    [Fact]
    public async Task The_current_version_is_not_downloaded()
    {
        // Offering the running version must not trigger a download.
        var result = await new SelfUpdater().CheckAndApplyAsync(Manifest(SelfUpdater.CurrentVersion.ToString(), RightSha), _ => { });

        Assert.False(result.Updated);
        Assert.False(File.Exists(Exe + ".update"));
    }

    [Fact]
    public async Task A_wrong_sha256_throws_and_leaves_no_update()
    {
        // A hash that does not match the served bytes.
        var url = Manifest("99.0.0", new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(() => new SelfUpdater().CheckAndApplyAsync(url, _ => { }));
        Assert.False(File.Exists(Exe + ".update"));
    }

    [Fact]
    public async Task A_plain_http_manifest_is_refused()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SelfUpdater().CheckAndApplyAsync("http://localhost/launcher/manifest.json", _ => { }));
    }

    [Fact]
    public async Task Startup_cleanup_removes_what_an_earlier_update_left()
    {
        foreach (var path in Leftovers) File.WriteAllText(path, "left");

        await SelfUpdater.SafeStartupCleanupAsync();

        Assert.All(Leftovers, path => Assert.False(File.Exists(path)));
    }
}
