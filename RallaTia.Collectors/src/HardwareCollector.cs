/*
 * Fills the report's hardware section on Windows from WMI, registry values, native calls, the
 * process list and nvidia-smi output. Collect creates one HardwareInfo, attaches it to the report
 * first, then runs each step inside ctx.Safe, so a failing step leaves the earlier results in
 * place and the later steps still run. The idle CPU sampling runs before the processor query
 * because that query replaces hw.Cpu and carries the sampled values over. Memory and GPU details
 * come from helper methods that return new objects. The public static helpers for part-number
 * speeds, driver versions and serial cleaning use no shared state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RallaTia.Collectors.Native;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Collectors;

public sealed class HardwareCollector : CollectorBase
{
    public override string Id => ModuleIds.Hardware;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(5);

    /// <summary>
    /// Status fractions rise from 0.02 to 0.90 in call order, so a new step should get a fraction
    /// between its neighbours.
    /// </summary>
    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var hw = new HardwareInfo();
        // The report gets the object before anything is filled in, so whatever ctx.Safe steps
        // succeed stay visible even if a later step throws.
        ctx.Report.Hardware = hw;

        ctx.Status(Id, "Usage du processeur au repos", 0.02);
        // This blocks for about three seconds of sampling and must run before the processor step
        // below, which copies its two results into the new CpuInfo.
        ctx.Safe(Id, () => BackgroundLoad(hw.Cpu));
        ctx.Status(Id, "Système et carte mère", 0.05);
        ctx.Safe(Id, () =>
        {
            var cs = Wmi.First(@"root\cimv2", "SELECT Manufacturer, Model, SystemFamily, PCSystemType FROM Win32_ComputerSystem");
            hw.System.Manufacturer = cs?.Str("Manufacturer");
            hw.System.Model = cs?.Str("Model");
            hw.System.Family = cs?.Str("SystemFamily");
            var chassis = Wmi.First(@"root\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure")?.Array<int>("ChassisTypes") ?? [];
            int[] mobile = [8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32];
            // A machine counts as a laptop if either source says so, and when WMI returns nothing
            // for both, chassis is empty and the result is false.
            hw.System.IsLaptop = cs?.Int("PCSystemType") == 2 || chassis.Any(c => mobile.Contains(c));
            // Only the first reported chassis type is named, even when the enclosure lists
            // several.
            hw.System.ChassisType = chassis.Length > 0 ? ChassisName(chassis[0]) : null;
            var sp = Wmi.First(@"root\cimv2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
            hw.System.SerialNumber = CleanSerial(sp?.Str("IdentifyingNumber"));
            var bb = Wmi.First(@"root\cimv2", "SELECT Manufacturer, Product, Version, SerialNumber FROM Win32_BaseBoard");
            hw.Motherboard = new BoardInfo
            {
                Manufacturer = bb?.Str("Manufacturer"), Product = bb?.Str("Product"),
                Version = bb?.Str("Version"), SerialNumber = CleanSerial(bb?.Str("SerialNumber")),
            };
            var bios = Wmi.First(@"root\cimv2", "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS");
            hw.Bios = new BiosInfo
            {
                Vendor = bios?.Str("Manufacturer"), Version = bios?.Str("SMBIOSBIOSVersion"),
                ReleaseDate = bios?.Date("ReleaseDate"), SerialNumber = CleanSerial(bios?.Str("SerialNumber")),
                Mode = Kernel32.GetFirmwareType(out var fw) ? fw == 2 ? "UEFI" : fw == 1 ? "BIOS" : null : null,
            };
            // Age uses 365.25-day years rounded to one decimal. For example, 1096 days gives 3.0.
            if (hw.Bios.ReleaseDate is { } bd) hw.Bios.AgeYears = Math.Round((DateTime.Now - bd).TotalDays / 365.25, 1);
        });

        // CPU
        ctx.Status(Id, "Processeur", 0.20);
        ctx.Safe(Id, () =>
        {
            // Cores and threads are summed over every processor row, so multi-socket machines
            // report totals, while name, clocks and caches come only from the first row.
            var cpus = Wmi.Query(@"root\cimv2",
                "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, CurrentClockSpeed, L2CacheSize, L3CacheSize, SocketDesignation, VirtualizationFirmwareEnabled, LoadPercentage FROM Win32_Processor");
            var c = cpus.FirstOrDefault();
            if (c is null) return;
            // Replacing hw.Cpu with a new object would drop the BackgroundLoad results, so they
            // are read here and put back.
            var idle = hw.Cpu.IdleLoadPercent;          // garder la mesure faite plus tôt
            var top = hw.Cpu.TopProcesses;
            hw.Cpu = new CpuInfo
            {
                IdleLoadPercent = idle,
                TopProcesses = top,
                Name = Regex.Replace(c.Str("Name") ?? "", @"\s+", " "), Manufacturer = c.Str("Manufacturer"),
                Cores = cpus.Sum(x => x.Int("NumberOfCores") ?? 0),
                Threads = cpus.Sum(x => x.Int("NumberOfLogicalProcessors") ?? 0),
                BaseClockMhz = c.Int("MaxClockSpeed"), CurrentClockMhz = c.Int("CurrentClockSpeed"),
                L2CacheKb = c.Int("L2CacheSize"), L3CacheKb = c.Int("L3CacheSize"),
                Socket = c.Str("SocketDesignation"), VirtualizationEnabled = c.Bool("VirtualizationFirmwareEnabled"),
                LoadPercent = c.Int("LoadPercentage"),
            };
        });

        // Mémoire
        ctx.Status(Id, "Mémoire vive", 0.35);
        ctx.Safe(Id, () => hw.Memory = CollectMemory());

        // GPU
        ctx.Status(Id, "Cartes graphiques", 0.55);
        ctx.Safe(Id, () => hw.Gpus = CollectGpus(ctx));

        // Écrans
        ctx.Status(Id, "Écrans", 0.90);
        ctx.Safe(Id, () =>
        {
            var monitors = DisplayConfig.Read();   // noms EDID par GDI device name
            hw.Displays = Displays.Enumerate().Select(d =>
            {
                // Displays are paired with DisplayConfig entries by GDI device name, ignoring
                // case. Unmatched displays keep only what Enumerate produced.
                var m = monitors.FirstOrDefault(x => string.Equals(x.GdiDevice, d.Gdi, StringComparison.OrdinalIgnoreCase));
                if (m is not null)
                {
                    // When there is no friendly name, the enumerated name is kept. Model is
                    // overwritten even when that value is null.
                    d.Info.Name = m.FriendlyName ?? d.Info.Name;
                    d.Info.Model = m.FriendlyName;
                    d.Info.Manufacturer = m.Manufacturer;
                    d.Info.Year = m.Year;
                    d.Info.SizeInches = m.SizeInches;
                    d.Info.Connection = m.Connection;
                    d.Info.HdrSupported = m.HdrSupported;
                    d.Info.HdrEnabled = m.HdrEnabled;
                }
                return d.Info;
            }).ToList();
        });
    }

    /// <summary>
    /// Combines the native memory status with WMI rows for memory arrays, modules and page files,
    /// then derives summary flags from the module list.
    /// </summary>
    private static MemoryInfo CollectMemory()
    {
        var mem = new MemoryInfo();
        if (Kernel32.Memory() is { } ms)
        {
            mem.TotalBytes = (long)ms.ullTotalPhys;
            mem.AvailableBytes = (long)ms.ullAvailPhys;
            // These fields keep their defaults when Kernel32.Memory yields nothing. TotalBytes is
            // then rebuilt from the modules further down.
            mem.UsedPercent = (int)ms.dwMemoryLoad;
            mem.CommitLimitBytes = (long)ms.ullTotalPageFile;
        }
        // Only arrays whose Use is missing or 3 are counted. A total of 0 becomes null, meaning
        // the slot count is unknown, not that there are no slots.
        int slotsTotal = Wmi.TryQuery(@"root\cimv2", "SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray")
            .Where(a => a.Int("Use") is null or 3).Sum(a => a.Int("MemoryDevices") ?? 0);
        mem.Slots = slotsTotal > 0 ? slotsTotal : null;

        foreach (var m in Wmi.Query(@"root\cimv2",
                     "SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, SerialNumber, DeviceLocator, BankLabel, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
        {
            var mod = new MemoryModule
            {
                Locator = m.Str("DeviceLocator"), Bank = m.Str("BankLabel"),
                Manufacturer = m.Str("Manufacturer"), PartNumber = m.Str("PartNumber"),
                SerialNumber = CleanSerial(m.Str("SerialNumber")),
                CapacityBytes = m.Long("Capacity") ?? 0,
                SpeedMts = m.Int("Speed"), ConfiguredSpeedMts = m.Int("ConfiguredClockSpeed"),
                Type = m.Int("SMBIOSMemoryType") switch
                {
                    26 => "DDR4", 34 => "DDR5", 30 => "LPDDR4", 35 => "LPDDR5", 24 => "DDR3", 27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", _ => null,
                },
            };
            mod.PartNumberSpeedMts = SpeedFromPartNumber(mod.PartNumber);
            mem.Modules.Add(mod);
        }
        // Summing module capacities is only a fallback for when the native call supplied no total.
        if (mem.TotalBytes == 0) mem.TotalBytes = mem.Modules.Sum(x => x.CapacityBytes);
        mem.SlotsUsed = mem.Modules.Count;
        // The first module with a recognised type sets the overall type. In a mix, the later
        // modules' types are ignored.
        mem.Type = mem.Modules.Select(x => x.Type).FirstOrDefault(t => t is not null);
        // The lowest positive configured speed is used. With no positive value, DefaultIfEmpty
        // supplies null and Min returns null.
        mem.ConfiguredSpeedMts = mem.Modules.Select(x => x.ConfiguredSpeedMts).Where(x => x > 0).DefaultIfEmpty().Min();
        // The rated speed is the highest of the part-number speeds and the WMI speeds. If both are
        // zero or missing, it is stored as null.
        var rated = Math.Max(
            mem.Modules.Select(x => x.PartNumberSpeedMts ?? 0).DefaultIfEmpty(0).Max(),
            mem.Modules.Select(x => x.SpeedMts ?? 0).DefaultIfEmpty(0).Max());
        mem.RatedSpeedMts = Math.Max(rated, 0) > 0 ? Math.Max(rated, 0) : null;
        // XMP : fréquence configurée sur une vitesse JEDEC, notablement en dessous de la vitesse nominale
        if (mem.ConfiguredSpeedMts is { } configured and > 0 && mem.RatedSpeedMts is { } ratedMts)
        {
            int[] jedec = mem.Type == "DDR5" ? JedecDdr5 : mem.Type == "DDR4" ? JedecDdr4 : [];
            // Configured speed must be within 34 MT/s of a JEDEC step and at least 200 below the
            // rated speed. For example, DDR4 configured at 3200 with a rated speed of 3600: 3200
            // matches exactly and 400 ≥ 200, so the flag is true.
            mem.XmpLikelyDisabled = jedec.Length > 0 && jedec.Any(j => Math.Abs(j - configured) <= 34) && (ratedMts - configured >= 200);
        }
        // Mode bicanal
        if (mem.Modules.Count == 1) mem.DualChannelLikely = false;
        else if (mem.Modules.Count >= 2)
        {
            // canal extrait du DeviceLocator/BankLabel (DIMM_A2, ChannelB-DIMM0, P0 CHANNEL A DIMM 0…)
            var chans = mem.Modules.Select(m => ChannelOf(m.Locator, m.Bank)).ToList();
            // If any module's channel cannot be read, DualChannelLikely keeps its default instead
            // of being guessed. With channels A, B, A, B there are two distinct values, so it is
            // true.
            if (chans.All(c => c is not null)) mem.DualChannelLikely = chans.Distinct().Count() >= 2;
        }
        // Modules count as the same only when part number and capacity both match. Two identical
        // part numbers with different capacities count as mixed.
        mem.MixedModules = mem.Modules.Count >= 2 && mem.Modules.Select(m => m.PartNumber + m.CapacityBytes).Distinct().Count() > 1;

        var pf = Wmi.TryQuery(@"root\cimv2", "SELECT AllocatedBaseSize FROM Win32_PageFileUsage");
        // AllocatedBaseSize is in megabytes, so each value is multiplied by 1024 twice. The field
        // is set only when at least one page-file row exists.
        if (pf.Count > 0) mem.PagefileBytes = pf.Sum(p => (p.Long("AllocatedBaseSize") ?? 0) * 1024L * 1024L);
        return mem;
    }

    /// <summary>
    /// Tries vendor part-number patterns in a fixed order and returns the first match. Some
    /// patterns hold the speed in hundreds or tens, so it is scaled. For example, KF436C17 gives 36
    /// × 100 = 3600 and PVS416G360C18 gives 360 × 10 = 3600.
    /// </summary>
    public static int? SpeedFromPartNumber(string? pn)
    {
        if (string.IsNullOrWhiteSpace(pn)) return null;
        // The input is trimmed and upper-cased here, so the anchored patterns below only need
        // upper-case letters.
        pn = pn.Trim().ToUpperInvariant();
        Match m;
        // F4-3600C16… F5-6400J…
        if ((m = Regex.Match(pn, @"^F[45]-(\d{4})")).Success) return int.Parse(m.Groups[1].Value);
        // CMK32GX4M2Z3600C18
        if ((m = Regex.Match(pn, @"^CM[A-Z0-9]+M\d[A-Z](\d{4})C")).Success) return int.Parse(m.Groups[1].Value);
        // KF436C17 / KF560C36
        if ((m = Regex.Match(pn, @"^KF[45](\d{2})C")).Success) return int.Parse(m.Groups[1].Value) * 100;
        // HX436C17 / HX560C36
        if ((m = Regex.Match(pn, @"^HX[45](\d{2})C")).Success) return int.Parse(m.Groups[1].Value) * 100;
        // Crucial : BL2G32C16U4B / CP16G36… (vitesse en centaines)
        if ((m = Regex.Match(pn, @"^(?:BL|CP|BLS)\d+G(\d{2})C")).Success) return int.Parse(m.Groups[1].Value) * 100;
        // vitesse suivie de HC : …3200HC16…
        if ((m = Regex.Match(pn, @"(\d{4})HC\d")).Success) return int.Parse(m.Groups[1].Value);
        // Patriot PVS416G360C18 / PVS378G360C17
        if ((m = Regex.Match(pn, @"^PV[A-Z]?\d+G(\d{3})C")).Success) return int.Parse(m.Groups[1].Value) * 10;
        // Kingston HX4-4000C18 → "-####C"
        if ((m = Regex.Match(pn, @"[-_](\d{4})C\d{2}")).Success) return int.Parse(m.Groups[1].Value);
        // Null means no pattern matched. The caller then relies on the WMI speed alone for the
        // rated value.
        return null;
    }

    // Extrait la lettre de canal (A..H) du DeviceLocator / BankLabel SMBIOS.
    // Formes reconnues : CHANNEL A, DIMM_A1 / DIMM A1, A1.
    private static string? ChannelOf(string? locator, string? bank)
    {
        // The locator is tried before the bank label, and the first pattern that matches in either
        // string decides. For example, ChannelB-DIMM0 matches the first pattern and gives B.
        foreach (var s in new[] { locator, bank })
        {
            if (string.IsNullOrEmpty(s)) continue;
            var m = Regex.Match(s, @"CHANNEL\s*([A-H])", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
            m = Regex.Match(s, @"DIMM[_\s-]?([A-H])\d", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
            m = Regex.Match(s, @"^([A-H])\d", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>
    /// Each WMI video controller becomes one GpuInfo, with temperature, PCIe link and BAR1 details
    /// added from other sources.
    /// </summary>
    private static List<GpuInfo> CollectGpus(ScanContext ctx)
    {
        // Telemetry is read once and later matched to each adapter by exact name, ignoring case.
        // An adapter with no matching entry gets a null temperature.
        var telem = D3dkmt.Read();
        var list = new List<GpuInfo>();
        foreach (var v in Wmi.Query(@"root\cimv2",
                     "SELECT Name, AdapterCompatibility, DriverVersion, DriverDate, PNPDeviceID, Status, ConfigManagerErrorCode, AdapterRAM FROM Win32_VideoController"))
        {
            var name = v.Str("Name") ?? "GPU";
            var vendor = v.Str("AdapterCompatibility") ?? "";
            var g = new GpuInfo
            {
                Name = name, Vendor = vendor,
                DriverVersion = v.Str("DriverVersion"),
                DriverDate = v.Date("DriverDate"),
                PnpId = v.Str("PNPDeviceID"), Status = v.Str("Status"),
                ErrorCode = v.Int("ConfigManagerErrorCode"),
                VramBytes = VramFromRegistry(name) ?? v.Long("AdapterRAM"),
            };
            if (g.DriverDate is { } dd) g.DriverAgeDays = (int)(DateTime.Now - dd).TotalDays;
            // IsIntegrated and VramBytes are set before ReadPcieLink and NvidiaBar1 run, because
            // those methods read them.
            g.IsIntegrated = IsIntegrated(name, vendor);
            g.IsVirtual = GpuInfo.LooksVirtual(name, g.PnpId);
            g.TemperatureC = telem.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.TemperatureC;
            if (g.PnpId is not null && g.PnpId.StartsWith("PCI", StringComparison.OrdinalIgnoreCase))
                ctx.Safe("hardware.pcie", () => ReadPcieLink(g));
            g.DriverMarketingVersion = MarketingVersion(g);
            if (vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                ctx.Safe("hardware.rebar", () => NvidiaBar1(g));
            list.Add(g);
        }
        return list;
    }

    // Charge au repos échantillonnée sur ~3 s, et processus les plus actifs sur la même période
    private static void BackgroundLoad(CpuInfo cpu)
    {
        // Capture des temps processeur de départ
        int cores = Environment.ProcessorCount;
        // Maps each process ID to its name and CPU time at the start. Processes that cannot be
        // read are skipped and every Process object is disposed.
        var baseline = new Dictionary<int, (string name, TimeSpan cpu)>();
        foreach (var p in Process.GetProcesses())
        {
            try { baseline[p.Id] = (p.ProcessName, p.TotalProcessorTime); }
            catch { } finally { p.Dispose(); }
        }
        var idleSamples = new List<double>();
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 3; i++)
        {
            Thread.Sleep(1000);
            // Three samples are taken one second apart. A sample whose Load is null is dropped,
            // and with no samples left the idle load becomes null.
            if (SensorHub.ReadCpuPerf().Load is { } l) idleSamples.Add(l);
        }
        double elapsed = sw.Elapsed.TotalMilliseconds;
        var running = new List<ProcessUsage>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Processes started after the baseline, this process, and ID 0 are skipped.
                if (!baseline.TryGetValue(p.Id, out var b) || p.Id == Environment.ProcessId || p.Id == 0) continue;
                // CPU time used during the window, as a share of all logical cores. For example,
                // 1200 ms used over 3000 ms on 8 cores gives 1200 / 3000 / 8 × 100 = 5.0 %.
                // Anything under 0.5 % is dropped.
                double d = (p.TotalProcessorTime - b.cpu).TotalMilliseconds / elapsed / cores * 100.0;
                if (d >= 0.5)
                    running.Add(new ProcessUsage { Name = b.name, CpuPercent = Math.Round(d, 1), MemoryBytes = p.WorkingSet64 });
            }
            catch { } finally { p.Dispose(); }
        }
        cpu.IdleLoadPercent = idleSamples.Count > 0 ? Math.Round(idleSamples.Average(), 1) : null;
        // Processes with the same name are merged by summing CPU and working-set memory, and only
        // the eight busiest names are kept.
        cpu.TopProcesses = running.GroupBy(u => u.Name)
            .Select(g => new ProcessUsage { Name = g.Key, CpuPercent = Math.Round(g.Sum(x => x.CpuPercent), 1), MemoryBytes = g.Sum(x => x.MemoryBytes) })
            .OrderByDescending(u => u.CpuPercent).Take(8).ToList();
    }

    // Version driver « marketing » : NVIDIA DriverVersion 32.0.15.8108 → pilote affiché (581.08),
    // AMD : RadeonSoftwareVersion du registre quand présent.
    public static string? MarketingVersion(GpuInfo g)
    {
        var v = g.DriverVersion;
        if (string.IsNullOrEmpty(v)) return null;
        var parts = v.Split('.');
        if ((g.Vendor + g.Name).Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) && parts.Length == 4 && parts[3].Length <= 4)
        {
            var five = (parts[2] + parts[3].PadLeft(4, '0'));
            if (five.Length >= 5)
            {
                var tail = five[^5..];
                return $"{int.Parse(tail[..3])}.{tail[3..]}";
            }
        }
        // AMD and Radeon adapters return only the registry's Radeon version, or null. They never
        // fall through to the raw driver version.
        if ((g.Vendor + g.Name).Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            (g.Name ?? "").Contains("Radeon", StringComparison.OrdinalIgnoreCase))
        {
            const string root = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            foreach (var sub in Reg.SubKeys(RegistryHive.LocalMachine, root))
            {
                // Adapter subkeys are found by comparing DriverDesc with the WMI name, so a
                // renamed or differently described adapter will not match.
                if (!string.Equals(Reg.Str(RegistryHive.LocalMachine, $"{root}\\{sub}", "DriverDesc"), g.Name, StringComparison.OrdinalIgnoreCase)) continue;
                var radeon = Reg.Str(RegistryHive.LocalMachine, $"{root}\\{sub}", "RadeonSoftwareVersion");
                if (!string.IsNullOrEmpty(radeon)) return radeon;
            }
            return null;
        }
        // Adapters from any other vendor, and NVIDIA versions that are not in the expected shape,
        // return the raw driver version unchanged.
        return v;
    }

    // Taille BAR1 via nvidia-smi -q -d MEMORY ("BAR1 Memory Usage : Total …")
    private static void NvidiaBar1(GpuInfo g)
    {
        var exe = ProcessRunner.Sys("nvidia-smi.exe");
        // Without nvidia-smi in the system directory, Bar1Bytes and ResizableBar stay unset.
        if (!File.Exists(exe)) return;
        // This blocks the collector thread for up to 15 seconds while the tool runs.
        var r = ProcessRunner.RunAsync(exe, "-q -d MEMORY", TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
        var m = Regex.Match(r.StdOut, @"BAR1 Memory Usage\s+Total\s*:\s*(\d+)\s*MiB", RegexOptions.IgnoreCase);
        if (!m.Success) return;
        g.Bar1Bytes = long.Parse(m.Groups[1].Value) * 1024 * 1024;
        // BAR1 must cover at least 90 % of VRAM. For example, 8192 MiB of VRAM with an 8192 MiB
        // BAR1 gives true, while a 256 MiB BAR1 gives false.
        if (g.VramBytes is { } v and > 0) g.ResizableBar = g.Bar1Bytes >= v * 0.9;
    }

    /// <summary>
    /// NVIDIA is always treated as discrete. Intel is integrated unless the name shows an Arc A or
    /// B model, and AMD unless it has a discrete-series marker. Any other adapter counts as
    /// integrated only if its name contains Microsoft.
    /// </summary>
    private static bool IsIntegrated(string name, string vendor)
    {
        if (vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return !Regex.IsMatch(name, @"Arc\(TM\)\s*[AB]\d|Arc\s+[AB]\d", RegexOptions.IgnoreCase);
        if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return !Regex.IsMatch(name, @"\bRX\s|\bPro\s+W|Radeon VII|R9 |R7 \d{3}|HD \d{4}", RegexOptions.IgnoreCase);
        return name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
    }

    // qwMemorySize (64 bits) en priorité, sinon MemorySize (DWORD, plafonné à 4 Go mais exact jusque-là)
    private static long? VramFromRegistry(string gpuName)
    {
        const string root = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        foreach (var sub in Reg.SubKeys(RegistryHive.LocalMachine, root))
        {
            // Only numbered adapter subkeys are searched. The first one with a matching name and a
            // usable value wins, and a matching subkey without size values is passed over.
            if (!int.TryParse(sub, out _)) continue;
            var key = $@"{root}\{sub}";
            if (!string.Equals(Reg.Str(RegistryHive.LocalMachine, key, "DriverDesc"), gpuName, StringComparison.OrdinalIgnoreCase)) continue;
            var q = Reg.Value(RegistryHive.LocalMachine, key, "HardwareInformation.qwMemorySize");
            if (q is long ql and > 0) return ql;
            if (q is byte[] qb && qb.Length >= 8) return BitConverter.ToInt64(qb, 0);
            var m = Reg.Value(RegistryHive.LocalMachine, key, "HardwareInformation.MemorySize");
            // The DWORD comes back as a signed int, so it is converted to unsigned before
            // widening. That way a value of 2 GiB or more is not negative.
            if (m is int mi and not 0) return (uint)mi;
            if (m is byte[] mb && mb.Length >= 4) return BitConverter.ToUInt32(mb, 0);
        }
        return null;
    }

    // Win32_PnPEntity.GetDeviceProperties → largeur/vitesse de lien PCIe courants vs maximum
    private static void ReadPcieLink(GpuInfo g)
    {
        const string pciGuid = "{3AB22E31-8264-4b4e-9AF5-A8D2D8E33E62}";
        string[] props = { $"{pciGuid} 9", $"{pciGuid} 10", $"{pciGuid} 11", $"{pciGuid} 12" }; // vitesse/largeur courantes, vitesse/largeur max
        // Backslashes and single quotes in the device ID are escaped so that it can sit inside the
        // quoted WQL string.
        string E(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
        var method = new Dictionary<string, object> { ["devicePropertyKeys"] = props };
        // WMI returns the requested device properties in the deviceProperties array. A missing
        // result leaves all PCIe fields unset.
        var boxed = Wmi.InvokeOnFirst(@"root\cimv2", $"SELECT * FROM Win32_PnPEntity WHERE DeviceID='{E(g.PnpId!)}'", "GetDeviceProperties", method)?["deviceProperties"]
            as System.Management.ManagementBaseObject[];
        if (boxed is null) return;
        var values = new Dictionary<string, uint>();
        foreach (var o in boxed)
        {
            var key = o["KeyName"]?.ToString();
            if (key is not null && o["Data"] is { } d)
            {
                // Values that cannot be converted to an unsigned integer are skipped without
                // failing the whole read.
                try { values[key] = Convert.ToUInt32(d); } catch { }
            }
        }
        uint? Get(int pid, string canonical)
        {
            var k = $"{pciGuid} {pid}";
            if (!values.TryGetValue(k, out var v0))
            {
                // repli sur une clé désignée par son nom
                var match = values.FirstOrDefault(kv => kv.Key.EndsWith(canonical, StringComparison.OrdinalIgnoreCase));
                // The fallback searches for a key that ends with the property name. A missing key
                // and a value of 0 both return null here.
                if (match.Value == 0) return null;
                return match.Value;
            }
            return v0;
        }
        var curSpeed = Get(9, "CurrentLinkSpeed"); var curWidth = Get(10, "CurrentLinkWidth");
        var maxSpeed = Get(11, "MaxLinkSpeed"); var maxWidth = Get(12, "MaxLinkWidth");
        // Without both widths, neither link string is written. A missing speed alone only shows up
        // as "?".
        if (curWidth is null || maxWidth is null) return;
        g.PcieCurrentLink = $"PCIe {Gen(curSpeed)} x{curWidth}";
        g.PcieMaxLink = $"PCIe {Gen(maxSpeed)} x{maxWidth}";
        // Only width is compared, and integrated adapters are never flagged. For example, current
        // x8 against a maximum of x16 counts as degraded.
        g.PcieLinkDegraded = curWidth < maxWidth && !g.IsIntegrated;
        // génération de lien n affichée « n.0 », inconnue « ? »
        static string Gen(uint? speed) => speed is 0 or null ? "?" : $"{speed.Value}.0";
    }

    /// <summary>
    /// Unlisted chassis codes are still shown, as "Type" followed by the number.
    /// </summary>
    private static string ChassisName(int c) => c switch
    {
        3 => "Ordinateur de bureau", 4 => "Bureau compact", 5 => "Pizza box", 6 => "Mini tour", 7 => "Tour",
        8 or 9 => "Portable", 10 => "Ordinateur portable", 11 => "Ordinateur de poche", 13 => "Tout-en-un",
        14 => "Sub notebook", 30 => "Tablette", 31 => "Convertible", 32 => "Détachable", 35 => "Mini PC", 36 => "Stick PC",
        _ => $"Type {c}",
    };

    /// <summary>
    /// Trims the value, then returns null for blank input or any whole, case-insensitive match with
    /// a known placeholder. Partial matches are kept.
    /// </summary>
    public static string? CleanSerial(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        string[] bad = { "To be filled by O.E.M.", "Default string", "System Serial Number", "None", "0",
                         "00000000", "Not Specified", "N/A", "123456789", "Base Board Serial Number", "Chassis Serial Number" };
        return bad.Any(b => t.Equals(b, StringComparison.OrdinalIgnoreCase)) ? null : t;
    }

    // Vitesses JEDEC standard par génération.
    private static readonly int[] JedecDdr4 = { 1600, 1866, 2133, 2400, 2666, 2933, 3200 };
    /// <summary>
    /// Used only for the XMP check, and only when the module type is exactly DDR5. The DDR4 list
    /// serves DDR4 the same way.
    /// </summary>
    private static readonly int[] JedecDdr5 = { 4000, 4400, 4800, 5200, 5600, 6000, 6400 };
}
