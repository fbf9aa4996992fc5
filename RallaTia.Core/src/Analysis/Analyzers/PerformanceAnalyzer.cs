/*
 * Checks memory setup, gaming-related settings, the power plan and the system disk score in the
 * report, adding a performance finding through ctx.Add for each problem. Each section is
 * null-checked, so a missing section only skips its checks. Laptop status, which defaults to false
 * when hardware data is absent, suppresses or narrows the memory and power plan checks.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>
/// Performances : XMP/DOCP, double canal, mode Jeu/HAGS, GameDVR, HVCI,
/// refresh / PCIe dégradés, IGPU RAM split, disque lent, plan d'alimentation.
/// </summary>
public sealed class PerformanceAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var r = ctx.Report;
        var hw = r.Hardware;
        var gm = r.Gaming;
        var laptop = hw?.System.IsLaptop ?? false;

        var mem = hw?.Memory;
        if (mem != null)
        {
            // Comparing with true means an unknown state raises nothing. Laptops are skipped
            // entirely. Evidence lists each module's configured speed against the speed implied by
            // its part number, or "?" when that is unknown.
            if (mem.XmpLikelyDisabled == true && !laptop)
                ctx.Add("perf.xmp.off", null, new Dictionary<string, object?> { ["current"] = mem.ConfiguredSpeedMts, ["rated"] = mem.RatedSpeedMts }, $"{mem.ConfiguredSpeedMts} MT/s", $"{mem.RatedSpeedMts} MT/s",
                    source: "Win32_PhysicalMemory (ConfiguredClockSpeed / référence)", mem.Modules.Select(x => $"{x.Locator}: {x.PartNumber} → {x.ConfiguredSpeedMts} MT/s (annoncé {(x.PartNumberSpeedMts?.ToString() ?? "?")})").ToList());

            // Single-channel : Dual=False, pas de LPDDR, et (pas un portable OU portable avec emplacements libres).
            if (mem.DualChannelLikely == false && !(mem.Type?.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase) ?? false) && (!laptop || mem.Slots > mem.SlotsUsed))
            {
                // hw is non-null here because mem was read from it. Virtual adapters are removed
                // both by flag and by name or PnP id.
                var gpus = hw!.Gpus.Where(x => !x.IsVirtual && !GpuInfo.LooksVirtual(x.Name, x.PnpId)).ToList();
                // This requires at least one real GPU. With none found, the generic single-channel
                // id is used.
                bool integratedOnly = gpus.Count > 0 && gpus.All(x => x.IsIntegrated);
                var m1 = mem.Modules.Count == 1 ? mem.Modules[0] : null;
                // Full module details are given only when exactly one module is installed and its
                // part number is non-empty. Otherwise only the type and speed are given.
                string match = m1 is { PartNumber.Length: > 0 } m ? $"{Localized.FormatBytes(m.CapacityBytes, "fr")} {mem.Type} {m.ConfiguredSpeedMts} MT/s, réf. {m.PartNumber.Trim()}" : $"{mem.Type} {mem.ConfiguredSpeedMts} MT/s";
                // An unknown slot count is shown as "?".
                ctx.Add(integratedOnly ? "perf.ram.singlechannel.igpu" : "perf.ram.singlechannel", null, new Dictionary<string, object?> { ["modules"] = mem.SlotsUsed, ["match"] = match }, $"{mem.SlotsUsed} barrette(s) sur {mem.Slots?.ToString() ?? "?"} emplacements",
                    source: "Win32_PhysicalMemory (emplacements)", evidence: mem.Modules.Select(x => $"{x.Locator} / {x.Bank} — {x.Manufacturer} {x.PartNumber}").ToList());
            }
        }

        if (gm != null)
        {
            // One finding is added per reported string, and that string serves as subject, detail
            // and observed value. The PCIe loop below works the same way.
            foreach (var m in gm.RefreshRateMismatches)
                ctx.Add("perf.refresh.mismatch", m, new Dictionary<string, object?> { ["detail"] = m }, m, source: "EnumDisplaySettings");
            foreach (var p in gm.PcieDegraded)
                ctx.Add("perf.pcie.degraded", p, new Dictionary<string, object?> { ["detail"] = p }, p, source: "DEVPKEY_PciDevice_CurrentLinkSpeed/Width");
            if (gm.GameMode == false) ctx.Add("perf.gamemode.off", null, source: "HKCU\\Software\\Microsoft\\GameBar\\AutoGameModeEnabled");
            // HAGS being off is reported only when the hardware is known to support it.
            if (gm.Hags == false && gm.HagsSupported == true) ctx.Add("perf.hags.off", null, source: "HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\HwSchMode");
            if (gm.GameDvrBackgroundRecording == true) ctx.Add("perf.gamedvr.on", null, source: "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR\\AppCaptureEnabled");
            // VBS/HVCI is reported only if a non-integrated, non-virtual GPU exists.
            if (gm.HvciRunning == true && hw != null && hw.Gpus.Any(x => !x.IsIntegrated && !x.IsVirtual && !GpuInfo.LooksVirtual(x.Name, x.PnpId))) // IGPU seul = faible impact
                ctx.Add("perf.vbs.on", null, source: "Win32_DeviceGuard.SecurityServicesRunning");
            if (gm.MouseAcceleration == true) ctx.Add("perf.mouse.accel", null, source: "HKCU\\Control Panel\\Mouse\\MouseSpeed");
        }

        var plan = r.Thermal?.PowerPlan;
        // Desktops are always checked. Laptops are flagged on AC power or when the battery state
        // is unknown, but not when running on battery.
        if (plan != null && plan.IsPowerSaver && (!laptop || r.Thermal!.Battery?.OnAc != false))
            ctx.Add("perf.powerplan.saver", null, new Dictionary<string, object?> { ["plan"] = plan.Name }, plan.Name, source: "powercfg (Win32_PowerPlan)");

        var sys = r.Storage?.Disks.FirstOrDefault(d => d.IsSystemDisk);
        // The disk must have a WinSAT score below 6, so 5.9 is flagged and 6.0 is not. HDD system
        // disks and missing scores are skipped.
        if (sys != null && r.Tests?.WinSat?.Disk is { } disk && disk < 6 && sys.MediaType != "HDD")
            ctx.Add("perf.ssd.slow", null, new Dictionary<string, object?> { ["score"] = disk }, $"WinSAT disque {disk:0.0}", "6.0", source: "Win32_WinSAT");
    }
}
