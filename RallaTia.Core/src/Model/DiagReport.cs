using System.Text.Json.Serialization;

namespace RallaTia.Core.Model;

/// <summary>
/// Module sections start null and are present only when set. Findings and Errors start as empty
/// lists.
/// </summary>
public sealed class DiagReport
{
    /// <summary>
    /// Stamped into every new ReportMeta. A deserialized report keeps the version stored in its
    /// JSON when there is one, because the setter overwrites the default.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public ReportMeta Meta { get; set; } = new();

    public HardwareInfo? Hardware { get; set; }
    public OsInfo? Os { get; set; }
    public StorageInfo? Storage { get; set; }
    public NetworkInfo? Network { get; set; }
    public SoftwareInfo? Software { get; set; }
    public DriversInfo? Drivers { get; set; }
    public SecurityInfo? Security { get; set; }
    public StabilityInfo? Stability { get; set; }
    public ThermalInfo? Thermal { get; set; }
    public GamingInfo? Gaming { get; set; }
    public UpdatesInfo? Updates { get; set; }
    public PeripheralsInfo? Peripherals { get; set; }
    public ActiveTestsInfo? Tests { get; set; }
    public StressInfo? Stress { get; set; }
    public ScoreInfo? Score { get; set; }
    public ReinstallAdvice? Reinstall { get; set; }

    public List<Finding> Findings { get; set; } = new();
    public List<ModuleError> Errors { get; set; } = new();
}

public sealed class ReportMeta
{
    public int SchemaVersion { get; set; } = DiagReport.CurrentSchemaVersion;
    public string ToolVersion { get; set; } = "";
    /// <summary>
    /// A fresh 32-hex-digit id (format "N", no dashes) is made on each construction, and
    /// deserialization replaces it when the JSON holds one.
    /// </summary>
    public string ReportId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Construction time in UTC, replaced the same way when a report is read back.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public double DurationSeconds { get; set; }
    public bool IsAdmin { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
    public string? RulesVersion { get; set; }
    public string Profile { get; set; } = "";
    public List<string> Modules { get; set; } = new();
    /// <summary>
    /// The French default matches the French fallback in LocText.Get.
    /// </summary>
    public string Language { get; set; } = "fr";
    /// <summary>Catégories masquées centralement (entreprise) — leur score sort du calcul global.</summary>
    public List<string> MaskedCategories { get; set; } = new();
}

public sealed class ModuleError
{
    public string Module { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Maps a language code to text. Keys compare case-insensitively, so "FR" and "fr" are the same
/// entry.
/// </summary>
public sealed class LocText : Dictionary<string, string>
{
    public LocText() : base(StringComparer.OrdinalIgnoreCase) { }

    public LocText(string fr, string en) : this()
    {
        this["fr"] = fr;
        this["en"] = en;
    }

    /// <summary>
    /// Falls back from the requested language to French, then to the first value in dictionary
    /// order, then to an empty string. E.g. {"en": "Disk"} asked for "de" gives "Disk".
    /// </summary>
    public string Get(string lang)
        => TryGetValue(lang, out var v) ? v
           : TryGetValue("fr", out var fr) ? fr
           : Values.FirstOrDefault() ?? "";
}

public sealed class Finding
{
    /// <summary>
    /// Key joins Id and Instance with a colon, e.g. "disk.free" and "C" give "disk.free:C". An
    /// empty Instance still adds the colon; only null leaves Id alone.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>Distinguishes several findings sharing one rule id (e.g. a disk-free finding per volume).</summary>
    public string? Instance { get; set; }

    /// <summary>Unique key: rule id, plus the instance when there is one (disks, drives).</summary>
    public string Key => Instance is null ? Id : $"{Id}:{Instance}";
    public string Category { get; set; } = "";
    public Severity Severity { get; set; }
    public LocText Title { get; set; } = new();
    public LocText Simple { get; set; } = new();
    public LocText Action { get; set; } = new();
    public int Penalty { get; set; }
    public string? FixId { get; set; }
    public TechDetails Tech { get; set; } = new();

    /// <summary>Soft-uninstall target, as published by the catalog (see <c>FixCatalog.UninstallTargets</c>).</summary>
    public string? UninstallTarget { get; set; }

    /// <summary>Weight of the reasons to wipe Windows (&gt;0 only); the weights add up into
    /// <see cref="ReinstallAdvice"/>.</summary>
    public int ReinstallWeight { get; set; }

    /// <summary>True when this problem pretty much only a clean reinstall can fix.</summary>
    public bool ForcesReinstall { get; set; }
}

public sealed class TechDetails
{
    public string? Measured { get; set; }
    public string? Threshold { get; set; }
    public string? Source { get; set; }
    public List<string> Evidence { get; set; } = new();
}

public sealed class ScoreInfo
{
    public int Global { get; set; }
    public Dictionary<string, int> Categories { get; set; } = new();
    public List<ScoreDeduction> Deductions { get; set; } = new();
    public string? CapReason { get; set; }
}

public sealed class ScoreDeduction
{
    public string FindingKey { get; set; } = "";
    public string Category { get; set; } = "";
    public int Points { get; set; }
}

/// <summary>Verdict on whether a clean Windows reinstall is recommended, and what would need
/// reinstalling afterwards.</summary>
public sealed class ReinstallAdvice
{
    /// <summary>
    /// Stored as given; nothing here derives it from Weight and Threshold.
    /// </summary>
    public bool Recommended { get; set; }
    /// <summary>Sum of the weights of the reasons detected.</summary>
    public int Weight { get; set; }
    /// <summary>Weight from which the recommendation is triggered.</summary>
    public int Threshold { get; set; }
    public List<string> Reasons { get; set; } = new();
    public List<string> DriversToReinstall { get; set; } = new();
    public List<string> ProgramsToReinstall { get; set; } = new();
}

public static class Categories
{
    public const string Hardware = "hardware";
    public const string Storage = "storage";
    public const string System = "system";
    public const string Security = "security";
    public const string Stability = "stability";
    public const string Performance = "performance";
    public const string Network = "network";
    public const string Software = "software";

    /// <summary>
    /// A category constant left out of All is missed by anything that loops over All.
    /// </summary>
    public static readonly string[] All =
    { Hardware, Storage, System, Security, Stability, Performance, Network, Software };
}
