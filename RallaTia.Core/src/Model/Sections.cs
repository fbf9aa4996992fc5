/*
 * Plain mutable data classes that hold the sections of a diagnostic report: operating system,
 * storage, network, security, stability, thermal, gaming, performance levels and sensor data. Each
 * section nests its smaller classes, and every nested object and list is given a fresh instance
 * when the owner is created, so a new report can be filled member by member without null checks.
 * Members typed as nullable start as null and stay null until something sets them, which keeps an
 * unknown value apart from false or zero. No member here computes a value from another; totals,
 * percentages and flags are stored as given.
 */
namespace RallaTia.Core.Model;

/// <summary>Finding severity; the order matters (Info &lt; Warning &lt; Critical).</summary>
public enum Severity { Info, Warning, Critical }

/// <summary>
/// Activation, Tpm, Vbs, Boot, Modifications and PendingRebootReasons start as new instances, so
/// they are non-null on a fresh object.
/// </summary>
public sealed class OsInfo
{
    public string? Caption { get; set; }
    public string? Edition { get; set; }
    public string? DisplayVersion { get; set; }
    public int Build { get; set; }
    public int? Ubr { get; set; }
    public string? Architecture { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// A plain bool, unlike SecureBoot: when nothing sets it, it reads false, so "not known" and
    /// "no" look the same here.
    /// </summary>
    public bool IsWindows11 { get; set; }
    public DateTime? InstallDate { get; set; }
    public DateTime? LastBootUtc { get; set; }
    /// <summary>
    /// Stored apart from LastBootUtc; this class does not derive one from the other.
    /// </summary>
    public double? UptimeHours { get; set; }
    public string? RegisteredOwner { get; set; }
    public string? RegisteredOrganization { get; set; }
    public string? OemManufacturer { get; set; }
    public string? OemSupportUrl { get; set; }
    public ActivationInfo Activation { get; set; } = new();
    public string? FirmwareType { get; set; }
    public bool? SecureBoot { get; set; }
    public TpmInfo Tpm { get; set; } = new();
    public VbsInfo Vbs { get; set; } = new();
    public BootInfo Boot { get; set; } = new();
    /// <summary>
    /// The flag and the reasons list are set independently; nothing here keeps PendingReboot true
    /// when the list has entries.
    /// </summary>
    public bool PendingReboot { get; set; }
    public List<string> PendingRebootReasons { get; set; } = new();
    public OsModifications Modifications { get; set; } = new();
    /// <summary>Set by the analysis from the rules' support list.</summary>
    public DateTime? SupportEnd { get; set; }
    /// <summary>
    /// Nullable, so null (never set) stays distinct from false.
    /// </summary>
    public bool? IsSupported { get; set; }
}

public sealed class ActivationInfo
{
    /// <summary>
    /// Activated is nullable so an unread state stays null, while IsKms is a plain bool that
    /// defaults to false.
    /// </summary>
    public bool? Activated { get; set; }
    public string? Status { get; set; }
    public string? Channel { get; set; }
    public bool IsKms { get; set; }
    public string? KmsHost { get; set; }
}

public sealed class BootInfo
{
    /// <summary>
    /// Each timing is nullable, so any phase can be missing on its own; TotalSeconds is stored, not
    /// summed from the three phases by this class.
    /// </summary>
    public bool? FastStartup { get; set; }
    public double? FirmwareSeconds { get; set; }
    public double? WindowsSeconds { get; set; }
    public double? AppsSeconds { get; set; }
    public double? TotalSeconds { get; set; }
    public DateTime? MeasuredUtc { get; set; }
    public List<BootDelay> SlowItems { get; set; } = new();
}

public sealed class BootDelay
{
    /// <summary>
    /// Defaults to the empty string, so Name is never null on a new entry.
    /// </summary>
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public double DelaySeconds { get; set; }
}

public sealed class StorageInfo
{
    /// <summary>
    /// Both lists and Cleanup start non-null.
    /// </summary>
    public List<DiskInfo> Disks { get; set; } = new();
    public List<VolumeInfo> Volumes { get; set; } = new();
    public CleanupInfo Cleanup { get; set; } = new();
    public List<FolderSize> LargeFolders { get; set; } = new();
}

public sealed class CleanupInfo
{
    /// <summary>
    /// Every count is a long defaulting to 0; a long holds sizes past int's 2,147,483,647-byte
    /// limit.
    /// </summary>
    public long UserTempBytes { get; set; }
    public long WindowsTempBytes { get; set; }
    public long WindowsUpdateCacheBytes { get; set; }
    public long DeliveryOptimizationBytes { get; set; }
    public long CrashDumpsBytes { get; set; }
    public long RecycleBinBytes { get; set; }
    public long HiberfilBytes { get; set; }
    public long PagefileBytes { get; set; }
    public long WindowsOldBytes { get; set; }
    /// <summary>
    /// A stored total; this class does not add up the fields above, so it stays 0 unless set.
    /// </summary>
    public long RecoverableBytes { get; set; }
}

public sealed class FolderSize
{
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
}

public sealed class DiskInfo
{
    public int Number { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? Firmware { get; set; }
    public string? BusType { get; set; }
    public string? MediaType { get; set; }
    public string? HealthStatus { get; set; }
    public string? OperationalStatus { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// Partitions sit inside the disk while volumes sit in StorageInfo.Volumes; any match between a
    /// partition Letter and a volume Letter is left to the code that reads them.
    /// </summary>
    public bool IsSystemDisk { get; set; }
    /// <summary>
    /// The link values are text, so LinkDegraded is stored on its own rather than worked out from
    /// them here.
    /// </summary>
    public string? LinkCurrent { get; set; }
    public string? LinkMax { get; set; }
    public bool? LinkDegraded { get; set; }
    public List<PartitionInfo> Partitions { get; set; } = new();
    public SmartInfo Smart { get; set; } = new();
}

public sealed class PartitionInfo
{
    public int Number { get; set; }
    public string? Type { get; set; }
    public string? Letter { get; set; }
    public long SizeBytes { get; set; }
}

public sealed class SmartInfo
{
    /// <summary>
    /// A list, so more than one source can be named; each counter below is nullable and stays null
    /// unless set.
    /// </summary>
    public List<string> Sources { get; set; } = new();
    public int? TemperatureC { get; set; }
    public int? TemperatureMaxC { get; set; }
    public int? WearPercent { get; set; }
    public int? CriticalWarning { get; set; }
    public int? AvailableSparePercent { get; set; }
    public int? AvailableSpareThreshold { get; set; }
    public long? PowerOnHours { get; set; }
    public long? PowerCycles { get; set; }
    public long? UnsafeShutdowns { get; set; }
    public long? MediaErrors { get; set; }
    public long? ReadErrorsUncorrected { get; set; }
    public long? WriteErrorsUncorrected { get; set; }
    public long? ReallocatedSectors { get; set; }
    public long? PendingSectors { get; set; }
    public long? UncorrectableSectors { get; set; }
    public long? CrcErrors { get; set; }
    public double? DataWrittenTb { get; set; }
    public bool? PredictFailure { get; set; }
    /// <summary>
    /// Starts empty, so a disk with no attribute data has an empty list, not null.
    /// </summary>
    public List<SmartAttribute> Attributes { get; set; } = new();
}

public sealed class SmartAttribute
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Current { get; set; }
    public int Worst { get; set; }
    /// <summary>
    /// Threshold alone is nullable among these numbers, so an attribute can carry Current and Worst
    /// with no threshold; Failing is stored, not computed from them.
    /// </summary>
    public int? Threshold { get; set; }
    public long Raw { get; set; }
    public bool Failing { get; set; }
}

public sealed class VolumeInfo
{
    public string? Letter { get; set; }
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public long SizeBytes { get; set; }
    public long FreeBytes { get; set; }
    /// <summary>
    /// Stored as given; it is not derived from SizeBytes and FreeBytes here.
    /// </summary>
    public double FreePercent { get; set; }
    public string? DriveType { get; set; }
    public bool IsSystem { get; set; }
    public bool? DirtyBit { get; set; }
    /// <summary>
    /// Kept as text rather than a bool, so it can hold more than on or off.
    /// </summary>
    public string? BitLocker { get; set; }
}

public sealed class NetworkInfo
{
    public List<NetAdapter> Adapters { get; set; } = new();
    /// <summary>
    /// Nullable, unlike Proxy which starts as a new object, so a report with no wireless data has
    /// Wifi null.
    /// </summary>
    public WifiInfo? Wifi { get; set; }
    public ProxyInfo Proxy { get; set; } = new();
    public List<string> HostsEntries { get; set; } = new();
    public bool? InternetReachable { get; set; }
}

public sealed class NetAdapter
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Type { get; set; }
    public string? Status { get; set; }
    public long? SpeedMbps { get; set; }
    public string? MacAddress { get; set; }
    /// <summary>
    /// The address, gateway and DNS lists start empty; several values each go in as separate
    /// entries.
    /// </summary>
    public List<string> IPv4 { get; set; } = new();
    public List<string> Gateways { get; set; } = new();
    public List<string> DnsServers { get; set; } = new();
    /// <summary>
    /// IsVirtual defaults to false, while Dhcp is nullable and stays null unless set.
    /// </summary>
    public bool IsVirtual { get; set; }
    public bool? Dhcp { get; set; }
    public bool ApipaOnly { get; set; }
}

public sealed class WifiInfo
{
    public string? Ssid { get; set; }
    /// <summary>
    /// Signal percent and RSSI are separate optional values; neither is converted from the other
    /// here.
    /// </summary>
    public int? SignalPercent { get; set; }
    public int? RssiDbm { get; set; }
    public int? Channel { get; set; }
    public string? Band { get; set; }
}

public sealed class ProxyInfo
{
    /// <summary>
    /// Enabled is a plain bool defaulting to false; WinHttpProxy is held apart from Server.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Server { get; set; }
    public string? AutoConfigUrl { get; set; }
    public string? WinHttpProxy { get; set; }
}

public sealed class SecurityInfo
{
    /// <summary>
    /// A list, so several products can be recorded; IsDefender on each entry tells them apart.
    /// </summary>
    public List<AntivirusProduct> Antivirus { get; set; } = new();
    public DefenderInfo Defender { get; set; } = new();
    public FirewallInfo Firewall { get; set; } = new();
    public bool? UacEnabled { get; set; }
    /// <summary>
    /// UacLevel is nullable alongside UacEnabled, so either can be missing without the other.
    /// </summary>
    public int? UacLevel { get; set; }
    public bool? SmartScreenEnabled { get; set; }
    public List<string> LocalAdmins { get; set; } = new();
    public List<CrackEvidence> Cracks { get; set; } = new();
}

public sealed class AntivirusProduct
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public bool UpToDate { get; set; }
    public bool IsDefender { get; set; }
    public string? ExePath { get; set; }
}

