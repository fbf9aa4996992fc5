namespace RallaTia.Core.Model;

public sealed class UpdatesInfo
{
    public DateTime? LastSuccessfulInstall { get; set; }
    /// <summary>
    /// Left null when no day count is available, which is distinct from 0 days.
    /// </summary>
    public int? DaysSinceLastInstall { get; set; }

    /// <summary>
    /// These start empty rather than null, so a fresh instance reports no entries.
    /// </summary>
    public List<UpdateEntry> Pending { get; set; } = new();
    public List<UpdateEntry> RecentFailures { get; set; } = new();
    public List<UpdateEntry> RecentInstalled { get; set; } = new();

    /// <summary>Windows Update service start type (Automatic/Manual/Disabled…).</summary>
    public string? ServiceStartType { get; set; }
    /// <summary>True when WU is paused, disabled or blocked by policy.</summary>
    public bool? UpdatesPausedOrBlocked { get; set; }
    public List<string> BlockingPolicies { get; set; } = new();
}

public sealed class UpdateEntry
{
    public DateTime? Date { get; set; }
    public string Title { get; set; } = "";
    /// <summary>KB article or patch id (e.g. KB5034441), when known.</summary>
    public string? Kb { get; set; }
    /// <summary>True when the update is a driver update.</summary>
    public bool IsDriver { get; set; }
    public string? Result { get; set; }
    public string? HResult { get; set; }
}
