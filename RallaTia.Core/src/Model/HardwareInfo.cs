namespace RallaTia.Core.Model;

/// <summary>
/// Every sub-object and list is created up front, so readers see empty values rather than null when
/// nothing was filled in.
/// </summary>
public sealed class HardwareInfo
{
    public SystemProduct System { get; set; } = new();
    public CpuInfo Cpu { get; set; } = new();
    public BoardInfo Motherboard { get; set; } = new();
    public BiosInfo Bios { get; set; } = new();
    public MemoryInfo Memory { get; set; } = new();
    /// <summary>
    /// May include virtual adapters; check IsVirtual before treating an entry as the machine's GPU.
    /// </summary>
    public List<GpuInfo> Gpus { get; set; } = new();
    public List<DisplayInfo> Displays { get; set; } = new();
    public List<SupportLink> SupportLinks { get; set; } = new();
    public List<ComponentCard> Cards { get; set; } = new();
}

/// <summary>A detected component card for the photo capture module.</summary>
public sealed class ComponentCard
{
    public string Kind { get; set; } = "";       // cpu | gpu | motherboard | laptop
    public string Name { get; set; } = "";
    public string? Brand { get; set; }
    public List<string> Specs { get; set; } = new();
    /// <summary>Match level: family | none — e.g. "RTX 4070" or "TUF GAMING B650".</summary>
    public string Match { get; set; } = "none";
    /// <summary>Official product image URL (CDN, no key), when known.</summary>
    public string? Image { get; set; }
    public string? ImageTitle { get; set; }
    /// <summary>Catalog page for the laptop/part when known.</summary>
    public string? Page { get; set; }
    /// <summary>Partner that made this card, shown on it instead of the default logo.</summary>
    public string? Partner { get; set; }
}

/// <summary>A vendor support/drivers/ownership link. Built from the publisher profile.</summary>
public sealed class SupportLink
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>A process currently using notable CPU and/or memory.</summary>
public sealed class ProcessUsage
{
    public string Name { get; set; } = "";
    /// <summary>% of one logical CPU core (can exceed 100 on multi-core processes). Two samples, ~0.5 s apart.</summary>
    public double CpuPercent { get; set; }
    public long MemoryBytes { get; set; }
}

public sealed class SystemProduct
{
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? Family { get; set; }
    public string? SerialNumber { get; set; }
    public string? ChassisType { get; set; }
    public bool IsLaptop { get; set; }
}

public sealed class CpuInfo
{
    public string? Name { get; set; }
    public string? Manufacturer { get; set; }
    public int Cores { get; set; }
    public int Threads { get; set; }
    public int? BaseClockMhz { get; set; }
    public int? CurrentClockMhz { get; set; }
    public int? L2CacheKb { get; set; }
    public int? L3CacheKb { get; set; }
    public string? Socket { get; set; }
    public bool? VirtualizationEnabled { get; set; }
    public int? LoadPercent { get; set; }
    /// <summary>CPU load over ~8 quiet samples, i.e. once active processes are out of the picture — system noise floor.</summary>
    public double? IdleLoadPercent { get; set; }
    /// <summary>Processes currently using the most CPU and/or memory.</summary>
    public List<ProcessUsage> TopProcesses { get; set; } = new();
}

public sealed class BoardInfo
{
    public string? Manufacturer { get; set; }
    public string? Product { get; set; }
    public string? Version { get; set; }
    public string? SerialNumber { get; set; }
}

