/*
 * Measures network reachability and then DNS lookup times, and appends the results to the report's
 * NetworkTests. RunAsync builds a list of ping targets, either from the scan option or from the
 * IPv4 gateway plus fixed public servers. It pings each target through PingAsync and reports
 * progress as it goes. It then resolves either the option's entries or four fixed names, giving
 * each lookup a 5-second limit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;

namespace RallaTia.ActiveTests;

public sealed class NetworkTest : IScanModule
{
    private const int Count = 20;

    public string Id => ModuleIds.NetTest;
    public ModuleKind Kind => ModuleKind.Analysis;
    public TimeSpan Estimate => TimeSpan.FromSeconds(25);

    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        ctx.Report.Tests ??= new ActiveTestsInfo();
        var net = ctx.Report.Tests.Network ??= new NetworkTests();

        var targets = new List<(string label, string host)>();
        // The scan's "net.targets" option replaces the gateway and the public servers, and its
        // addresses are resolved in place of the public names below.
        var local = ctx.Options.GetValueOrDefault(ScanContext.NetTargetsOption)?
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => IPEndPoint.TryParse(t, out var ep) ? ep.Address.ToString() : t).ToArray();
        if (local is not null) targets.AddRange(local.Select(t => (t, t)));
        else
        {
            string? gw = GatewayAddress();
            if (gw is not null) targets.Add(("gateway", gw));
            targets.Add(("Cloudflare", "1.1.1.1"));
            targets.Add(("Google", "8.8.8.8"));
            targets.Add(("google.com", "www.google.com"));
        }

        int i = 0;
        foreach (var (label, host) in targets)
        {
            // Dividing by targets.Count + 1 keeps the last ping step below 1.
            ctx.Status(Id, $"Ping {label}", i++ / (double)(targets.Count + 1));
            net.Pings.Add(await PingAsync(label, host, ct));
        }

        // With four targets, the ping steps report 0, 0.2, 0.4 and 0.6 before this fixed 0.9.
        ctx.Status(Id, "Résolution DNS", 0.9);
        foreach (string host in local ?? ["www.microsoft.com", "www.wikipedia.org", "www.cloudflare.com", "store.steampowered.com"])
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                var addrs = await Dns.GetHostAddressesAsync(host, cts.Token);
                net.Dns.Add(new DnsResult { Host = host, Ok = addrs.Length > 0, Ms = Math.Round(sw.Elapsed.TotalMilliseconds, 1) });
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                net.Dns.Add(new DnsResult { Host = host, Ok = false, Error = ex is OperationCanceledException ? "délai dépassé" : ex.Message });
            }
        }
    }

    private static async Task<PingResult> PingAsync(string label, string host, CancellationToken ct)
    {
        var r = new PingResult { Label = label, Target = host };
        var rtts = new List<double>();
        using var ping = new Ping();
        for (int n = 0; n < Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            // Sent is incremented before the attempt, so a PingException or a timeout still counts
            // as a lost packet.
            r.Sent++;
            try
            {
                var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(1000), cancellationToken: ct);
                if (reply.Status == IPStatus.Success)
                {
                    r.Received++;
                    rtts.Add(reply.RoundtripTime);
                }
            }
            catch (PingException) { }
            await Task.Delay(150, ct);
        }
        // For example, 20 sent and 17 received gives 15.0 % loss.
        r.LossPercent = Math.Round((r.Sent - r.Received) * 100.0 / r.Sent, 1);
        if (rtts.Count > 0)
        {
            r.AvgMs = Math.Round(rtts.Average(), 1);
            r.MinMs = rtts.Min();
            r.MaxMs = rtts.Max();
            // Jitter is the mean absolute difference between consecutive successful round trips.
            // Round trips of 10, 14 and 11 ms give (4 + 3) / 2 = 3.5 ms.
            r.JitterMs = rtts.Count > 1 ? Math.Round(rtts.Zip(rtts.Skip(1), (a, b) => Math.Abs(a - b)).Average(), 1) : 0;
        }
        return r;
    }

    private static string? GatewayAddress()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var gw = nic.GetIPProperties().GatewayAddresses
                .FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                     && !g.Address.Equals(IPAddress.Any));
            if (gw is not null) return gw.Address.ToString();
        }
        return null;
    }
}
