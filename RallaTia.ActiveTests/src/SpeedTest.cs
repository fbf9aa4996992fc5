/*
 * Measures HTTP latency, download speed and upload speed against a base address taken from the
 * scan option, or from the build configuration if the option is absent. The SpeedResult is
 * attached to the report before any request, so an error or partial values remain visible. Latency
 * comes from repeated empty downloads. Throughput comes from Measure, which runs four concurrent
 * request loops for a fixed phase and converts the counted bytes into megabits per second. Upload
 * bodies go through ProgressContent, which reports bytes as they are written.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;

namespace RallaTia.ActiveTests;

public sealed class SpeedTest : IScanModule
{
    private static readonly TimeSpan Phase = TimeSpan.FromSeconds(8);
    private const int Streams = 4;

    public string Id => ModuleIds.SpeedTest;
    public ModuleKind Kind => ModuleKind.Analysis;
    public TimeSpan Estimate => TimeSpan.FromSeconds(25);

    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        ctx.Report.Tests ??= new ActiveTestsInfo();
        ctx.Report.Tests.Network ??= new NetworkTests();
        var result = new SpeedResult();
        ctx.Report.Tests.Network.Speed = result;

        // Up to 8 connections per server lets the four parallel streams each use their own
        // connection.
        using var http = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = 8, PooledConnectionLifetime = TimeSpan.FromMinutes(1) })
        {
            BaseAddress = new Uri(ctx.Options.GetValueOrDefault(ScanContext.SpeedTestOption, BuildConfig.SpeedTestBase)),
            Timeout = TimeSpan.FromSeconds(30),
        };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RallaTia", "1.0"));

        try
        {
            // latence : 10 requêtes sans corps, médiane des 9 dernières
            ctx.Status(Id, "Latence", 0.05);
            var lat = new List<double>();
            for (int i = 0; i < 10; i++)
            {
                var sw = Stopwatch.StartNew();
                using var resp = await http.GetAsync("/__down?bytes=0", HttpCompletionOption.ResponseHeadersRead, ct);
                lat.Add(sw.Elapsed.TotalMilliseconds);
                if (i == 0 && resp.Headers.TryGetValues("cf-meta-colo", out var colo)) result.Colo = colo.FirstOrDefault();
            }
            // The first request also carries connection setup, so it is dropped. The median of the
            // remaining nine is the fifth value once sorted.
            lat.RemoveAt(0);
            result.LatencyMs = Math.Round(Median(lat), 1);
            // Jitter uses the nine values in request order, not sorted order, giving eight
            // consecutive differences.
            result.JitterMs = Math.Round(lat.Zip(lat.Skip(1), (a, b) => Math.Abs(a - b)).Average(), 1);

            // descendant : 4 flux × 25 Mo
            ctx.Status(Id, "Débit descendant", 0.3);
            result.DownloadMbps = Math.Round(await Measure(ct, async (token, add) =>
            {
                using var resp = await http.GetAsync("/__down?bytes=25000000", HttpCompletionOption.ResponseHeadersRead, token);
                await using var s = await resp.Content.ReadAsStreamAsync(token);
                var buf = new byte[81920];
                int n;
                while ((n = await s.ReadAsync(buf, token)) > 0) add(n);
            }), 1);

            // montant : 4 flux × 4 Mo
            ctx.Status(Id, "Débit montant", 0.65);
            // The random payload is created once and shared by all four upload streams for every
            // request.
            var payload = new byte[4_000_000];
            Random.Shared.NextBytes(payload);
            result.UploadMbps = Math.Round(await Measure(ct, async (token, add) =>
            {
                using var content = new ProgressContent(payload, add);
                using var resp = await http.PostAsync("/__up", content, token);
            }), 1);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            result.Error = "délai dépassé";
        }
        catch (HttpRequestException ex)
        {
            result.Error = ex.Message;
        }
    }

    /// <summary>Lance 4 flux en boucle pendant 8 s ; l'échauffement (1 s) est exclu du débit.</summary>
    private static async Task<double> Measure(CancellationToken ct, Func<CancellationToken, Action<int>, Task> stream)
    {
        // The bytes total is shared by all streams. warmupBytes snapshots it at the first Add call
        // after 1 s, so only bytes after that point count.
        long bytes = 0, warmupBytes = 0;
        var sw = Stopwatch.StartNew();
        var warmup = TimeSpan.FromSeconds(1);
        bool warmupTaken = false;
        void Add(int n)
        {
            Interlocked.Add(ref bytes, n);
            if (!warmupTaken && sw.Elapsed >= warmup)
            {
                warmupTaken = true;
                Interlocked.Exchange(ref warmupBytes, Interlocked.Read(ref bytes));
            }
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Phase);
        await Task.WhenAll(Enumerable.Range(0, Streams).Select(async _ =>
        {
            // Each stream repeats the request until the 8-second phase ends. An HTTP failure waits
            // 200 ms and retries, while cancellation or an IO error ends only that stream.
            while (!cts.IsCancellationRequested)
            {
                try { await stream(cts.Token, Add); }
                catch (OperationCanceledException) { return; }
                catch (HttpRequestException) { await Task.Delay(200, CancellationToken.None); }
                catch (IOException) { return; }
            }
        }));
        // This rethrows only cancellation from outside. The phase's own time limit returns
        // normally.
        ct.ThrowIfCancellationRequested();
        double seconds = sw.Elapsed.TotalSeconds - (warmupTaken ? warmup.TotalSeconds : 0);
        long measured = bytes - (warmupTaken ? warmupBytes : 0);
        // For example, 8.2 s elapsed minus 1 s warm-up gives 7.2 s, and 900,000,000 measured bytes
        // give 900e6 × 8 / 7.2 / 1e6 = 1000 Mbps. If no byte arrived after 1 s, the whole run is
        // counted.
        return seconds > 0 ? measured * 8 / seconds / 1_000_000 : 0;
    }

    private static double Median(List<double> v)
    {
        var s = v.OrderBy(x => x).ToList();
        // An odd count returns the middle value. An even count averages the two middle values, so
        // [3, 1, 2, 4] gives 2.5, and an empty list gives 0.
        return s.Count == 0 ? 0 : s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }

    private sealed class ProgressContent(byte[] data, Action<int> progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            // The body is written in 65,536-byte chunks, with progress reported after each one.
            // 4,000,000 bytes make 61 full chunks plus 2,304 bytes.
            for (int i = 0; i < data.Length; i += 1 << 16)
            {
                int n = Math.Min(1 << 16, data.Length - i);
                await stream.WriteAsync(data.AsMemory(i, n), token);
                progress(n);
            }
        }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
        /// <summary>
        /// Reporting the length up front lets the request declare its body size.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = data.Length; return true; }
    }
}