public sealed class DefenderInfo
{
    public bool? AntivirusEnabled { get; set; }
    public bool? RealTimeProtection { get; set; }
    public bool? TamperProtection { get; set; }
    public int? SignatureAgeDays { get; set; }
    /// <summary>
    /// A plain bool, so it reads false when never set.
    /// </summary>
    public bool PassiveMode { get; set; }
    public bool? DisabledByPolicy { get; set; }
    public List<string> ExclusionPaths { get; set; } = new();
    public List<string> ExclusionProcesses { get; set; } = new();
    public List<string> ExclusionExtensions { get; set; } = new();
    /// <summary>
    /// The threat count and the names list are separate; nothing ties the count to the list length.
    /// </summary>
    public int RecentThreats { get; set; }
    public List<string> ThreatNames { get; set; } = new();
}

public sealed class FirewallInfo
{
    /// <summary>
    /// Each profile is nullable, so an unread profile stays null instead of showing as off.
    /// </summary>
    public bool? Domain { get; set; }
    public bool? Private { get; set; }
    public bool? Public { get; set; }
}

/// <summary>One trace of cracked software or piracy found on the PC.</summary>
public sealed class CrackEvidence
{
    /// <summary>
    /// Kind and Label default to the empty string; only Path can be null.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Path { get; set; }
}

