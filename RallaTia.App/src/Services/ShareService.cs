using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RallaTia.Core;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Net;
using RallaTia.Reporting;

namespace RallaTia.App.Services;

/// <summary>shares a report through the online API: a masked copy goes up, the code comes back</summary>
public static class ShareService
{
    public static bool Available => BuildConfig.OnlineEnabled;

    public static string ServerHost => new Uri(BuildConfig.ServerBaseUrl).Host;

    /// <summary>the share code in groups of four, easier to read out</summary>
    public static string Display(string id) => string.Join(" ", id.Chunk(4).Select(c => new string(c)));

    public static async Task<ShareInfo> ShareAsync(DiagReport report, string folder)
    {
        var prefs = AppState.Prefs;
        using var api = new ApiClient();
        var up = await api.UploadAsync(Mask(report, prefs), prefs.ShareDiscord, CancellationToken.None, prefs.SharePublic);
        var share = new ShareInfo { Id = up.Id, Url = up.Url, SharedUtc = DateTime.UtcNow };
        ReportStore.SaveShare(folder, share);
        return share;
    }

    /// <summary>
    /// a copy of the report without what the preferences mask: names, serial numbers, network
    /// identifiers; each masked value, longest first, is also replaced wherever else it appears
    /// in the report's text (paths, evidence)
    /// </summary>
    public static DiagReport Mask(DiagReport report, Preferences prefs)
    {
        var copy = Json.Deserialize<DiagReport>(Json.Serialize(report))!;
        var secrets = new List<string?>();
        if (prefs.MaskNames)
        {
            secrets.AddRange([copy.Meta.MachineName, copy.Meta.UserName, copy.Os?.RegisteredOwner, copy.Os?.RegisteredOrganization]);
            secrets.AddRange((copy.Security?.LocalAdmins ?? []).SelectMany(a => new[] { a, a.Split('\\')[^1] }));
            copy.Meta.MachineName = copy.Meta.UserName = null;
            if (copy.Os is { } os) os.RegisteredOwner = os.RegisteredOrganization = null;
            copy.Security?.LocalAdmins.Clear();
        }
        if (prefs.MaskSerials && copy.Hardware is { } hw)
        {
            secrets.AddRange([hw.System.SerialNumber, hw.Motherboard.SerialNumber, hw.Bios.SerialNumber]);
            secrets.AddRange(hw.Memory.Modules.Select(m => m.SerialNumber));
            hw.System.SerialNumber = hw.Motherboard.SerialNumber = hw.Bios.SerialNumber = null;
            hw.Memory.Modules.ForEach(m => m.SerialNumber = null);
        }
        if (prefs.MaskSerials && copy.Storage is { } st)
        {
            secrets.AddRange(st.Disks.Select(d => d.SerialNumber));
            st.Disks.ForEach(d => d.SerialNumber = null);
        }
        if (prefs.MaskNetwork && copy.Network is { } net)
        {
            foreach (var a in net.Adapters)
            {
                secrets.AddRange([a.MacAddress, .. a.IPv4, .. a.Gateways, .. a.DnsServers]);
                a.MacAddress = null;
                a.IPv4.Clear(); a.Gateways.Clear(); a.DnsServers.Clear();
            }
            if (net.Wifi is { } w) { secrets.Add(w.Ssid); w.Ssid = null; }
        }
        var words = secrets.OfType<string>().Where(s => s.Trim().Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(s => s.Length).ToList();
        if (words.Count == 0) return copy;
        var rx = new Regex($@"(?<![\w.])(?:{string.Join("|", words.Select(Regex.Escape))})(?![\w])", RegexOptions.IgnoreCase);
        // enums written as numbers: the strings left are the report's text values, and names are
        // not values, so property names and enum values stay intact
        var numericEnums = new JsonSerializerOptions(Json.Options);
        numericEnums.Converters.Clear();
        var root = JsonSerializer.SerializeToNode(copy, numericEnums);
        MaskText(root, rx);
        return root.Deserialize<DiagReport>(Json.Options)!;
    }

    private static void MaskText(JsonNode? node, Regex rx)
    {
        var children = node switch { JsonObject o => o.Select(p => p.Value), JsonArray a => a, _ => [] };
        foreach (var child in children.ToList())
            if (child is JsonValue v && v.TryGetValue(out string? s)) v.ReplaceWith(rx.Replace(s, "***")); else MaskText(child, rx);
    }
}
