/*
 * Turns catalogue rule ids into localized findings for one report and collects them in a list that
 * every analyzer writes to. Add looks up the rule definition, or builds a generic one for unknown
 * ids. It then settles severity and penalty, fills {key} placeholders in each language through
 * Fill and Render, and appends the finding unless one with the same Key is already present. T
 * passes threshold lookups through to the catalogue.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis;

public sealed class AnalysisContext
{
    public AnalysisContext(DiagReport report, RuleCatalog rules)
    {
        Report = report;
        Rules = rules;
    }
    public DiagReport Report { get; }
    public RuleCatalog Rules { get; }
    public List<Finding> Findings { get; } = new();

    public double T(string key, double fallback) => Rules.T(key, fallback);

    /// <summary>Ajoute un finding piloté par le catalogue. Dédoublonne par clé.</summary>
    public Finding Add(string id, string? instance = null, Dictionary<string, object?>? p = null,
                       string? measured = null, string? threshold = null, string? source = null,
                       IEnumerable<string>? evidence = null, Severity? severity = null, string? uninstallTarget = null)
    {
        Rules.Findings.TryGetValue(id, out var def);
        // An unknown id still yields a finding: its title is the id itself in both languages, and
        // severity, category and penalty come from a default RuleDef.
        def ??= new RuleDef { Title = new LocText(id, id), Simple = new LocText("Problème détecté (" + id + ").", "Issue detected (" + id + ")."), };
        var sev = severity ?? def.Severity;
        // A penalty set on the rule wins; otherwise it comes from the score settings by severity,
        // and any severity other than Warning or Critical takes the Info penalty.
        int penalty = def.Penalty ?? (sev == Severity.Warning ? Rules.Score.WarningPenalty
                                      : sev == Severity.Critical ? Rules.Score.CriticalPenalty
                                      : Rules.Score.InfoPenalty);
        var f = new Finding
        {
            Id = id, Instance = instance,
            Title = Fill(def.Title, p), Simple = Fill(def.Simple, p), Action = Fill(def.Action, p),
            Severity = sev, Category = def.Category, Penalty = penalty,
            FixId = def.Fix, ReinstallWeight = def.ReinstallWeight, ForcesReinstall = def.ForcesReinstall,
            UninstallTarget = uninstallTarget,
            Tech = new TechDetails
            {
                Measured = measured, Threshold = threshold, Source = source,
                Evidence = evidence?.Where(e => !string.IsNullOrWhiteSpace(e)).Take(50).ToList() ?? new(),
            },
        };
        // When a duplicate Key is found, the new finding is still returned but is not stored, so
        // changes to it do not reach Findings.
        if (!Findings.Any(x => x.Key == f.Key)) Findings.Add(f);
        return f;
    }

    /// <summary>Substitue {clé} dans chaque langue ; une clé absente laisse le texte intact.</summary>
    private static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);

    private static LocText Fill(LocText src, Dictionary<string, object?>? p)
    {
        var r = new LocText();
        foreach (var (lang, txt) in src)
            r[lang] = p is null ? txt : Placeholder.Replace(txt, m =>
                        p.TryGetValue(m.Groups[1].Value, out var v) ? Render(v, lang) : m.Value);
        return r;
    }

    /// <summary>
    /// Null shows as "?", localized values pick the matching language, and doubles and floats keep
    /// at most one decimal with a comma for "fr", e.g. 12.34 gives "12,3" in French and "12.3"
    /// otherwise.
    /// </summary>
    private static string Render(object? v, string lang) => v switch
    {
        null => "?", Localized l => l.Get(lang), LocText t => t.Get(lang),
        double d => d.ToString("0.#", lang == "fr" ? CultureInfo.GetCultureInfo("fr-FR") : CultureInfo.InvariantCulture),
        float f => ((double)f).ToString("0.#", lang == "fr" ? CultureInfo.GetCultureInfo("fr-FR") : CultureInfo.InvariantCulture),
        IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}
