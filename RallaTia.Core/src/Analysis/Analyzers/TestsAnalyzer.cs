/*
 * Turns the report's integrity-tool results and stress-test phases into findings on the analysis
 * context. Integrity maps each tool's outcome string to a finding id. The stress loop checks each
 * phase that ran for calculation errors, and for CPU and GPU temperatures against thresholds from
 * ctx.T, falling back to 90 and 85 °C. Either section is skipped when its part of the report is
 * null.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>
/// Tests actifs et stress : intégrité du système (sfc, DISM, chkdsk), erreurs de calcul sous
/// charge, températures de stress.
/// </summary>
public sealed class TestsAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var t = ctx.Report.Tests;
        if (t is not null)
        {
            Integrity(ctx, "sfc", t.Sfc, "sfc /verifyonly");
            Integrity(ctx, "dism", t.Dism, "DISM /Online /Cleanup-Image /ScanHealth");
            Integrity(ctx, "chkdsk", t.Chkdsk, "chkdsk /scan");
        }

        var stress = ctx.Report.Stress;
        if (stress is null) return;
        foreach (var p in stress.Phases.Where(p => p.Ran))
        {
            // Ids starting "gpu" count as GPU, only an exact "ram" as RAM, and every other id as
            // CPU; "gpu-3d" gives "gpu".
            string area = p.Id.StartsWith("gpu", StringComparison.Ordinal) ? "gpu" : p.Id == "ram" ? "ram" : "cpu";
            // A GPU phase whose outcome is "failed" raises the error finding even with zero
            // counted errors; measured then shows the outcome instead of a count.
            if (p.Errors > 0 || (area == "gpu" && p.Outcome == "failed"))
                ctx.Add($"stress.{area}.errors", p.Id, new() { ["phase"] = p.Name, ["count"] = p.Errors },
                    measured: p.Errors > 0 ? $"{p.Errors}" : p.Outcome, threshold: "0", source: p.Name,
                    evidence: new[] { p.Detail ?? "" });
            // An abort is attributed by the first word of Detail, so a null Detail sets neither
            // flag.
            bool cpuAbort = p.Outcome == "aborted-temperature" && p.Detail?.StartsWith("CPU") == true;
            bool gpuAbort = p.Outcome == "aborted-temperature" && p.Detail?.StartsWith("GPU") == true;
            // Runs for every phase, GPU ones included: 92 °C against a threshold of 90 raises the
            // finding with the default severity, and a CPU abort forces Critical even below the
            // threshold.
            if (cpuAbort || p.MaxTempC >= ctx.T("stressCpuTempWarnC", 90))
                ctx.Add("stress.cpu.temp", p.Id, new() { ["phase"] = p.Name, ["temp"] = p.MaxTempC },
                    measured: $"{p.MaxTempC:0} °C", threshold: $"{ctx.T("stressCpuTempWarnC", 90)} °C", source: p.Name,
                    severity: cpuAbort ? Severity.Critical : null);
            // Same rule for the GPU: a GPU abort forces Critical whatever MaxGpuTempC was.
            if (gpuAbort || p.MaxGpuTempC >= ctx.T("stressGpuTempWarnC", 85))
                ctx.Add("stress.gpu.temp", p.Id, new() { ["phase"] = p.Name, ["temp"] = p.MaxGpuTempC },
                    measured: $"{p.MaxGpuTempC:0} °C", threshold: $"{ctx.T("stressGpuTempWarnC", 85)} °C", source: p.Name,
                    severity: gpuAbort ? Severity.Critical : null);
        }
    }

    /// <summary>"corrupt" gives integrity.{tool}; "repaired" gives integrity.{tool}.repaired.</summary>
    private static void Integrity(AnalysisContext ctx, string tool, IntegrityResult? r, string source)
    {
        if (r is null) return;
        // Any outcome other than "corrupt" or "repaired" produces no finding.
        string? id = r.Outcome switch
        {
            "corrupt" => $"integrity.{tool}",
            "repaired" => $"integrity.{tool}.repaired",
            _ => null,
        };
        // Evidence keeps only the last 10 trimmed lines of Detail.
        if (id is not null)
            ctx.Add(id, measured: r.ExitCode is { } c ? $"code {c}" : null, source: source,
                evidence: r.Detail is null ? null : r.Detail.Split('\n').Select(l => l.Trim()).TakeLast(10));
    }
}