public sealed class StabilityInfo
{
    /// <summary>
    /// Only stored; this class does not filter the lists below by it.
    /// </summary>
    public int LookbackDays { get; set; }
    public List<BsodEntry> Bsods { get; set; } = new();
    /// <summary>
    /// Individual times are kept here, while UnexpectedShutdowns is a separate count not derived
    /// from this list.
    /// </summary>
    public List<DateTime> KernelPower41 { get; set; } = new();
    public int UnexpectedShutdowns { get; set; }
    public List<EventSummary> Whea { get; set; } = new();
    public List<EventSummary> DiskErrors { get; set; } = new();
    public List<EventSummary> GpuTdr { get; set; } = new();
    public List<EventSummary> CriticalEvents { get; set; } = new();
    public List<AppCrash> AppCrashes { get; set; } = new();
    public int ThrottlingEvents { get; set; }
    public double? ReliabilityIndex { get; set; }
    public double? ReliabilityIndexMin30d { get; set; }
}

public sealed class BsodEntry
{
    public DateTime? TimeUtc { get; set; }
    /// <summary>
    /// StopCode defaults to the empty string; its name and the suspect driver are optional.
    /// </summary>
    public string StopCode { get; set; } = "";
    public string? StopCodeName { get; set; }
    public List<string> Parameters { get; set; } = new();
    public string? DumpFile { get; set; }
    public string? SuspectedDriver { get; set; }
}

