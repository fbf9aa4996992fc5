/*
 * Serves a small HTTP/1.1 API and web assets on the loopback interface, one request per
 * connection. Start binds the first free candidate port and runs AcceptLoop in the background.
 * AcceptLoop hands each client to Handle, with a semaphore capping concurrent handlers. Handle
 * reads the header block, checks the Host header and method, and routes the path to the report
 * callback, ReportStore, HardwareImageStore or WebAssets. Each answer goes out through Send, which
 * closes the connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RallaTia.Core;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Reporting;

namespace RallaTia.LocalWeb;

/// <summary>Local-only GUI and API. Binds only to the loopback address.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Caps concurrent handlers at 16; a slot taken in AcceptLoop is released in the handler's
    /// finally block, even if Handle throws.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(16);
    private readonly TcpListener _listener;
    /// <summary>
    /// Invoked on every /api/current request, so the reports served are whatever the callback
    /// returns at request time, not at start-up.
    /// </summary>
    private readonly Func<(DiagReport? report, DiagReport? previous)> _current;
    public int Port { get; }
    /// <summary>
    /// Drops the port only when bound to the preferred port; port 8081, for example, yields the
    /// configured host name followed by :8081.
    /// </summary>
    public string BaseUrl =>
        Port == BuildConfig.LocalPreferredPort ? $"http://{BuildConfig.LocalHostName}/" : $"http://{BuildConfig.LocalHostName}:{Port}/";

    private LocalServer(TcpListener listener, int port, Func<(DiagReport?, DiagReport?)> current)
    {
        _listener = listener;
        Port = port;
        _current = current;
    }

    /// <summary>Starts on port 80 when available, otherwise 8080-8099, then any free port.</summary>
    public static LocalServer Start(Func<(DiagReport? report, DiagReport? previous)> current)
    {
        // Candidate order is the preferred port, then 8080 to 8099 (Range(8080, 20) yields twenty
        // values), then 0, which lets the operating system pick any free port; the first that
        // starts wins.
        foreach (var port in new[] { BuildConfig.LocalPreferredPort }.Concat(Enumerable.Range(8080, 20)).Append(0))
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            // Hard rule: a localhost tool must never listen on the network.
            listener.Server.ExclusiveAddressUse = true;
            try
            {
                listener.Start(32);
                // The bound port is read back from the endpoint because, for candidate 0, the
                // requested number is not the port actually used.
                var server = new LocalServer(listener, ((IPEndPoint)listener.LocalEndpoint).Port, current);
                _ = Task.Run(server.AcceptLoop);
                return server;
            }
            catch (SocketException)
            {
                listener.Stop();
            }
        }
        throw new InvalidOperationException("Aucun port local disponible");
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation from Dispose or a stopped listener makes the accept throw, and any
            // exception ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; }
            // While waiting up to two seconds for a slot, no further connection is accepted.
            if (!await _slots.WaitAsync(TimeSpan.FromSeconds(2)))
            {
                client.Dispose();  // all handlers busy: shed load instead of queueing
                continue;
            }
            _ = Task.Run(async () =>
            {
                try { await Handle(client); } finally { _slots.Release(); }
            });
        }
    }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 10000;
                using var stream = client.GetStream();
                // This 10-second token bounds only the header read, so a client sending bytes
                // slowly cannot hold a slot past it.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var head = await ReadHeader(stream, deadline.Token);
                // Null means the peer closed, the header exceeded 16 KiB, or no blank line
                // arrived; nothing is sent back.
                if (head == null) return;
                var lines = head.Split("\r\n");
                var start = lines[0].Split(' ');
                if (start.Length < 2) { await Send(stream, 400, "text/plain", Encoding.ASCII.GetBytes("Bad request"), false); return; }
                var method = start[0];
                // The query string is dropped and percent-escapes are decoded before the later
                // checks, so %2e%2e is seen as .. by the path test below.
                var path = Uri.UnescapeDataString(start[1].Split('?')[0]);
                // DNS rebinding guard: only loopback host names are served.
                var hostName = lines.Skip(1).Select(l => l.Split(':', 2))
                    .Where(p => p.Length == 2 && p[0].Trim().Equals("Host", StringComparison.OrdinalIgnoreCase))
                    .Select(p => p[1].Trim()).FirstOrDefault() ?? "";
                // The port is cut off and the name lower-cased, so Localhost:8080 compares as
                // localhost; a missing Host header gives an empty name and a 403.
                var bareHost = hostName.Split(':')[0].ToLowerInvariant();
                if (bareHost != BuildConfig.LocalHostName && bareHost != "localhost" && bareHost != "127.0.0.1")
                {
                    await Send(stream, 403, "text/plain", Encoding.ASCII.GetBytes("Forbidden"), false);
                    return;
                }
                if (method is not ("GET" or "HEAD"))
                {
                    await Send(stream, 405, "text/plain", Encoding.ASCII.GetBytes("Method not allowed"), false);
                    return;
                }
                bool headOnly = method == "HEAD";
                if (path == "/api/current")
                {
                    var (report, previous) = _current();
                    if (report == null) { await Send(stream, 404, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"no-report\"}"), headOnly); return; }
                    await SendJson(stream, new { hw = report, bench = previous }, headOnly); return;
                }
                if (path.StartsWith("/api/report/", StringComparison.Ordinal))
                {
                    var id = path["/api/report/".Length..];
                    // Ids with any non-alphanumeric character become not-found without touching
                    // the store; an empty id passes, since All is true on an empty sequence.
                    var report = id.All(char.IsLetterOrDigit) ? ReportStore.Load(id) : null;
                    if (report == null) { await Send(stream, 404, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"not-found\"}"), headOnly); return; }
                    await SendJson(stream, new { hw = report, bench = ReportStore.Previous(report) }, headOnly); return;
                }
                if (path == "/api/history")
                {
                    await SendJson(stream, ReportStore.List().Select(r => new
                    {
                        id = r.Id, createdUtc = r.CreatedUtc, machine = r.Machine, profile = r.Profile, score = r.Score, findings = r.Findings
                    }), headOnly); return;
                }
                if (path.StartsWith("/img/hw/", StringComparison.Ordinal))
                {
                    var img = HardwareImageStore.TryRead(path["/img/hw/".Length..]);
                    if (img == null) { await Send(stream, 404, "text/plain", Encoding.ASCII.GetBytes("Not found"), headOnly); return; }
                    await Send(stream, 200, "image/webp", img, headOnly); return;
                }

                if (path.Contains("..") || path.Contains('\\')) { await Send(stream, 404, "text/plain", Encoding.ASCII.GetBytes("Not found"), headOnly); return; }
                // The root maps to index.html; other paths lose their leading slash to form the
                // asset name.
                var asset = WebAssets.Get(path == "/" ? "index.html" : path.TrimStart('/'));
                if (asset == null) { await Send(stream, 404, "text/plain", Encoding.ASCII.GetBytes("Not found"), headOnly); return; }
                await Send(stream, 200, WebAssets.ContentType(path == "/" ? "index.html" : path), asset, headOnly);
            }
            catch { /* drop malformed request */ }
        }
    }

    /// <summary>
    /// Reads until the blank line ending the header block, re-decoding the whole buffer after each
    /// read so a terminator split across reads is still found. Returns the text before it, or null
    /// on close or when 16 KiB fill without one; bytes after the terminator are ignored.
    /// </summary>
    private static async Task<string?> ReadHeader(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var total = 0;
        while (total < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) return null;
            total += n;
            var text = Encoding.ASCII.GetString(buffer, 0, total);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        return null;
    }

    private static Task SendJson(NetworkStream stream, object value, bool headOnly) =>
        Send(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(value)), headOnly);

    private static async Task Send(NetworkStream stream, int status, string contentType, byte[] body, bool headOnly)
    {
        string reason = status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        var header =
            $"HTTP/1.1 {status} {reason}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n" +
            "Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'\r\n" +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
        // For HEAD, Content-Length still reports the body size that GET would send.
        if (!headOnly) await stream.WriteAsync(body);
    }

    public void Dispose()
    {
        // Cancel comes first so the pending accept ends, then the listener stops, and only then
        // are the token source and semaphore disposed.
        _cts.Cancel();
        _listener.Stop();
        _cts.Dispose();
        _slots.Dispose();
    }
}
