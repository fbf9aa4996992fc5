/*
 * Turns the software inventory into findings. Each installed program is matched against the rule
 * list's software entries. Each browser extension is tagged when a rule matches its ID or name.
 * Enabled startup items are counted against a threshold. Matching programs and extensions get
 * FlaggedAs set to the rule Id, so the report model is changed alongside the findings added to the
 * context.
 */
using RallaTia.Core.Analysis.Rules;
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>
/// Logiciels : programmes indésirables / suspects, extensions de navigateur signalées,
/// nombre excessif d'éléments de démarrage.
/// </summary>
public sealed class SoftwareAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var sw = ctx.Report.Software;
        if (sw is null) return;
        var lists = ctx.Rules.Lists;

        // Noms des antivirus détectés
        var antiviruses = ctx.Report.Security?.Antivirus.Select(a => a.Name).ToList() ?? new List<string>();

        // 1) Programmes installés suspects
        foreach (var prog in sw.Programs)
        {
            // The first matching rule wins, so rule order decides which Id and Kind a program
            // gets.
            var rule = lists.Software.FirstOrDefault(r => r.Matches(prog.Name, prog.Publisher));
            if (rule is null) continue;
            // FlaggedAs is set before the antivirus check, so a skipped antivirus program stays
            // marked although no finding is added; that check only uses the first word of each
            // detected antivirus name, and only when it is longer than two characters.
            prog.FlaggedAs = rule.Id;
            // Faux positif classique : l'antivirus tiers lui-même est listé
            if (rule.Kind == "antivirus" && antiviruses.Any(a =>
                    a.Split(' ')[0].Length > 2 && prog.Name.Contains(a.Split(' ')[0], StringComparison.OrdinalIgnoreCase)))
                continue;

            // Adware and pup share one id, and any other kind falls back to sw.bloatware.
            string id = rule.Kind switch
            {
                "optimizer" => "sw.optimizer",
                "adware" or "pup" => "sw.pup",
                "activator" => "sw.activator",
                "antivirus" => "sw.av.installed",
                _ => "sw.bloatware"
            };
            ctx.Add(id, prog.RegistryKey,
                new() { ["name"] = prog.Name, ["reason"] = rule.Reason, ["publisher"] = prog.Publisher ?? "?" },
                $"{prog.Name} {prog.Version} — {prog.Publisher}", null, prog.RegistryKey, null, null, prog.RegistryKey);
        }

        // 2) Extensions de navigateur
        foreach (var ext in sw.BrowserExtensions)
        {
            var rule = lists.BrowserExtensions.FirstOrDefault(r =>
                r.ExtensionIds.Contains(ext.Id, StringComparer.OrdinalIgnoreCase) || r.Matches(ext.Name));
            if (rule is not null) ext.FlaggedAs = rule.Id;
        }

        // 3) Démarrage : trop d'éléments
        int startupEnabled = sw.Startup.Count(s => s.Enabled);
        // The threshold is inclusive: with the default of 15, exactly 15 enabled items already
        // raise the finding.
        if (startupEnabled >= ctx.T("startupManyCount", 15))
        {
            ctx.Add("sw.startup.many", p: new() { ["count"] = startupEnabled },
                measured: $"{startupEnabled}", threshold: $"{ctx.T("startupManyCount", 15)}", source: "Run, dossiers Démarrage, StartupApproved",
                evidence: sw.Startup.Where(s => s.Enabled).Select(s => $"{s.Name} ({s.Location})"));
        }
    }
}
