/*
 * Reads the stability section of the report and adds findings for several problem families: blue
 * screens, WHEA hardware errors, and Kernel-Power 41 shutdowns with no matching BSOD. It also
 * covers GPU timeouts, system-log disk errors, a low reliability index, recurring application
 * crashes and firmware CPU throttling. Counts are compared with thresholds read through ctx.T,
 * which falls back to the given default. Several checks choose between Warning and Critical with a
 * second threshold. Most findings carry the lookback window in days next to their count.
 */
using RallaTia.Core.Analysis.Rules;
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>
/// Stabilité et plantages : BSOD (codes d'arrêt contextualisés), WHEA-Logger,
/// Kernel-Power 41, Display 4101 récurrent, erreurs disque, indice de fiabilité, plantages applicatifs récurrents.
/// </summary>
public sealed class StabilityAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var st = ctx.Report.Stability;
        // Without a stability section nothing is analysed.
        if (st is null) return;
        int days = st.LookbackDays;

        // --- BSOD ---
        if (st.Bsods.Count > 0)
        {
            // Groups BSODs by stop code and sorts the groups by size, so byCode[0] is the most
            // frequent code; on a tie, the code seen first wins, because GroupBy keeps
            // first-appearance order and OrderByDescending is stable.
            var byCode = st.Bsods.GroupBy(b => b.StopCode).OrderByDescending(g => g.Count()).ToList();
            var top = byCode[0];
            // A stop code absent from the rule list falls back to a generic explanation, and the
            // raw code is shown as the name.
            StopCodeDef? def = ctx.Rules.Lists.StopCodes.GetValueOrDefault(top.Key);
            LocText explain = def?.Explain ?? new LocText("Code d'arrêt peu courant : la cause doit être analysée au cas par cas.",
                "Uncommon stop code: the cause must be analysed case by case.");
            // Only the first non-null suspected driver in list order is surfaced, which need not
            // belong to the most frequent code.
            var driver = st.Bsods.Select(b => b.SuspectedDriver).FirstOrDefault(d => d is not null);

            // With the default bsodCritCount of 2, one BSOD is a Warning and two or more are
            // Critical.
            var f = ctx.Add("stab.bsod",
                measured: $"{st.Bsods.Count} BSOD / {days} j",
                threshold: null,
                source: @"C:\Windows\Minidump + journal Système (BugCheck 1001)",
                evidence: st.Bsods.OrderByDescending(b => b.TimeUtc).Select(b =>
                    $"{b.TimeUtc:yyyy-MM-dd HH:mm} — {b.StopCode} {b.StopCodeName} {(b.SuspectedDriver is null ? "" : "→ " + b.SuspectedDriver)} [{string.Join(", ", b.Parameters)}]"),
                p: new() { ["count"] = st.Bsods.Count, ["days"] = days, ["code"] = def?.Name ?? top.Key, ["explain"] = explain },
                severity: st.Bsods.Count >= ctx.T("bsodCritCount", 2) ? Severity.Critical : Severity.Warning);
            // Inserted at index 0 so the driver line heads the evidence, before the dated crash
            // lines.
            if (driver is not null) f.Tech.Evidence.Insert(0, $"Pilote suspect : {driver}");
            // Weight 4 is given only when crashes are both frequent and varied: 5 BSODs over 3
            // distinct codes qualify, while 8 BSODs sharing one code get 0.
            f.ReinstallWeight = (st.Bsods.Count >= 5 && byCode.Count >= 3) ? 4 : 0;
        }

        // --- WHEA-Logger ---
        if (st.Whea.Count > 0)
        {
            // Les IDs pertinents (CPU/mémoire/bus) déterminent le type de constat
            var serious = st.Whea.Where(w => w.EventId is 1 or 18 or 20 or 46).ToList();
            // With no CPU/memory/bus event IDs, the count is taken over all WHEA entries and the
            // corrected variant is used. The evidence always lists every entry.
            var summaryEvidence = serious.Count > 0 ? serious : st.Whea;
            ctx.Add(serious.Count > 0 ? "stab.whea" : "stab.whea.corrected",
                measured: null, threshold: null, source: "Journal Système : WHEA-Logger", evidence: st.Whea.Select(w => $"{w.Source} {w.EventId} ×{w.Count} (dernier {w.LastUtc:yyyy-MM-dd}) {w.Sample}"),
                p: new() { ["count"] = summaryEvidence.Sum(w => w.Count), ["days"] = days });
        }

        // --- Kernel-Power 41 sans BSOD associé (arrêt brutal probable) ---
        int hardOnly = st.KernelPower41.Count(t => !st.Bsods.Any(b => b.TimeUtc is { } bt && Math.Abs((bt - t).TotalMinutes) < 10));
        // hardOnly counts Kernel-Power 41 events that have no timed BSOD within 10 minutes on
        // either side. Example: a 41 at 14:05 near a BSOD at 14:00 is excluded, while one at 14:20
        // is kept. The evidence still lists every 41 event, excluded ones included.
        if (hardOnly > 0)
        {
            ctx.Add("stab.kernelpower", measured: null, threshold: null, source: "Journal Système : Kernel-Power 41",
                evidence: st.KernelPower41.OrderByDescending(t => t).Select(t => t.ToString("yyyy-MM-dd HH:mm")),
                severity: hardOnly >= ctx.T("kernelPowerCritCount", 3) ? Severity.Critical : Severity.Warning,
                p: new() { ["count"] = hardOnly, ["days"] = days });
        }

        // --- TDR GPU ---
        if (st.GpuTdr.Count > 0)
        {
            // Sums the occurrence counts rather than the number of entries, so one source seen 3
            // times already reaches the default Critical threshold.
            int tdr = st.GpuTdr.Sum(w => w.Count);
            ctx.Add("stab.tdr", measured: null, threshold: null, source: "Journal Système : Display 4101 / nvlddmkm / amdkmdag",
                evidence: st.GpuTdr.Select(w => $"{w.Source} {w.EventId} ×{w.Count} (dernier {w.LastUtc:yyyy-MM-dd})"),
                severity: tdr >= ctx.T("tdrCritCount", 3) ? Severity.Critical : Severity.Warning,
                p: new() { ["count"] = tdr, ["days"] = days });
        }

        // --- Erreurs disque du journal Système (distinctes de SMART) ---
        if (st.DiskErrors.Count > 0)
        {
            // Summed the same way as TDR; by default, 10 occurrences across all sources make it
            // Critical.
            int de = st.DiskErrors.Sum(w => w.Count);
            ctx.Add("stab.diskerrors", measured: null, threshold: null, source: "Journal Système : disk / Ntfs / stornvme / storahci",
                evidence: st.DiskErrors.Select(w => $"{w.Source} {w.EventId} ×{w.Count} (dernier {w.LastUtc:yyyy-MM-dd}) {w.Sample}"),
                severity: de >= ctx.T("diskErrorsCritCount", 10) ? Severity.Critical : Severity.Warning,
                p: new() { ["count"] = de, ["days"] = days });
        }

        // --- Indice de fiabilité bas ---
        if (st.ReliabilityIndex is { } idx && idx < ctx.T("reliabilityWarn", 5))
        {
            // Reached only when an index exists and is below reliabilityWarn (default 5); below 2
            // it is Critical, and the parameter is rounded to one decimal.
            ctx.Add("stab.reliability",
                measured: $"{idx:0.0}/10", threshold: $"{ctx.T("reliabilityWarn", 5)}/10",
                source: "Win32_ReliabilityStabilityMetrics", p: new() { ["index"] = Math.Round(idx, 1) },
                severity: idx < 2 ? Severity.Critical : Severity.Warning);
        }

        // --- Plantages applicatifs récurrents ---
        foreach (var crash in st.AppCrashes.Where(c => c.Count >= ctx.T("appCrashWarnCount", 5)).Take(10))
        {
            // Only the first 10 qualifying applications, in stored order, produce findings; each
            // passes its application name as instance, and a missing module shows as "?".
            ctx.Add("stab.appcrash", instance: crash.Application, measured: $"{crash.Count}× — module {crash.FaultingModule}",
                threshold: null, source: "Journal Application : Application Error 1000",
                p: new()
                {
                    ["app"] = crash.Application, ["count"] = crash.Count, ["days"] = days, ["module"] = crash.FaultingModule ?? "?"
                });
        }

        // --- Limitation CPU par le firmware ---
        if (st.ThrottlingEvents >= ctx.T("firmwareLimitInfoCount", 10))
        {
            // Listed under the hw.cpu id although it comes from stability data; by default, 10 or
            // more events trigger it.
            ctx.Add("hw.cpu.throttling", measured: $"{st.ThrottlingEvents}", threshold: $"{ctx.T("firmwareLimitInfoCount", 10)}",
                source: "Journal Système : Kernel-Processor-Power 37", p: new() { ["count"] = st.ThrottlingEvents, ["days"] = days });
        }
    }
}
