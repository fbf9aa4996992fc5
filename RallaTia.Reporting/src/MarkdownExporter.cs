/*
 * Builds a Markdown report from a DiagReport as one string. It writes a title and scan line, the
 * health score when present, and a configuration list. It adds a reinstall warning when one is
 * recommended, then one section per finding. Labels switch between French and English. Localized
 * finding texts come from Get(lang), and categories are named through CategoryName.
 */
using System.Globalization;
using System.Text;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;

namespace RallaTia.Reporting;

/// <summary>Exports a diagnostic report to Markdown (FR/EN).</summary>
public static class MarkdownExporter
{
    public static string Export(DiagReport r, string lang = "fr")
    {
        // Any value other than "en" selects French, so an unknown code gives French text and fr-FR
        // date formatting.
        var fr = lang != "en";
        var sb = new StringBuilder();
        // The culture is used only for the scan date. The "g" pattern gives a short date and short
        // time after CreatedUtc is converted to local time.
        var culture = CultureInfo.GetCultureInfo(fr ? "fr-FR" : "en-GB");
        sb.AppendLine($"# RallaTia — {r.Meta.MachineName ?? (fr ? "Rapport" : "Report")}");
        sb.AppendLine();
        sb.AppendLine($"*{(fr ? "Analyse du" : "Scan of")} {r.Meta.CreatedUtc.ToLocalTime().ToString("g", culture)}{(fr ? " — profil" : " — profile")} {r.Meta.Profile} — RallaTia {r.Meta.ToolVersion}*");
        sb.AppendLine();

        if (r.Score is { } score)
        {
            sb.AppendLine($"## {(fr ? "Score de santé" : "Health score")} : **{score.Global}/100**");
            sb.AppendLine();
            // Categories become one line joined with " · ". For example, storage 80 and network 95
            // in French give "Stockage 80 · Réseau 95".
            sb.AppendLine(string.Join(" · ", score.Categories.Select(c => $"{CategoryName(c.Key, fr)} {c.Value}")));
            sb.AppendLine();
        }

        var h = r.Hardware;
        sb.AppendLine($"## {(fr ? "Configuration" : "System")}");
        sb.AppendLine();
        // The section heading is written even when Hardware is null; then only the Windows and
        // disk lines can follow.
        if (h != null)
        {
            sb.AppendLine($"- **CPU** : {h.Cpu.Name} ({h.Cpu.Cores}C/{h.Cpu.Threads}T)");
            // The used/total slot count shows "?" as the total when Slots is null.
            sb.AppendLine($"- **RAM** : {Localized.FormatBytes(h.Memory.TotalBytes, lang)} {h.Memory.Type} @ {h.Memory.ConfiguredSpeedMts} MT/s ({h.Memory.SlotsUsed}/{h.Memory.Slots?.ToString() ?? "?"})");
            foreach (var g in h.Gpus) sb.AppendLine($"- **GPU** : {g.Name} — {(fr ? "pilote" : "driver")} {g.DriverVersion}");
            sb.AppendLine($"- **{(fr ? "Carte mère" : "Motherboard")}** : {h.Motherboard.Manufacturer} {h.Motherboard.Product} — BIOS {h.Bios.Version} ({h.Bios.ReleaseDate:yyyy-MM-dd})");
        }
        if (r.Os is { } os)
            sb.AppendLine($"- **Windows** : {os.Caption} {os.DisplayVersion} ({os.Build}.{os.Ubr})");
        // Disks whose bus type is "File Backed Virtual" are skipped. Wear and temperature are
        // appended only when their SMART values are present.
        foreach (var d in r.Storage?.Disks.Where(d => d.BusType != "File Backed Virtual") ?? [])
            sb.AppendLine($"- **{(fr ? "Disque" : "Disk")}** : {d.Model} ({Localized.FormatBytes(d.SizeBytes, lang)}, {d.BusType} {d.MediaType}) — {d.HealthStatus}{(d.Smart.WearPercent is { } wp ? $", {(fr ? "usure" : "wear")} {wp} %" : "")}{(d.Smart.TemperatureC is { } t ? $", {t} °C" : "")}");
        sb.AppendLine();

        // Comparing with true also covers a null Reinstall, which adds no warning.
        if (r.Reinstall?.Recommended == true)
        {
            sb.AppendLine(fr
                ? "> ⚠️ **Réinstallation propre de Windows recommandée** (clé USB officielle, pas « Réinitialiser ce PC »)."
                : "> ⚠️ **Clean Windows reinstall recommended** (official USB drive, not \"Reset this PC\").");
            sb.AppendLine();
        }

        sb.AppendLine($"## {(fr ? "Problèmes détectés" : "Detected problems")} ({r.Findings.Count})");
        sb.AppendLine();
        // With no findings, the heading reads (0) and a single sentence replaces the finding
        // sections.
        if (r.Findings.Count == 0) sb.AppendLine(fr ? "Aucun problème détecté." : "No problem detected.");
        foreach (var f in r.Findings)
        {
            // Every severity other than Critical or Warning gets the blue badge.
            var badge = f.Severity switch { Severity.Critical => "🔴", Severity.Warning => "🟠", _ => "🔵" };
            sb.AppendLine($"### {badge} {f.Title.Get(lang)}");
            sb.AppendLine(f.Simple.Get(lang));
            var action = f.Action.Get(lang);
            if (!string.IsNullOrEmpty(action)) sb.AppendLine($"**{(fr ? "À faire" : "To do")}** : {action}");
            if (f.Tech.Measured != null) sb.AppendLine($"`{f.Tech.Measured}`{(f.Tech.Source == null ? "" : " — " + f.Tech.Source)}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Known keys are translated only in French. English and unknown keys get their first letter
    /// uppercased, so "network" becomes "Network".
    /// </summary>
    private static string CategoryName(string c, bool fr) => c switch
    {
        "hardware" when fr => "Matériel",
        "storage" when fr => "Stockage",
        "system" when fr => "Système",
        "security" when fr => "Sécurité",
        "performance" when fr => "Performances",
        "stability" when fr => "Stabilité",
        "network" when fr => "Réseau",
        "software" when fr => "Logiciels",
        _ => char.ToUpperInvariant(c[0]) + c[1..]
    };
}
