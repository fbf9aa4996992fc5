// Stand-in for the speed-test server that RallaTia.ActiveTests.SpeedTest calls (the address in
// BuildConfig.SpeedTestBase cannot be reached here). It serves the two endpoints SpeedTest uses,
// on loopback only: GET /__down?bytes=N sends N bytes, POST /__up reads and discards the body.
using System.Net;
using System.Net.Sockets;

namespace SpeedTestServer;

public sealed class SpeedTestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public string BaseUrl { get; }

    public SpeedTestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    private static async Task Serve(HttpListenerContext c)
    {
        try
        {
            var path = c.Request.Url!.AbsolutePath;
            if (c.Request.HttpMethod == "GET" && path == "/__down")
            {
                long n = long.TryParse(c.Request.QueryString["bytes"], out var b) ? b : 0;
                c.Response.ContentLength64 = n;
                var chunk = new byte[64 * 1024];
                for (long sent = 0; sent < n; sent += chunk.Length)
                    await c.Response.OutputStream.WriteAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, n - sent)));
            }
            else if (c.Request.HttpMethod == "POST" && path == "/__up")
            {
                await c.Request.InputStream.CopyToAsync(Stream.Null);
                c.Response.ContentLength64 = 0;
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
        catch { try { c.Response.Abort(); } catch { } }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
        try { _loop.Wait(2000); } catch { }
    }
}
