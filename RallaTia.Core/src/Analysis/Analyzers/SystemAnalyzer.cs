/*
 * Turns the report's OS, update, runtime and peripheral sections into findings by calling ctx.Add
 * with a rule id, message parameters, measured value, threshold, source and evidence. Each section
 * is checked only when it is non-null, and each threshold comes from ctx.T with a default that
 * applies when the rules give none. For the OS, ResolveSupport first writes SupportEnd and
 * IsSupported onto the OsInfo object from the rules' WindowsSupportEnd list, so the support checks
 * read values set just before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

public sealed class SystemAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var os = ctx.Report.Os;
        if (os is not null)
        {
            string osLabel = $"{os.Caption} {os.DisplayVersion} (build {os.Build}.{os.Ubr})";
            // Must run before the support test below, because it sets the IsSupported and
            // SupportEnd values that the test reads.
            ResolveSupport(ctx, os);

            // Comparing with false keeps an unresolved (null) status out of this branch; such a
            // build can still reach the ending-soon check if a date was found.
            if (os.IsSupported == false)
            {
                // A build that fell below the smallest known build has no SupportEnd, so the
                // message shows "?" and the threshold is null.
                ctx.Add(os.IsWindows11 ? "os.build.unsupported" : "os.unsupported",
                        p: new() { ["os"] = osLabel, ["end"] = os.SupportEnd?.ToString("dd/MM/yyyy") ?? "?" },
                        measured: osLabel, threshold: os.SupportEnd?.ToString("yyyy-MM-dd"),
                        source: "Cycle de vie Microsoft (liste intégrée aux règles)");
            }
            else if (os.SupportEnd is { } end && (end - DateTime.UtcNow).TotalDays <= ctx.T("supportEndingDays", 60))
            {
                // With the default of 60 days, an end date 30 days away gives days = 30; Math.Max
                // keeps the count from going negative.
                ctx.Add("os.support.ending", p: new() { ["os"] = osLabel, ["end"] = end.ToString("dd/MM/yyyy"),
                            ["days"] = Math.Max(0, (int)(end - DateTime.UtcNow).TotalDays) },
                        measured: osLabel, threshold: end.ToString("yyyy-MM-dd"),
                        source: "Cycle de vie Microsoft (liste intégrée aux règles)");
            }

            // The message names only the first marker found, while every marker goes into the
            // evidence.
            if (os.Modifications.UnofficialBuild.Count > 0)
                ctx.Add("os.unofficial", p: new() { ["name"] = os.Modifications.UnofficialBuild[0].Name },
                        source: "Marqueurs fichiers/registre", evidence: os.Modifications.UnofficialBuild.Select(e => $"{e.Name}: {e.Detail}"));

            if (os.Activation.Activated == false)
                ctx.Add("os.notactivated", measured: os.Activation.Status, source: "SoftwareLicensingProduct.LicenseStatus");

            int tweaks = os.Modifications.Tweaks.Count;
            // With default thresholds, 2 tweaks give Info and weight 1, 5 give Warning and weight
            // 3, and 9 give Warning and weight 6; the weight is set on the object that ctx.Add
            // returns.
            if (tweaks > 0)
                ctx.Add("os.tweaks", p: new() { ["count"] = tweaks },
                            source: "Registre / bcdedit",
                            evidence: os.Modifications.Tweaks.Select(e => $"{e.Name}: {e.Detail}"),
                            severity: tweaks >= ctx.T("tweaksWarnCount", 3) ? Severity.Warning : Severity.Info)
                        .ReinstallWeight = tweaks >= ctx.T("tweaksHeavyCount", 8) ? 6 : tweaks >= ctx.T("tweaksWarnCount", 3) ? 3 : 1;
            if (os.Modifications.DisabledCoreServices.Count > 0)
                ctx.Add("os.coreservices.disabled", p: new() { ["services"] = string.Join(", ", os.Modifications.DisabledCoreServices.Select(s => s.Name)) },
                        source: "Win32_Service.StartMode",
                        evidence: os.Modifications.DisabledCoreServices.Select(e => $"{e.Name}: {e.Detail}"));

            // Démarrage lent (temps de démarrage totaux depuis Diagnostics-Performance/Operational, ID 100).
            if (os.Boot.TotalSeconds is { } bootS && bootS >= ctx.T("bootSlowSeconds", 60))
                ctx.Add("perf.boot.slow", p: new() { ["total"] = Math.Round(bootS), ["fw"] = os.Boot.FirmwareSeconds is { } fw ? Math.Round(fw) : "?", ["win"] = os.Boot.WindowsSeconds is { } win ? Math.Round(win) : "?", ["apps"] = os.Boot.AppsSeconds is { } apps ? Math.Round(apps) : "?" },
                        measured: $"{bootS:0} s", threshold: $"{ctx.T("bootSlowSeconds", 60)} s",
                        source: "Diagnostics-Performance 100 + FwPOSTTime", evidence: os.Boot.SlowItems.Select(x => $"{x.Name} : +{x.DelaySeconds:0.#} s ({x.Count}×)"));

            if (os.PendingReboot)
                ctx.Add("os.pendingreboot", source: "Registre (CBS, WindowsUpdate, PendingFileRenameOperations)",
                        evidence: os.PendingRebootReasons);

            // The threshold is in days but uptime is in hours: 400 h against 14 × 24 = 336 h
            // raises it, with days = 16.
            if (os.UptimeHours is { } h && h >= ctx.T("uptimeInfoDays", 14) * 24)
                ctx.Add("os.uptime.long", p: new() { ["days"] = Math.Floor(h / 24) }, measured: $"{h / 24:0} j", threshold: $"{ctx.T("uptimeInfoDays", 14)} j",
                        source: "Win32_OperatingSystem.LastBootUpTime");

            // Secure Boot is reported off only on UEFI firmware; legacy BIOS gets its own finding
            // instead.
            if (os.SecureBoot == false && os.FirmwareType == "UEFI")
                ctx.Add("os.secureboot.off", source: @"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            if (os.FirmwareType == "BIOS")
                ctx.Add("os.legacybios", source: "GetFirmwareType");
            // Only an explicit false counts; an unknown TPM state raises nothing.
            if (os.Tpm.Present == false)
                ctx.Add("os.tpm.missing", source: "Win32_Tpm");
        }

        var upd = ctx.Report.Updates;
        if (upd is not null)
        {
            if (upd.DaysSinceLastInstall is { } d && d >= ctx.T("updatesStaleDays", 60))
                ctx.Add("updates.stale", p: new() { ["days"] = d }, measured: $"{d} j", threshold: $"{ctx.T("updatesStaleDays", 60)} j",
                        source: "Microsoft.Update.Session (historique)");
            // Failures are grouped by title, and only titles that failed at least twice count; the
            // count is of distinct titles, and the HResult shown is that of the group's first
            // entry.
            var repeated = upd.RecentFailures.GroupBy(f => f.Title).Where(g => g.Count() >= 2).ToList();
            if (repeated.Count > 0)
                ctx.Add("updates.failing", p: new() { ["count"] = repeated.Count }, source: "Microsoft.Update.Session (historique)",
                        evidence: repeated.Select(g => $"{g.Key} — {g.Count()}× ({g.First().HResult})"));
            if (upd.UpdatesPausedOrBlocked == true)
                ctx.Add("updates.blocked", source: @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", evidence: upd.BlockingPolicies);
        }

        // A missing Software section or Runtimes object skips this check.
        var rt = ctx.Report.Software?.Runtimes;
        if (rt is not null && rt.VcRedist2015PlusX64 == false)
            ctx.Add("sw.runtime.vcredist", source: @"Uninstall\Microsoft Visual C++ 2015-2022 Redistributable");

        var per = ctx.Report.Peripherals;
        if (per is not null)
        {
            // A printer is flagged when it has any job in error or at least 5 queued jobs by
            // default, and each such printer gets its own finding.
            foreach (var p in per.Printers.Where(p => p.ErrorJobs > 0 || p.JobsInQueue >= ctx.T("printQueueStuckJobs", 5)))
                ctx.Add("per.printer.stuck", p.Name, new() { ["printer"] = p.Name, ["jobs"] = p.JobsInQueue },
                        measured: $"{p.JobsInQueue} travaux, {p.ErrorJobs} en erreur", source: "Win32_PrintJob");
        }
    }

    /// <summary>
    /// Détermine la fin du support standard d'après la liste des règles : consumer pour Home/Pro,
    /// enterprise pour Enterprise/Education, ltsc pour les éditions Enterprise se terminant par «S» ou «SN», iot-ltsc pour les éditions IoT se terminant par «S» ou «SN».
    /// Build absente de la liste : comparée à la plus petite build connue. Sortie de support → os.unsupported.
    /// </summary>
    private static void ResolveSupport(AnalysisContext ctx, OsInfo os)
    {
        // A null edition becomes empty and ends up as "consumer".
        string ed = os.Edition ?? "";
        // The N variants of the LTSC editions end in "SN".
        bool ltsc = ed.EndsWith('S') || ed.EndsWith("SN", StringComparison.Ordinal);
        // For example, "EnterpriseS" gives ltsc, "IoTEnterpriseS" gives iot-ltsc, "Education"
        // gives enterprise and "Professional" gives consumer.
        string tag = ltsc && ed.StartsWith("IoT", StringComparison.OrdinalIgnoreCase) ? "iot-ltsc"
                   : ltsc && ed.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) ? "ltsc"
                   : ed.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) || ed.Contains("Education", StringComparison.OrdinalIgnoreCase) ? "enterprise" : "consumer";

        var ends = ctx.Rules.Lists.WindowsSupportEnd;
        // Keys take the form "build:tag". Lookup tries the exact tag first, then ltsc for IoT
        // LTSC, then consumer.
        string? end = ends.GetValueOrDefault($"{os.Build}:{tag}");
        if (end is null && tag == "iot-ltsc") end = ends.GetValueOrDefault($"{os.Build}:ltsc"); // IoT LTSC suit souvent la base LTSC classique
        if (end is null) end = ends.GetValueOrDefault($"{os.Build}:consumer");
        if (end is not null)
        {
            // If the date fails to parse, both fields stay unset and the OS gets no support
            // finding.
            if (DateTime.TryParse(end, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            {
                os.SupportEnd = dt; os.IsSupported = DateTime.UtcNow < dt;
            }
            // Returns even on a parse failure, so a build that is listed never falls through to
            // the smallest-build comparison.
            return;
        }

        // Build inconnue en base → repli sur la plus petite build connue : en dessous → non supporté.
        var floors = ends.Keys.Select(k => int.TryParse(k.Split(':')[0], out var b) ? b : 0).Where(b => b > 0).ToList();
        // Keys whose build part is not a positive number are dropped. A build below the smallest
        // listed one is marked unsupported without an end date, while an unlisted build above it
        // stays unresolved.
        if (floors.Count > 0 && os.Build < floors.Min())
            os.IsSupported = false;
    }
}
