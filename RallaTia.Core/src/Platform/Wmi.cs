using System.Globalization;
using System.Management;

namespace RallaTia.Core.Platform;

/// <summary>WMI queries, each row copied into a <see cref="WmiRow"/>.</summary>
public static class Wmi
{
    public const string Cimv2 = @"root\cimv2";
    public const string Storage = @"root\Microsoft\Windows\Storage";
    public const string WmiRoot = @"root\wmi";

    /// <summary>Throws what WMI throws (ManagementException, or PlatformNotSupportedException off Windows).</summary>
    public static List<WmiRow> Query(string ns, string wql, int timeoutSec = 30)
    {
        var opts = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(timeoutSec), ReturnImmediately = true, Rewindable = false };
        using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql), opts);
        var rows = new List<WmiRow>();
        foreach (var o in searcher.Get())
            using (o) rows.Add(WmiRow.From(o));
        return rows;
    }

    /// <summary>Never throws: empty on any failure.</summary>
    public static List<WmiRow> TryQuery(string ns, string wql, int timeoutSec = 30)
    {
        try { return Query(ns, wql, timeoutSec); }
        catch { return new List<WmiRow>(); }
    }

    public static WmiRow? First(string ns, string wql) => TryQuery(ns, wql).FirstOrDefault();

    /// <summary>Calls a method on the first object the query finds; null when there is none or the call fails.</summary>
    public static ManagementBaseObject? InvokeOnFirst(string ns, string wql, string method, IDictionary<string, object>? inParams = null)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql));
            foreach (ManagementObject o in searcher.Get())
            {
                using (o)
                {
                    var input = o.GetMethodParameters(method);
                    if (inParams != null)
                        foreach (var (k, v) in inParams) input[k] = v;
                    return o.InvokeMethod(method, input, null);
                }
            }
        }
        catch { }
        return null;
    }
}

/// <summary>One WMI object: raw property values by name (case-insensitive) with typed readers.</summary>
public sealed class WmiRow : Dictionary<string, object?>
{
    public WmiRow() : base(StringComparer.OrdinalIgnoreCase) { }

    internal static WmiRow From(ManagementBaseObject o)
    {
        var r = new WmiRow();
        foreach (var p in o.Properties) r[p.Name] = p.Value;
        return r;
    }

    private object? Raw(string name) => TryGetValue(name, out var v) ? v : null;

    public string? Str(string name) => Raw(name) switch
    {
        null => null,
        string s => s,
        var v => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    public int? Int(string name) => Num(name, v => Convert.ToInt32(v, CultureInfo.InvariantCulture));
    public long? Long(string name) => Num(name, v => Convert.ToInt64(v, CultureInfo.InvariantCulture));
    public double? Dbl(string name) => Num(name, v => Convert.ToDouble(v, CultureInfo.InvariantCulture));

    public bool? Bool(string name) => Raw(name) switch
    {
        bool b => b,
        string s when bool.TryParse(s, out var b) => b,
        null => null,
        var v => Num(name, x => Convert.ToInt64(x, CultureInfo.InvariantCulture)) is { } n ? n != 0 : null,
    };

    /// <summary>A CIM datetime ("yyyymmddHHMMSS.mmmmmmsUUU") as local time.</summary>
    public DateTime? Date(string name)
    {
        var s = Str(name);
        if (string.IsNullOrWhiteSpace(s)) return null;
        try { return ManagementDateTimeConverter.ToDateTime(s); }
        catch { return null; }
    }

    /// <summary>Never null: empty when the property is missing or not an array.</summary>
    public string[] StrArray(string name) => Raw(name) switch
    {
        string[] a => a,
        Array a => a.Cast<object?>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "").ToArray(),
        _ => [],
    };

    /// <summary>An array property converted element by element (ushort[] or uint[] to int[], …); empty when absent.</summary>
    public T[] Array<T>(string name)
    {
        if (Raw(name) is not System.Array a) return [];
        try { return a.Cast<object>().Select(x => (T)Convert.ChangeType(x, typeof(T), CultureInfo.InvariantCulture)).ToArray(); }
        catch { return []; }
    }

    private T? Num<T>(string name, Func<object, T> conv) where T : struct
    {
        var v = Raw(name);
        if (v is null || v is Array) return null;
        try { return conv(v); }
        catch { return null; }
    }
}
