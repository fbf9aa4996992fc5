using System.Text.Json;
using System.Text.Json.Serialization;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Uninstaller;

/// <summary>
/// Un résidu mis à l'écart : son emplacement d'origine, sa copie de sauvegarde
/// et l'état de sa suppression.
/// </summary>
public sealed class QuarantineEntry
{
    /// <summary>
    /// Kind, OriginalPath and ValueName carry the Kind, Path and ValueName of the Leftover.
    /// </summary>
    public LeftoverKind Kind { get; set; }
    public string OriginalPath { get; set; } = "";
    public string? ValueName { get; set; }
    /// <summary>Where the thing was parked instead of being deleted.</summary>
    public string? Backup { get; set; }
    /// <summary>True once the original location is really gone.</summary>
    public bool Removed { get; set; }
    /// <summary>Windows refused this time and will finish the job at next boot.</summary>
    public bool PendingReboot { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Records one program's quarantined items together with a restore point and whether they were
/// restored.
/// </summary>
public sealed class QuarantineManifest
{
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string Program { get; set; } = "";
    public string? RestorePoint { get; set; }
    public List<QuarantineEntry> Entries { get; set; } = new();
    public bool Restored { get; set; }
}
