/*
 * Driver data with three parts: devices reporting a problem, third-party driver entries, and two
 * counts. The counts are plain settable integers, not derived from ThirdPartyDrivers.
 */
namespace RallaTia.Core.Model;

public sealed class DriversInfo
{
    public List<ProblemDevice> ProblemDevices { get; set; } = new();
    public List<DriverEntry> ThirdPartyDrivers { get; set; } = new();
    public int UnsignedCount { get; set; }
    public int OldDriverCount { get; set; }
}

public sealed class ProblemDevice
{
    public string Name { get; set; } = "";
    public string? PnpId { get; set; }
    public string? Class { get; set; }
    public int ErrorCode { get; set; }
    public string? ErrorText { get; set; }
}

public sealed class DriverEntry
{
    public string Device { get; set; } = "";
    public string? Provider { get; set; }
    public string? Version { get; set; }
    public DateTime? Date { get; set; }
    public int? AgeDays { get; set; }
    /// <summary>
    /// Nullable, so a signature state that could not be read (null) stays distinct from a known
    /// unsigned driver (false).
    /// </summary>
    public bool? Signed { get; set; }
    public string? InfName { get; set; }
    public string? Class { get; set; }
}