public sealed class BiosInfo
{
    public string? Vendor { get; set; }
    public string? Version { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public double? AgeYears { get; set; }
    public string? Mode { get; set; }
    public string? SerialNumber { get; set; }
}

public sealed class MemoryInfo
{
    public long TotalBytes { get; set; }
    public long? AvailableBytes { get; set; }
    public int? UsedPercent { get; set; }
    public int? Slots { get; set; }
    /// <summary>
    /// SlotsUsed has no unknown state (0 by default) while Slots can be null, so 0 may mean it was
    /// never set.
    /// </summary>
    public int SlotsUsed { get; set; }
    public string? Type { get; set; }
    public int? ConfiguredSpeedMts { get; set; }
    public int? RatedSpeedMts { get; set; }
    /// <summary>
    /// These flags carry three states; null is distinct from false.
    /// </summary>
    public bool? XmpLikelyDisabled { get; set; }
    public bool? DualChannelLikely { get; set; }
    public bool? MixedModules { get; set; }
    public List<MemoryModule> Modules { get; set; } = new();
    public long? CommitLimitBytes { get; set; }
    public long? PagefileBytes { get; set; }
}

public sealed class MemoryModule
{
    public string? Locator { get; set; }
    public string? Bank { get; set; }
    public string? Manufacturer { get; set; }
    public string? PartNumber { get; set; }
    public string? SerialNumber { get; set; }
    public long CapacityBytes { get; set; }
    public int? SpeedMts { get; set; }
    public int? ConfiguredSpeedMts { get; set; }
    /// <summary>Rated speed decoded from the module's part number, when recognised.</summary>
    public int? PartNumberSpeedMts { get; set; }
    public string? Type { get; set; }
}

public sealed class GpuInfo
{
    public string? Name { get; set; }
    public string? Vendor { get; set; }
    public string? DriverVersion { get; set; }
    public DateTime? DriverDate { get; set; }
    public int? DriverAgeDays { get; set; }
    public long? VramBytes { get; set; }
    public string? PnpId { get; set; }
    public string? Status { get; set; }
    public int? ErrorCode { get; set; }
    public bool IsIntegrated { get; set; }
    public string? PcieCurrentLink { get; set; }
    public string? PcieMaxLink { get; set; }
    public bool? PcieLinkDegraded { get; set; }
    public double? TemperatureC { get; set; }
    public string? DriverMarketingVersion { get; set; }
    public string? LatestDriverVersion { get; set; }
    public string? LatestDriverUrl { get; set; }
    public bool? DriverOutdated { get; set; }
    public bool? ResizableBar { get; set; }
    public long? Bar1Bytes { get; set; }

    /// <summary>Not real hardware — a remote-display or recording pseudo-adapter (Parsec,
    /// IddSample…). These are never "the GPU" in a report.</summary>
    public bool IsVirtual { get; set; }

    /// <summary>
    /// Case-insensitive, culture-invariant substring match: a listed word anywhere in the name
    /// counts, e.g. "Microsoft Hyper-V Video" matches "Hyper-V". LooksVirtual also returns true for
    /// any PnP id starting with ROOT\, SWD\ or USB\, whatever the name. The trailing backslash
    /// keeps an id like "ROOTED" from matching. A null or empty id falls back to the name alone,
    /// and a null name with no such id gives false.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex VirtualNames = new(
        "Parsec|Virtual Display|Virtual Monitor|Virtual Adapter|Remote Display|Remote Desktop|" +
        "Indirect Display|IddSample|spacedesk|Citrix|VMware SVGA|VirtualBox|Hyper-V|DisplayLink|" +
        "Duet Display|Splashtop|AnyDesk|TeamViewer|Luminon|GameViewer|Sunshine|Moonlight|" +
        "Meta Virtual|Oculus|Virtual Desktop|Mirror Driver|USB Mobile Monitor",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Software-only or USB devices carry a SWD, ROOT or USB instance id, or a telltale
    /// name — the virtual-GPU signature.</summary>
    public static bool LooksVirtual(string? name, string? pnpId)
        => (pnpId?.Length > 0 && (pnpId.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase)
            || pnpId.StartsWith("SWD\\", StringComparison.OrdinalIgnoreCase)
            || pnpId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)))
           || (name is not null && VirtualNames.IsMatch(name));
}

public sealed class DisplayInfo
{
    public string? Name { get; set; }
    public string? Adapter { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int CurrentRefreshHz { get; set; }
    public int MaxRefreshHz { get; set; }
    public int MaxWidth { get; set; }
    public int MaxHeight { get; set; }
    public bool Primary { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public int? Year { get; set; }
    public double? SizeInches { get; set; }
    public string? Connection { get; set; }
    public bool? HdrSupported { get; set; }
    public bool? HdrEnabled { get; set; }
}
