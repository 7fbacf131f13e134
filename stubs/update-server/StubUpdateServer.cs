// Stand-in for the software update server (a stub, not the real service). It listens on
// 127.0.0.1, answers GET app/v1/software-updates/latest with a manifest for one platform signed by
// the ECDSA key it is given (P-256, SHA-256 over the manifest's UTF-8 text, base64), and serves the
// installer bytes at downloads/<name>, honouring "Range: bytes=N-" with 206 or 416.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PicSmaller.Stubs;

public sealed class StubUpdateServer : IDisposable
{
    private const string InstallerName = "PicSmaller-setup.bin";
    private readonly HttpListener _listener = new();
    private readonly ECDsa _signingKey;
    private readonly string _platform;

    public StubUpdateServer(ECDsa signingKey, string platform)
    {
        _signingKey = signingKey;
        _platform = platform;
        // HttpListener takes no port 0, so a free port is found first.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        }
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseAddress { get; }

    public string Version { get; set; } = "1.0.0";

    public byte[] Installer { get; set; } = [];

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path == "/app/v1/software-updates/latest")
            {
                Write(response, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    data = CreateEnvelope(),
                    code = 0,
                    message = "ok"
                })), 0, "application/json");
            }
            else if (path == "/downloads/" + InstallerName)
            {
                var installer = Installer;
                var range = context.Request.Headers["Range"];
                var start = range?.StartsWith("bytes=", StringComparison.Ordinal) == true
                    ? long.Parse(range[6..].TrimEnd('-'))
                    : 0;
                if (start > 0 && start >= installer.Length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", $"bytes */{installer.Length}");
                }
                else
                {
                    if (start > 0)
                    {
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", $"bytes {start}-{installer.Length - 1}/{installer.Length}");
                    }
                    Write(response, installer, start, "application/octet-stream");
                }
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away, as a cancelled download does.
            response.Abort();
        }
    }

    private object CreateEnvelope()
    {
        var manifest = JsonSerializer.Serialize(new
        {
            version = Version,
            releaseNotes = "## What's new\n- Faster compression\n\n## Fixes\n- Fewer crashes",
            publishedAt = "2026-01-01T00:00:00Z",
            assets = new Dictionary<string, object>
            {
                [_platform] = new
                {
                    url = "downloads/" + InstallerName,
                    sha256 = Convert.ToHexString(SHA256.HashData(Installer))
                }
            }
        });
        return new
        {
            manifestPayload = manifest,
            manifestSignature = Convert.ToBase64String(_signingKey.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256)),
            publishedAt = "2026-01-01T00:00:00Z"
        };
    }

    private static void Write(HttpListenerResponse response, byte[] body, long start, string contentType)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length - start;
        response.OutputStream.Write(body, (int)start, (int)(body.Length - start));
    }
}
