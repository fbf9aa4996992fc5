/*
 * Turns the hardware, thermal and driver sections of the report into findings by comparing
 * measured values with thresholds read through ctx.T, each call carrying its own default. The
 * hardware checks run only when the hardware section exists, while the thermal and driver checks
 * run on their own. The helpers also write back onto the report: SupportLinks rebuilds the link
 * list from rule entries, and LatestDriver stores the reference driver version, URL and outdated
 * flag on each GPU it matches.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

public sealed class HardwareAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var rep = ctx.Report;
        var hw = rep.Hardware;
        if (hw is not null)
        {
            SupportLinks(ctx, hw);
            Memory(ctx, hw.Memory);

            // CPU de fond
            if (hw.Cpu.IdleLoadPercent is { } idle && idle >= ctx.T("cpuBackgroundWarnPct", 25))
                ctx.Add("perf.cpu.background",
                    p: new() { ["pct"] = Math.Round(idle), ["top"] = string.Join(", ", hw.Cpu.TopProcesses.Take(3).Select(x => x.Name)) },
                    measured: $"{idle:0} %", threshold: $"{ctx.T("cpuBackgroundWarnPct", 25)} %",
                    source: "Compteurs de performance (3 s au début de l'analyse)",
                    evidence: hw.Cpu.TopProcesses.Select(x => $"{x.Name} : {x.CpuPercent:0.#} %"));

            Gpus(ctx, hw.Gpus);

            // BIOS ancien
            if (hw.Bios.AgeYears is { } age && age >= ctx.T("biosOldYears", 4))
                ctx.Add("hw.bios.old",
                    p: new() { ["age"] = Math.Floor(age), ["version"] = hw.Bios.Version },
                    measured: $"{hw.Bios.Vendor} {hw.Bios.Version} ({hw.Bios.ReleaseDate:yyyy-MM-dd})",
                    threshold: $"{ctx.T("biosOldYears", 4)} ans", source: "Win32_BIOS");
        }

        // Thermique
        if (rep.Thermal is { } th)
        {
            // A CPU reading whose sensor note marks it as an ACPI approximation is ignored, so
            // only other readings at or above the threshold (85 °C by default) raise a finding.
            if (th.CpuTempC is { } ct && th.SensorNote != "acpi-approx" && ct >= ctx.T("cpuIdleTempWarnC", 85))
                ctx.Add("hw.cpu.temp.high",
                    p: new() { ["temp"] = Math.Round(ct) }, measured: $"{ct:0} °C",
                    threshold: $"{ctx.T("cpuIdleTempWarnC", 85)} °C", source: th.Source);
            if (th.GpuTempC is { } gt && gt >= ctx.T("gpuIdleTempWarnC", 80))
                ctx.Add("hw.gpu.temp.high",
                    p: new() { ["temp"] = Math.Round(gt) }, measured: $"{gt:0} °C",
                    threshold: $"{ctx.T("gpuIdleTempWarnC", 80)} °C", source: "D3DKMT / " + th.Source);

            // Matches only a battery with a known wear value, and the higher tier is tested first.
            // With the defaults, a wear of 40 gives hw.battery.worn with remaining 60, and a wear
            // of 65 gives hw.battery.dead. The threshold text always shows the warning level.
            if (th.Battery is { WearPercent: { } w } wearBat)
            {
                string? id = w >= ctx.T("batteryWearCritPct", 60) ? "hw.battery.dead" :
                             w >= ctx.T("batteryWearWarnPct", 35) ? "hw.battery.worn" : null;
                if (id is not null)
                    ctx.Add(id, p: new() { ["wear"] = Math.Round(w), ["remaining"] = Math.Round(100 - w) },
                        measured: $"{wearBat.FullChargeCapacityMwh} / {wearBat.DesignCapacityMwh} mWh",
                        threshold: $"{ctx.T("batteryWearWarnPct", 35)} %",
                        source: "BatteryFullChargedCapacity / BatteryStaticData");
            }
        }

        // Pilotes : périphériques en erreur et signatures
        var drv = rep.Drivers;
        if (drv is not null)
        {
            foreach (var p in drv.ProblemDevices)
            {
                // A failing device in a storage, display, processor or system class forces
                // Critical severity; for any other class null is passed.
                bool critical = p.Class is "DiskDrive" or "SCSIAdapter" or "HDC" or "Display" or "Processor" or "System";
                // One finding per problem device; the PnP id is passed as the second argument, or
                // the device name when the id is null.
                ctx.Add("drv.device.error", p.PnpId ?? p.Name,
                    p: new() { ["device"] = p.Name, ["code"] = p.ErrorCode, ["meaning"] = p.ErrorText },
                    measured: $"Code {p.ErrorCode}: {p.ErrorText}", source: "Win32_PnPEntity.ConfigManagerErrorCode",
                    evidence: [p.PnpId ?? ""], severity: critical ? Severity.Critical : null);
            }
            // The message names at most three distinct devices, while the evidence lists every
            // unsigned third-party driver.
            if (drv.UnsignedCount > 0)
                ctx.Add("drv.unsigned",
                    p: new() { ["count"] = drv.UnsignedCount,
                                  ["devices"] = string.Join(", ", drv.ThirdPartyDrivers.Where(x => x.Signed == false).Select(x => x.Device).Distinct().Take(3)) },
                    source: "Win32_PnPSignedDriver.IsSigned",
                    evidence: drv.ThirdPartyDrivers.Where(x => x.Signed == false)
                        .Select(x => $"{x.Device} — {x.Provider} {x.Version} ({x.InfName})"));
        }
    }

    // ---------------------------------------------------------------

    private static void Memory(AnalysisContext ctx, MemoryInfo m)
    {
        // Nothing is reported when total memory is zero or unknown.
        if (m.TotalBytes <= 0) return;
        // Installed module capacity is preferred, and TotalBytes is used only when the modules sum
        // to zero. For example, modules of 4 + 2 GiB give 6 GiB, which is at least 5.5 but under
        // 7.5, so hw.ram.low is reported.
        long usable = m.Modules.Sum(x => x.CapacityBytes);
        long effective = usable > 0 ? usable : m.TotalBytes;
        double gb = effective / 1024d / 1024 / 1024;

        if (gb < ctx.T("ramCritGb", 5.5))
            ctx.Add("hw.ram.verylow", p: new() { ["ram"] = Localized.Bytes(effective) },
                measured: Localized.FormatBytes(effective, "fr"), threshold: "6 Go", source: "Win32_PhysicalMemory");
        else if (gb < ctx.T("ramWarnGb", 7.5))
            ctx.Add("hw.ram.low", p: new() { ["ram"] = Localized.Bytes(effective) },
                measured: Localized.FormatBytes(effective, "fr"), threshold: "8 Go", source: "Win32_PhysicalMemory");

        if (m.UsedPercent is { } u && u >= ctx.T("ramUsageWarnPct", 90))
            ctx.Add("hw.ram.usage.high", p: new() { ["pct"] = u }, measured: $"{u} %",
                threshold: $"{ctx.T("ramUsageWarnPct", 90)} %", source: "GlobalMemoryStatusEx");

        if (m.MixedModules == true)
            ctx.Add("hw.ram.mixed", source: "Win32_PhysicalMemory",
                evidence: m.Modules.Select(x => $"{x.Locator}: {x.Manufacturer} {x.PartNumber} {Localized.FormatBytes(x.CapacityBytes, "fr")} @ {x.ConfiguredSpeedMts} MT/s"));
    }

    /// <summary>Version de référence des constructeurs (json, date en tête) vs version installée.
    /// Comparaison numérique ; si le json n'est pas à jour, l'annonce correspondante disparaît.</summary>
    private static void LatestDriver(AnalysisContext ctx, GpuInfo g)
    {
        // Vendor and name are joined and upper-cased, so the brand match ignores case. NVIDIA is
        // tested before AMD/Radeon, and Intel is tested last.
        string key = (g.Vendor + " " + g.Name).ToUpperInvariant();
        string? brand = key.Contains("NVIDIA") ? "nvidia" :
                        key.Contains("AMD") || key.Contains("RADEON") ? "amd" :
                        key.Contains("INTEL") ? "intel" : null;
        // Stops without touching the GPU when the brand is unknown, the rules have no entry for
        // it, or the installed marketing version is empty.
        if (brand is null || !ctx.Rules.Lists.LatestDrivers.TryGetValue(brand, out var latest) ||
            string.IsNullOrEmpty(g.DriverMarketingVersion))
            return;
        if (!latest.Supports(g.Name)) return;

        // Reference version and URL are stored even when the version strings can't be compared.
        g.LatestDriverVersion = latest.Version;
        g.LatestDriverUrl = latest.Url;
        if (TryVersion(g.DriverMarketingVersion, out var cur) && TryVersion(latest.Version, out var lat))
        {
            g.DriverOutdated = cur < lat;
            if (g.DriverOutdated == true && !g.IsIntegrated)
                ctx.Add("hw.gpu.driver.update", g.PnpId,
                    p: new() { ["gpu"] = g.Name, ["current"] = g.DriverMarketingVersion, ["latest"] = latest.Version, ["url"] = latest.Url },
                    measured: g.DriverMarketingVersion + " → " + latest.Version,
                    source: "Version de référence des règles RallaTia (" + (latest.Date ?? "?") + ")",
                    evidence: new[] { latest.Url });
        }
    }

    /// <summary>
    /// Splits on dots, turns any non-numeric part into 0 and keeps at most four parts. Short input
    /// is padded to two, so "31" becomes 31.0.0.0.
    /// </summary>
    private static bool TryVersion(string s, out Version v)
    {
        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(p => int.TryParse(p, out var n) ? n : 0).Take(4).ToList();
        while (parts.Count < 2) parts.Add(0);
        v = new Version(parts[0], parts[1], parts.Count > 2 ? parts[2] : 0, parts.Count > 3 ? parts[3] : 0);
        return parts.Count >= 2;
    }

    /// <summary>Liens officiels constructeur (par fabricant SMBIOS), fonctionne hors-ligne.</summary>
    private static void SupportLinks(AnalysisContext ctx, HardwareInfo hw)
    {
        // Clearing the list first means repeated analyses rebuild it instead of appending to it.
        hw.SupportLinks.Clear();
        foreach (var rule in ctx.Rules.Lists.SupportLinks)
        {
            // A rule whose Use is "system" reads the system manufacturer and model; any other
            // value reads the motherboard manufacturer and product.
            bool useSystem = rule.Use == "system";
            string? maker = useSystem ? hw.System.Manufacturer : hw.Motherboard.Manufacturer;
            if (maker is null || !rule.ManufacturerContains.Any(m => maker.Contains(m, StringComparison.OrdinalIgnoreCase)))
                continue;
            string? prod = useSystem ? hw.System.Model : hw.Motherboard.Product;
            // A rule with no product is kept only when its URL takes a serial, and a serial URL is
            // then dropped if the serial is empty.
            if (string.IsNullOrWhiteSpace(prod) && !rule.Url.Contains("{serial}")) continue;
            string url = rule.Url.Replace("{model}", Uri.EscapeDataString(prod ?? ""))
                                 .Replace("{serial}", Uri.EscapeDataString(hw.System.SerialNumber ?? ""));
            if (rule.Url.Contains("{serial}") && string.IsNullOrEmpty(hw.System.SerialNumber)) continue;
            // Two rules that yield the same URL add only one link.
            if (hw.SupportLinks.Any(l => l.Url == url)) continue;
            hw.SupportLinks.Add(new SupportLink { Label = $"{maker} {prod}".Trim(), Url = url });
        }
    }

    private static void Gpus(AnalysisContext ctx, List<GpuInfo> gpus)
    {
        // Virtual adapters are skipped whether they are flagged as virtual or only look virtual by
        // name or PnP id.
        foreach (var g in gpus.Where(x => !x.IsVirtual && !GpuInfo.LooksVirtual(x.Name, x.PnpId)))
        {
            // Runs before the basic-display check, so those GPUs still receive the reference
            // driver data.
            LatestDriver(ctx, g);
            string name = g.Name ?? "GPU";
            if (name.Contains("Microsoft Basic Display", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Carte graphique de base Microsoft", StringComparison.OrdinalIgnoreCase))
            {
                // The generic Microsoft display adapter means no vendor driver is loaded. continue
                // skips the error and age checks for that GPU.
                ctx.Add("hw.gpu.nodriver", g.PnpId, p: new() { ["gpu"] = name }, measured: name,
                    source: "Win32_VideoController");
                continue;
            }
            if (g.ErrorCode is { } ec and > 0)
                ctx.Add("hw.gpu.error", g.PnpId, p: new() { ["gpu"] = name, ["code"] = ec }, measured: $"Code {ec}",
                    source: "Win32_VideoController.ConfigManagerErrorCode");
            // Only dedicated GPUs are checked, against 365 days by default. The months value is
            // the age divided by 30, so 400 days gives about 13.
            if (!g.IsIntegrated && g.DriverAgeDays is { } age && age >= ctx.T("gpuDriverOldDays", 365))
                ctx.Add("hw.gpu.driver.old", g.PnpId,
                    p: new() { ["gpu"] = name, ["months"] = age / 30, ["version"] = g.DriverVersion },
                    measured: $"{g.DriverVersion} ({g.DriverDate:yyyy-MM-dd})", threshold: $"{ctx.T("gpuDriverOldDays", 365)} j",
                    source: "Win32_VideoController.DriverDate");
        }
    }
}
