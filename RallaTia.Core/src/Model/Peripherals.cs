/*
 * Data classes for peripheral findings: PeripheralsInfo groups USB, audio and printer lists, each
 * initialized empty.
 */
namespace RallaTia.Core.Model;

public sealed class PeripheralsInfo
{
    public List<DeviceEntry> Usb { get; set; } = new();
    public List<DeviceEntry> Audio { get; set; } = new();
    public List<PrinterEntry> Printers { get; set; } = new();
}

public sealed class DeviceEntry
{
    public string Name { get; set; } = "";
    public string? Status { get; set; }
    /// <summary>
    /// ErrorCode is nullable, so a missing code stays distinct from zero.
    /// </summary>
    public int? ErrorCode { get; set; }
    public string? Manufacturer { get; set; }
}

public sealed class PrinterEntry
{
    public string Name { get; set; } = "";
    public string? Status { get; set; }
    public bool IsDefault { get; set; }
    public bool IsNetwork { get; set; }
    /// <summary>
    /// The queue counts are plain ints and read as zero when never set.
    /// </summary>
    public int JobsInQueue { get; set; }
    public int ErrorJobs { get; set; }
    public string? Driver { get; set; }
}
