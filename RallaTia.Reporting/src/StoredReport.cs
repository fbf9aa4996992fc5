namespace RallaTia.Reporting;

/// <summary>Summary of an archived report.</summary>
public sealed record StoredReport(string Folder, string Id, DateTime CreatedUtc, string? Machine, string Profile, int? Score, int Findings);

/// <summary>Public share of a report (id + URL).</summary>
public sealed class ShareInfo
{
    /// <summary>
    /// Both strings start empty, never null, until assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime SharedUtc { get; set; }
}
