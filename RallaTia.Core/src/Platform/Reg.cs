using Microsoft.Win32;

namespace RallaTia.Core.Platform;

/// <summary>
/// Registry reads. The default view is the 64-bit one (the native view of a 64-bit Windows).
/// A missing key, denied access or a platform without a registry gives null or empty, never an
/// exception.
/// </summary>
public static class Reg
{
    public static object? Value(RegistryHive hive, string path, string name, RegistryView view = RegistryView.Registry64)
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
            return k?.GetValue(name);
        }
        catch { return null; }
    }

    public static string? Str(RegistryHive hive, string path, string name, RegistryView view = RegistryView.Registry64)
        => Value(hive, path, name, view) as string;

    /// <summary>A DWORD, or a QWORD or decimal string that fits.</summary>
    public static int? Int(RegistryHive hive, string path, string name, RegistryView view = RegistryView.Registry64)
        => Value(hive, path, name, view) switch
        {
            int i => i,
            long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
            string s when int.TryParse(s, out var p) => p,
            _ => null,
        };

    public static bool KeyExists(RegistryHive hive, string path, RegistryView view = RegistryView.Registry64)
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
            return k != null;
        }
        catch { return false; }
    }

    public static IEnumerable<string> SubKeys(RegistryHive hive, string path, RegistryView view = RegistryView.Registry64)
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
            return k?.GetSubKeyNames() ?? [];
        }
        catch { return []; }
    }

    /// <summary>Every value of a key by name (case-insensitive); a value that cannot be read is null.</summary>
    public static Dictionary<string, object?> Values(RegistryHive hive, string path, RegistryView view = RegistryView.Registry64)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var k = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
            if (k == null) return d;
            foreach (var n in k.GetValueNames())
            {
                try { d[n] = k.GetValue(n); } catch { d[n] = null; }
            }
        }
        catch { }
        return d;
    }

    /// <summary>A read-only key, or null; the caller disposes it.</summary>
    public static RegistryKey? Open(RegistryHive hive, string path, RegistryView view = RegistryView.Registry64)
    {
        try { return RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path); }
        catch { return null; }
    }

    /// <summary>SIDs of the user hives loaded under HKU, without the _Classes hives and service accounts.</summary>
    public static IEnumerable<string> LoadedUserSids() =>
        SubKeys(RegistryHive.Users, "").Where(s => s.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
                                                 && !s.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>"HKLM", "HKCU", "HKU" or "HKCR", as reg.exe writes them.</summary>
    public static string HivePrefix(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => "HKLM",
        RegistryHive.CurrentUser => "HKCU",
        RegistryHive.Users => "HKU",
        RegistryHive.ClassesRoot => "HKCR",
        RegistryHive.CurrentConfig => "HKCC",
        _ => hive.ToString(),
    };
}
