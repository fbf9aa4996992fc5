namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>
/// Niveau 2 : croisements entre résultats indépendants. Un signal seul est ambigu ; deux signaux
/// concordants se transforment en un diagnostic presque certain.
/// </summary>
public sealed class CorrelationAnalyzer : IAnalyzer
{
    /// <summary>
    /// Only findings already in ctx.Findings are seen here, so this analyzer has to run after the
    /// analyzers whose ids it tests.
    /// </summary>
    public void Analyze(AnalysisContext ctx)
    {
        var f = ctx.Findings;
        var rep = ctx.Report;
        // This is an ordinal prefix match, so "integrity." covers every integrity finding.
        bool Has(string prefix) => f.Any(x => x.Id.StartsWith(prefix, StringComparison.Ordinal));

        // 1. Plantages + erreurs disque → disque défaillant (quasi certain)
        if ((Has("stab.bsod") || Has("stab.appcrash") || Has("integrity.")) &&
            (Has("storage.smart.pending") || Has("storage.smart.uncorrectable") ||
             Has("storage.smart.reallocated") || Has("storage.smart.predictfail") || Has("stab.diskerrors")))
        {
            ctx.Add("corr.crash.disk", evidence: f.Where(x => x.Id.StartsWith("storage.") || x.Id.StartsWith("stab.")).Select(x => x.Title.Get("fr")));
        }

        // 2. Premier BSOD juste après l'installation/mise à jour d'un pilote → driver suspect
        var drivers = rep.Drivers?.ThirdPartyDrivers.Where(d => d.Date.HasValue).ToList() ?? new();
        if (rep.Stability?.Bsods.Count > 0 && drivers.Count > 0)
        {
            // BSODs without a timestamp count as DateTime.MaxValue, so a dated BSOD always wins
            // the minimum. If none is dated, the window falls far in the future and no driver
            // matches.
            var firstBsod = rep.Stability.Bsods.Min(b => b.TimeUtc ?? DateTime.MaxValue);
            // The window is inclusive on both ends. For a first BSOD on day D, drivers dated from
            // D-7 through D are suspects, and a driver dated after the BSOD is not.
            var suspects = drivers.Where(d => d.Date <= firstBsod && d.Date >= firstBsod.AddDays(-7)).ToList();
            if (suspects.Count > 0)
                ctx.Add("corr.bsod.newdriver",
                    p: new() { ["count"] = suspects.Count },
                    evidence: suspects.Select(d => $"{d.Device} — {d.Provider} {d.Version} ({d.Date:yyyy-MM-dd})"),
                    source: "Date des pilotes vs date du premier BSOD");
        }

        // 3. Erreurs de stabilité sous charge + RAM en XMP au-delà de 3200 MT/s → instabilité matérielle
        if ((Has("stress.ram.errors") || Has("stress.cpu.errors") || Has("stab.whea")) &&
            rep.Hardware?.Memory.XmpLikelyDisabled == false && rep.Hardware.Memory.ConfiguredSpeedMts > 3200)
        {
            // XmpLikelyDisabled must be exactly false, so an unknown value does not trigger this.
            // A null Hardware also makes the comparison false.
            ctx.Add("corr.instability.overclock", p: new() { ["speed"] = rep.Hardware.Memory.ConfiguredSpeedMts });
        }

        // 4. Redémarrages brutaux + TDR/charge GPU → alimentation insuffisante (indice fort)
        if (Has("stab.kernelpower") && (Has("stab.tdr") || Has("stress.gpu")))
            ctx.Add("corr.psu");

        // 5. Thermique : températures élevées + throttling → manque de refroidissement
        if (Has("stress.cpu.temp") || Has("stress.gpu.temp") || (Has("hw.cpu.throttling") && Has("hw.cpu.temp")))
            ctx.Add("corr.cooling");

        // 6. Empilement de couches logicielles → priorité de réinstallation
        int layered = f.Count(x => x.Id is "sw.optimizer" or "sec.av.thirdparty" or "sw.pup" or "os.tweaks" or "sw.activator" or "os.activator");
        // Each matching finding counts, not each distinct id. The threshold comes from the rules
        // and defaults to 4.
        if (layered >= ctx.T("accumulationCount", 4))
            ctx.Add("corr.accumulation", p: new() { ["count"] = layered }).ReinstallWeight = 5;
    }
}
