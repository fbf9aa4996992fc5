using System.Management;

namespace RallaTia.Core.Platform;

/// <summary>System Restore points, through WMI's SystemRestore class (needs elevation).</summary>
public static class RestorePoint
{
    /// <summary>Throws when Windows refuses or fails to create the point.</summary>
    public static void Create(string description)
    {
        using var cls = new ManagementClass(new ManagementScope(@"root\default"), new ManagementPath("SystemRestore"), null);
        using var input = cls.GetMethodParameters("CreateRestorePoint");
        input["Description"] = description;
        input["RestorePointType"] = 12; // MODIFY_SETTINGS
        input["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
        using var output = cls.InvokeMethod("CreateRestorePoint", input, null);
        var code = Convert.ToUInt32(output?["ReturnValue"] ?? 1u);
        if (code != 0) throw new InvalidOperationException($"CreateRestorePoint: {code}");
    }
}

/// <summary>Decides what may be handed to the shell to open.</summary>
public static class SafeOpen
{
    private static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
    { ".html", ".htm", ".pdf", ".json", ".md", ".txt", ".png", ".jpg", ".webp", ".csv", ".log" };

    /// <summary>An http(s) address, an existing folder, or an existing document file; never a program or script.</summary>
    public static bool IsSafe(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        if (Uri.TryCreate(target, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
            return true;
        if (!Path.IsPathFullyQualified(target)) return false;
        return Directory.Exists(target) || (File.Exists(target) && Documents.Contains(Path.GetExtension(target)));
    }
}
