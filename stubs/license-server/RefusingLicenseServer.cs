// Stand-in for the PicSmaller licence server, which cannot be had here. It listens on 127.0.0.1
// and refuses every app/v1/licenses/* call with the service's error envelope (code 21001, no data),
// so no licence, trial, refresh, recovery or status is ever granted; any other path gets 404.
// The tests compile it in and start it; it holds no keys and signs nothing.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PicSmaller.Stubs;

public sealed class RefusingLicenseServer : IDisposable
{
    public const int RefusalCode = 21001;

    private readonly HttpListener _listener = new();

    public RefusingLicenseServer()
    {
        // HttpListener cannot take port 0, so a free port is picked first.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseAddress { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var response = context.Response;
            if (context.Request.Url?.AbsolutePath.StartsWith("/app/v1/licenses/", StringComparison.Ordinal) == true)
            {
                var body = Encoding.UTF8.GetBytes(
                    $"{{\"data\":null,\"code\":{RefusalCode},\"message\":\"This stand-in licence server grants nothing.\"}}");
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
