/*
 * Gathers a network snapshot into ctx.Report.Network: the adapter list, Wi-Fi, proxy settings,
 * hosts-file entries and an Internet reachability test. Collect creates one NetworkInfo, attaches
 * it to the report first, then fills it in stages, calling ctx.Status with progress 0.1, 0.4, 0.6
 * and 0.85 as it goes. Each stage runs in its own ctx.Safe call and writes only its own fields of
 * that shared object. Adapters are filtered, mapped to NetAdapter with their MAC formatted by
 * FormatMac, then re-sorted.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using RallaTia.Collectors.Native;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Collectors;

public sealed class NetworkCollector : CollectorBase
{
    public override string Id => ModuleIds.Network;

    /// <summary>
    /// Matched case-insensitively as substrings of an adapter's description or name; one hit sets
    /// IsVirtual, which only affects that flag and the sort order.
    /// </summary>
    private static readonly string[] VirtualMarkers =
    {
        "Virtual", "Hyper-V", "VMware", "VirtualBox", "TAP-", "WireGuard", "Loopback",
        "Npcap", "ZeroTier", "Tailscale", "Wintun", "OpenVPN", "Bluetooth", "WAN Miniport",
        "Teredo", "Kernel Debug", "Microsoft Wi-Fi Direct"
    };

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var net = new NetworkInfo();
        ctx.Report.Network = net;

        ctx.Status(Id, "Cartes réseau", 0.1);
        ctx.Safe(Id, () =>
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces, absent hardware, and names ending in a hyphen
                // plus four digits (e.g. "X-0001") are dropped before any IP properties are read.
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                if (ni.OperationalStatus == OperationalStatus.NotPresent)
                    continue;
                if (Regex.IsMatch(ni.Name, @"-\d{4}$")) continue;

                IPInterfaceProperties props = ni.GetIPProperties();
                List<string> ipv4 = props.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()).ToList();
                string desc = ni.Description;

                // Type maps the common kinds to labels, falls back to the enum name for any other
                // defined value, and gives "Virtuel" for an undefined numeric value. Speed is in
                // bits per second, so 1_000_000_000 gives SpeedMbps 1000, while zero or negative
                // gives null. Gateways keep IPv4 only, whereas DNS servers keep every address
                // family.
                var adapter = new NetAdapter
                {
                    Name = ni.Name,
                    Description = desc,
                    Type = ni.NetworkInterfaceType switch
                    {
                        NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                            or NetworkInterfaceType.FastEthernetT => "Ethernet",
                        NetworkInterfaceType.Ppp => "PPP",
                        var t when Enum.IsDefined(t) => t.ToString(),
                        _ => "Virtuel"
                    },
                    Status = ni.OperationalStatus.ToString(),
                    SpeedMbps = ni.Speed > 0 ? ni.Speed / 1_000_000 : null,
                    MacAddress = FormatMac(ni.GetPhysicalAddress()),
                    IPv4 = ipv4,
                    Gateways = props.GatewayAddresses
                        .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(g => g.Address.ToString()).ToList(),
                    DnsServers = props.DnsAddresses.Select(d => d.ToString()).ToList(),
                    IsVirtual = VirtualMarkers.Any(m => desc.Contains(m, StringComparison.OrdinalIgnoreCase)
                                                        || ni.Name.Contains(m, StringComparison.OrdinalIgnoreCase))
                };
                try
                {
                    // GetIPv4Properties can throw on some interfaces; the exception is swallowed
                    // and Dhcp keeps its default.
                    adapter.Dhcp = props.GetIPv4Properties()?.IsDhcpEnabled;
                }
                catch
                {
                }

                // Adresse 169.254.x.x (APIPA) avec statut Up = échec probable d'obtention DHCP.
                adapter.ApipaOnly = ni.OperationalStatus == OperationalStatus.Up &&
                                    ipv4.Count > 0 &&
                                    ipv4.All(a => a.StartsWith("169.254.", StringComparison.Ordinal));
                net.Adapters.Add(adapter);
            }

            // false sorts before true, so physical adapters come first, then those that are Up,
            // then by name.
            net.Adapters = net.Adapters.OrderBy(a => a.IsVirtual).ThenBy(a => a.Status != "Up")
                .ThenBy(a => a.Name).ToList();
        });

        // ---------------------------------------------------------- Wi-Fi
        ctx.Status(Id, "Wi-Fi", 0.4);
        ctx.Safe(Id, () => net.Wifi = Wlan.Current());

        // ---------------------------------------------------------- Proxy & hosts
        ctx.Status(Id, "Proxy et fichier hosts", 0.6);
        ctx.Safe(Id, () =>
        {
            // Enabled is true only when ProxyEnable reads exactly 1; Server and AutoConfigUrl are
            // stored as returned.
            net.Proxy.Enabled = Reg.Int(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable") == 1;
            net.Proxy.Server = Reg.Str(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer");
            net.Proxy.AutoConfigUrl = Reg.Str(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL");
            // Proxy WinHTTP (assistance, services) stocké en binaire.
            if (Reg.Value(RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections",
                    "WinHttpSettings") is byte[] b && b.Length >= 16)
            {
                // The blob needs at least 16 bytes; the int at offset 8 is tested for bit 0x2, and
                // the int at offset 12 gives the length of an ASCII string starting at offset 16,
                // read only if it fits inside the array.
                int flags = BitConverter.ToInt32(b, 8);
                int len = BitConverter.ToInt32(b, 12);
                if ((flags & 0x2) != 0 && len > 0 && 16 + len <= b.Length)
                    net.Proxy.WinHttpProxy = Encoding.ASCII.GetString(b, 16, len);
            }
        });

        ctx.Safe(Id, () =>
        {
            // If the hosts file is missing, HostsEntries stays empty.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // 127.0.0.1 localhost / ::1 localhost sont normaux : on les ignore.
                if (parts.Length >= 2 &&
                    parts.Skip(1).All(p => p.Equals("localhost", StringComparison.OrdinalIgnoreCase))) continue;
                net.HostsEntries.Add(string.Join(' ', parts));
                // Reading stops once 500 entries have been kept.
                if (net.HostsEntries.Count >= 500) break;
            }
        });

        // ---------------------------------------------------------- Accès Internet
        ctx.Status(Id, "Accès Internet", 0.85);
        ctx.Safe(Id, () =>
        {
            // The scan's "net.targets" option replaces the public servers (address[:port], 443 by
            // default). Each server gets 3 s, and a refused connection moves on to the next one.
            bool reachable = false;
            foreach (var target in ctx.Options.GetValueOrDefault(ScanContext.NetTargetsOption, "1.1.1.1,8.8.8.8")
                         .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // An entry without a port parses with port 0, which is then replaced by 443.
                var ep = IPEndPoint.Parse(target);
                if (ep.Port == 0) ep.Port = 443;
                using var client = new TcpClient(ep.AddressFamily);
                // Wait returns false on timeout, so reachable stays false; a refused connection
                // surfaces as AggregateException and is ignored. The using disposes the client at
                // the end of every iteration, before the next target is tried.
                try { reachable = client.ConnectAsync(ep).Wait(TimeSpan.FromSeconds(3)) && client.Connected; }
                catch (AggregateException) { }
                if (reachable) break;
            }
            // True only if some target connected; false if none did or if the option yields an
            // empty list.
            net.InternetReachable = reachable;
        });
    }

    private static string? FormatMac(PhysicalAddress mac)
    {
        byte[] bytes = mac.GetAddressBytes();
        // Six bytes become colon-separated uppercase hex pairs such as "0A:1B:2C:3D:4E:5F"; any
        // other length, including an empty address, returns null.
        return bytes.Length == 6 ? string.Join(":", bytes.Select(x => x.ToString("X2"))) : null;
    }
}
