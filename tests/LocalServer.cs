/*
 * Runs a throwaway Kestrel server on the loopback address for tests. It answers each request path
 * with the matching bytes from Files and returns 404 for anything else.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace IxbeTro.Tests;

/// <summary>Serves fixed files on 127.0.0.1, over HTTPS when a certificate is given; anything else is 404.</summary>
sealed class LocalServer : IAsyncDisposable
{
    private WebApplication? _app;

    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; private set; } = "";

    public async Task<LocalServer> StartAsync(X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, which is read back from Urls after start.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l =>
        {
            if (certificate is not null) l.UseHttps(certificate);
        }));
        _app = builder.Build();
        _app.Run(async context =>
        {
            // The lookup happens per request, so tests can change Files after the server has
            // started; the query string is not part of Path.
            if (!Files.TryGetValue(context.Request.Path.Value ?? "", out var body))
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentLength = body.Length;
            await context.Response.Body.WriteAsync(body);
        });
        await _app.StartAsync();
        var port = new Uri(_app.Urls.First()).Port;
        // HTTPS uses localhost so the host name matches a certificate issued for it.
        Url = certificate is null ? $"http://127.0.0.1:{port}" : $"https://localhost:{port}";
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
