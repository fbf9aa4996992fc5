/*
 * Turns the report's network section and its network test results into findings through ctx.Add.
 * Each finding carries an id, an optional subject, template values, observed and expected text,
 * and a source label. Thresholds come from ctx.T, with the value given in the call as the default.
 * Adapter, Wi-Fi and offline checks run only when Report.Network is present. Ping, DNS and speed
 * checks run only when Tests.Network is present, and either half can run without the other.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>
/// Réseau : APIPA, lien lent, Wi-Fi faible, DNS en panne / lent,
/// ping perdu / élevé / gigue, passerelle lente, débit bas.
/// </summary>
public sealed class NetworkAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var net = ctx.Report.Network;
        if (net != null)
        {
            // Only physical adapters whose sole addresses are APIPA ones are reported. Their IPv4
            // list is the observed value.
            foreach (var a in net.Adapters.Where(a => a.ApipaOnly && !a.IsVirtual))
                ctx.Add("net.apipa", a.Name, new Dictionary<string, object?> { ["adapter"] = a.Name }, string.Join(", ", a.IPv4), source: "GetAdaptersAddresses");

            // The list of physical adapters that are up is also used by the 2.4 GHz check below to
            // tell whether any Ethernet link is active.
            var up = net.Adapters.Where(a => !a.IsVirtual && a.Status == "Up").ToList();
            // Null or zero speed is skipped. For example, a 100 Mb/s Ethernet link is flagged, but
            // a 1000 Mb/s one is not.
            foreach (var a in up.Where(a => a.Type == "Ethernet" && a.SpeedMbps is > 0 and <= 100))
                ctx.Add("net.link.slow", a.Name, new Dictionary<string, object?> { ["adapter"] = a.Name, ["speed"] = a.SpeedMbps }, $"{a.SpeedMbps} Mb/s", "1000 Mb/s", source: "NetworkInterface.Speed");

            if (net.Wifi is { } w)
            {
                if (w.SignalPercent is int sig)
                {
                    // The comparison is strict, so with the default 40 a signal of 39 % is flagged
                    // and 40 % is not. RSSI is appended only when known.
                    if (sig < ctx.T("wifiWeakPct", 40))
                        ctx.Add("net.wifi.weak", null, new Dictionary<string, object?> { ["signal"] = sig }, $"{sig} %{(w.RssiDbm is { } r ? $" ({r} dBm)" : "")}", $"{ctx.T("wifiWeakPct", 40)} %", source: "WlanQueryInterface");
                    // This runs only when the signal is known, and fires only if no physical
                    // Ethernet adapter is up.
                    if (w.Band == "2.4 GHz" && up.All(a => a.Type != "Ethernet"))
                        ctx.Add("net.wifi.24ghz", null, null, $"{w.Band}, canal {w.Channel}", source: "WlanGetNetworkBssList");
                }
            }

            // A null value means unknown and raises nothing.
            if (net.InternetReachable == false)
                ctx.Add("net.offline", null, null, null, source: "Ping + DNS");
        }

        var nt = ctx.Report.Tests?.Network;
        if (nt == null) return;

        // Ping
        foreach (var p in nt.Pings.Where(p => p.Sent > 0))
        {
            // A fully lost gateway raises nothing. The continue keeps a fully lost target from
            // also producing loss, latency or jitter findings.
            if (p.Received == 0)
            {
                if (p.Label != "gateway")
                    ctx.Add("net.ping.unreachable", p.Target, new Dictionary<string, object?> { ["target"] = p.Label + " (" + p.Target + ")" }, "100 %", source: $"ICMP");
                continue;
            }
            // The same finding switches to Critical at the second threshold. With the defaults, 5
            // % loss is a Warning and 12 % is Critical.
            if (p.LossPercent >= ctx.T("pingLossWarnPct", 2))
                ctx.Add("net.ping.loss", p.Target, new Dictionary<string, object?> { ["target"] = p.Label, ["loss"] = p.LossPercent }, $"{p.LossPercent:0.#} %", $"{ctx.T("pingLossWarnPct", 2)} %", source: $"ICMP ×{p.Sent}", severity: p.LossPercent >= ctx.T("pingLossCritPct", 10) ? Severity.Critical : Severity.Warning);
            // The gateway is excluded here because it has its own, lower threshold below (15 ms by
            // default).
            if (p.Label != "gateway" && p.AvgMs is { } avg && avg >= ctx.T("latencyWarnMs", 100))
                ctx.Add("net.latency.high", p.Target, new Dictionary<string, object?> { ["target"] = p.Label, ["ms"] = Math.Round((double)p.AvgMs!) }, $"{p.AvgMs:0} ms", $"{ctx.T("latencyWarnMs", 100)} ms", source: "ICMP");
            if (p.JitterMs is { } j && j >= ctx.T("jitterWarnMs", 30))
                ctx.Add("net.jitter.high", p.Target, new Dictionary<string, object?> { ["target"] = p.Label, ["ms"] = Math.Round(j) }, $"{p.JitterMs:0} ms", $"{ctx.T("jitterWarnMs", 30)} ms", source: "ICMP");
            if (p.Label == "gateway" && p.AvgMs is { } gavg && gavg >= ctx.T("gatewayLatencyWarnMs", 15))
                ctx.Add("net.gateway.slow", p.Target, new Dictionary<string, object?> { ["ms"] = Math.Round((double)p.AvgMs!) }, $"{p.AvgMs:0} ms", $"{ctx.T("gatewayLatencyWarnMs", 15)} ms", source: "ICMP");
        }

        // DNS
        var failed = nt.Dns.Where(d => !d.Ok).ToList();
        // Failure needs at least one lookup, and every lookup must have failed. Otherwise the
        // average is taken over successful lookups, with a missing Ms counted as 0. DefaultIfEmpty
        // keeps Average from throwing on an empty sequence. For example, 150 and 300 ms average to
        // 225, which is slow at the default 200.
        if (nt.Dns.Count > 0 && failed.Count == nt.Dns.Count)
            ctx.Add("net.dns.fail", null, source: "Dns.GetHostAddresses", evidence: failed.Select(d => $"{d.Host}: {d.Error}").ToList());
        else if (nt.Dns.Where(d => d.Ok).Select(d => d.Ms ?? 0).DefaultIfEmpty(0).Average() >= ctx.T("dnsSlowMs", 200))
            ctx.Add("net.dns.slow", null, source: "Dns.GetHostAddresses", evidence: nt.Dns.Select(d => $"{d.Host}: {d.Ms:0} ms").ToList());

        // Only download speed is compared. Upload is shown beside it, and in the values a missing
        // upload becomes 0.
        if (nt.Speed is { DownloadMbps: { } dl } && dl < ctx.T("speedLowMbps", 10))
            ctx.Add("net.speed.low", null, new Dictionary<string, object?> { ["down"] = Math.Round(dl, 1), ["up"] = Math.Round(nt.Speed.UploadMbps ?? 0, 1) }, $"{dl:0.#} / {nt.Speed.UploadMbps:0.#} Mb/s", $"{ctx.T("speedLowMbps", 10)} Mb/s", source: "speed.cloudflare.com");
    }
}
