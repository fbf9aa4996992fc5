/*
 * Runs the analysis pipeline over one report. Each default analyzer adds findings to a single
 * shared AnalysisContext. The findings are then sorted and stored on the report, component cards
 * are built, and a score and reinstall advice are derived from them. Scoring and ReinstallAdvisor
 * read report.Findings, so they must run after the sorted list is assigned. An exception thrown by
 * an analyzer or by the card builder is recorded in report.Errors and does not stop the remaining
 * steps.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis;

/// <summary>Synthétise : exécute les analyseurs, note, décide.</summary>
public static class AnalysisEngine
{
    /// <summary>
    /// Analyzers run in this list order against the same context, so a later one can read findings
    /// added by earlier ones.
    /// </summary>
    public static IReadOnlyList<IAnalyzer> DefaultAnalyzers { get; } =
    [
        new Analyzers.HardwareAnalyzer(), new Analyzers.StorageAnalyzer(), new Analyzers.SystemAnalyzer(), new Analyzers.SoftwareAnalyzer(), new Analyzers.SecurityAnalyzer(),
        new Analyzers.StabilityAnalyzer(), new Analyzers.NetworkAnalyzer(), new Analyzers.PerformanceAnalyzer(), new Analyzers.TestsAnalyzer(), new Analyzers.CorrelationAnalyzer(),
    ];

    public static void Run(DiagReport report, RuleCatalog rules)
    {
        var ctx = new AnalysisContext(report, rules);
        foreach (var analyzer in DefaultAnalyzers)
            try { analyzer.Analyze(ctx); } catch (Exception e) { report.Errors.Add(new ModuleError { Module = "analysis." + analyzer.GetType().Name, Message = e.GetType().Name + ": " + e.Message }); }
        // The list is sorted by severity, highest enum value first, then by larger penalty, then
        // by category name ascending.
        report.Findings = ctx.Findings.OrderByDescending(f => f.Severity).ThenByDescending(f => f.Penalty).ThenBy(f => f.Category).ToList();
        report.Meta.RulesVersion = rules.Version;
        try { ComponentCards.Build(report, rules); } catch (Exception e) { report.Errors.Add(new ModuleError { Module = "analysis.ComponentCards", Message = e.GetType().Name + ": " + e.Message }); }
        report.Score = Scoring.Compute(report.Findings, rules.Score);
        report.Reinstall = ReinstallAdvisor.Evaluate(report, rules.Score.ReinstallThreshold);
    }
}

/// <summary>Score /100 par catégorie ; global = moyenne pondérée des catégories.
/// Plafonné en cas de critique(s) ; poids et plafonds lus des <see cref="ScoreSettings" />.</summary>
public static class Scoring
{
    public static ScoreInfo Compute(IReadOnlyList<Finding> findings, ScoreSettings s)
    {
        var info = new ScoreInfo();
        // Every known category starts at 100, so a category with no findings still pulls the
        // weighted mean up; a category outside this list is added at 100 when first hit.
        foreach (var c in Categories.All) info.Categories[c] = 100;
        foreach (var f in findings)
        {
            // Zero or negative penalties neither change a score nor record a deduction.
            if (f.Penalty <= 0) continue;
            if (!info.Categories.ContainsKey(f.Category)) info.Categories[f.Category] = 100;
            int before = info.Categories[f.Category];
            info.Categories[f.Category] = Math.Max(0, before - f.Penalty);
            // Points records the actual drop after clamping: a category at 10 hit by a 25-point
            // penalty falls to 0 and records 10.
            info.Deductions.Add(new ScoreDeduction { FindingKey = f.Key, Category = f.Category, Points = before - info.Categories[f.Category] });
        }
        double weighted = 0, wsum = 0;
        foreach (var (cat, val) in info.Categories)
        {
            double w = s.CategoryWeights.TryGetValue(cat, out var wv) ? wv : 1.0;
            weighted += val * w; wsum += w;
        }
        // Categories without a configured weight count as 1.0. For example, 80 at weight 2 and 50
        // at weight 1 give (160 + 50) / 3 = 70; with no categories at all the score is 100.
        int score = wsum > 0 ? (int)Math.Round(weighted / wsum) : 100;
        int criticals = findings.Count(f => f.Severity == Severity.Critical);
        // The many-critical cap is checked first, and a cap only ever lowers the score, so a score
        // already under the cap keeps its value and CapReason stays unset.
        if (criticals >= s.ManyCriticalCount && score > s.CapWithManyCritical) { score = s.CapWithManyCritical; info.CapReason = "many-critical"; }
        else if (criticals > 0 && score > s.CapWithCritical) { score = s.CapWithCritical; info.CapReason = "critical"; }
        info.Global = score;
        return info;
    }
}

/// <summary>Conseil de réinstallation piloté par la pondération des éléments.</summary>
public static class ReinstallAdvisor
{
    public static ReinstallAdvice Evaluate(DiagReport report, int threshold)
    {
        // A finding that forces reinstall counts here even when its weight is zero.
        var weightedFindings = report.Findings.Where(f => f.ReinstallWeight > 0 || f.ForcesReinstall).ToList();
        int weight = weightedFindings.Sum(f => f.ReinstallWeight);
        var advice = new ReinstallAdvice
        {
            Weight = weight, Threshold = threshold,
            Recommended = weightedFindings.Any(f => f.ForcesReinstall) || weight >= threshold,
            Reasons = weightedFindings.OrderByDescending(f => f.ForcesReinstall).ThenByDescending(f => f.ReinstallWeight).Select(f => f.Key).ToList(),
        };
        if (advice.Recommended)
        {
            // Driver and program lists are filled only when reinstall is recommended. Drivers are
            // limited to these device classes, deduplicated on the formatted text and capped at
            // 40.
            var thirdParty = (report.Drivers?.ThirdPartyDrivers ?? new()).Where(d => d.Class is "Display" or "Printer" or "Net" or "MEDIA" or "AudioEndpoint" or "Bluetooth" or "System" or "HIDClass");
            advice.DriversToReinstall = thirdParty.Select(d => $"{d.Device} ({d.Provider} {d.Version})").Distinct().Take(40).ToList();
            // Kept programs are unflagged and have a publisher that does not contain "Microsoft"
            // in any case. Their names are deduplicated, sorted and capped at 150.
            advice.ProgramsToReinstall = (report.Software?.Programs ?? new()).Where(p => p.FlaggedAs == null && !string.IsNullOrEmpty(p.Publisher) && !p.Publisher!.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Name).Distinct().OrderBy(n => n).Take(150).ToList();
        }
        return advice;
    }
}