public sealed class EventSummary
{
    /// <summary>
    /// One entry stands for several events of one Source and EventId, with Count and the first and
    /// last times.
    /// </summary>
    public string Source { get; set; } = "";
    public int EventId { get; set; }
    public string? Sample { get; set; }
    public int Count { get; set; }
    public DateTime? LastUtc { get; set; }
    public DateTime? FirstUtc { get; set; }
}

public sealed class AppCrash
{
    public string Application { get; set; } = "";
    /// <summary>
    /// Count, with the last time, sums up repeated crashes of one Application in a single entry.
    /// </summary>
    public int Count { get; set; }
    public string? FaultingModule { get; set; }
    public DateTime? LastUtc { get; set; }
}

public sealed class ThermalInfo
{
    public double? CpuTempC { get; set; }
    public double? GpuTempC { get; set; }
    /// <summary>"acpi-approx" when the CPU value is the ACPI thermal zone, not a core sensor.</summary>
    public string? SensorNote { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// Nullable, so a PC with no battery data has Battery null, while PowerPlan always starts as an
    /// object.
    /// </summary>
    public BatteryInfo? Battery { get; set; }
    public PowerPlanInfo PowerPlan { get; set; } = new();
}

public sealed class BatteryInfo
{
    /// <summary>
    /// Stored apart from the two capacities; this class does not compute it from them.
    /// </summary>
    public double? WearPercent { get; set; }
    public long? FullChargeCapacityMwh { get; set; }
    public long? DesignCapacityMwh { get; set; }
    public bool? OnAc { get; set; }
}

public sealed class PowerPlanInfo
{
    public string? Name { get; set; }
    public string? Guid { get; set; }
    public bool IsPowerSaver { get; set; }
}

public sealed class GamingInfo
{
    public bool? GameMode { get; set; }
    public bool? Hags { get; set; }
    public bool? HagsSupported { get; set; }
    public bool? GameDvrBackgroundRecording { get; set; }
    public bool? MouseAcceleration { get; set; }
    public bool? VbsRunning { get; set; }
    public bool? HvciRunning { get; set; }
    public bool? XmpLikelyDisabled { get; set; }
    public bool? DualChannelLikely { get; set; }
    /// <summary>
    /// A string here, unlike ThermalInfo.PowerPlan, which is a PowerPlanInfo object.
    /// </summary>
    public string? PowerPlan { get; set; }
    /// <summary>
    /// Both lists start empty.
    /// </summary>
    public List<string> RefreshRateMismatches { get; set; } = new();
    public List<string> PcieDegraded { get; set; } = new();
}

/// <summary>How a measure of this PC compares with the same hardware elsewhere.</summary>
public sealed class PerformanceLevel
{
    public string Metric { get; set; } = "";
    public string Hardware { get; set; } = "";
    /// <summary>
    /// With Value 45 and Median 60, Percent holds 75.
    /// </summary>
    public double Value { get; set; }
    public double? Median { get; set; }
    /// <summary>
    /// Count is the number of samples; Percent stays null when there are too few.
    /// </summary>
    public int Count { get; set; }
    /// <summary>Value as a percentage of the median, when enough samples exist.</summary>
    public int? Percent { get; set; }
}

/// <summary>One sensor value read at one moment.</summary>
public sealed class SensorReading
{
    public string Hardware { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>
    /// Nullable, so a sensor that gave no value keeps its name and unit with Value null.
    /// </summary>
    public double? Value { get; set; }
    public string Unit { get; set; } = "";
}

/// <summary>Minimum, maximum and average of one sensor over a scan.</summary>
public sealed class SensorStat
{
    public string Hardware { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>
    /// For three samples of 40, 50 and 60: Min 40, Max 60, Avg 50, Samples 3.
    /// </summary>
    public double Min { get; set; }
    public double Max { get; set; }
    public double Avg { get; set; }
    public int Samples { get; set; }
}
