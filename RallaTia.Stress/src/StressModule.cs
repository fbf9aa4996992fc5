using RallaTia.Collectors.Sensors;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;

namespace RallaTia.Stress;

/// <summary>
/// Module « stress » : les phases cpu-single, cpu-multi, ram, gpu et gpu-bench l'une après
/// l'autre sous un seul StressGuard, chacune pendant BuildConfig.StressSecondsPerTest.
/// </summary>
public sealed class StressModule : IScanModule
{
    /// <summary>Version of the workloads, so that only scores of the same benchmark are compared.</summary>
    public const string BenchVersion = "1";

    public string Id => ModuleIds.Stress;
    public ModuleKind Kind => ModuleKind.ActiveTest;
    public TimeSpan Estimate => TimeSpan.FromSeconds(5 * BuildConfig.StressSecondsPerTest);

    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        // Sur batterie ou batterie faible : aucune phase ne démarre.
        if (StressGuard.BatteryProblem() is { } battery)
        {
            ctx.AddError(Id, new InvalidOperationException(battery));
            return;
        }
        var info = ctx.Report.Stress ??= new StressInfo();
        info.BenchVersion = BenchVersion;
        var hub = ctx.Sensors as SensorHub;
        using var own = hub is null ? new SensorHub(false) : null;
        hub ??= own!;
        using var guard = new StressGuard(hub, ct);
        var duration = TimeSpan.FromSeconds(BuildConfig.StressSecondsPerTest);
        var target = Target(ctx);
        var phases = new (string Id, string Label, Func<StressResult> Run)[]
        {
            ("cpu-single", "Processeur, un cœur", () => CpuStress.Run(duration, guard, 1)),
            ("cpu-multi", "Processeur, tous les cœurs", () => CpuStress.Run(duration, guard, Environment.ProcessorCount)),
            ("ram", "Mémoire", () => RamStress.Run(duration, guard)),
            ("gpu", "Carte graphique", () => GpuFurStress.Run(duration, guard, target)),
            ("gpu-bench", "Benchmark graphique", () => GpuBenchmark.Run(duration, guard, target)),
        };
        for (int i = 0; i < phases.Length; i++)
        {
            var (id, label, run) = phases[i];
            ct.ThrowIfCancellationRequested();
            ctx.Status(Id, label, i / (double)phases.Length);
            guard.BeginPhase(id);
            double start = guard.Elapsed;
            var r = await Task.Run(run, CancellationToken.None);
            // A cancelled scan keeps no half-run phase.
            ct.ThrowIfCancellationRequested();
            r.Id = id;
            r.StartT = start;
            r.EndT = guard.Elapsed;
            guard.Fill(r, id.StartsWith("gpu", StringComparison.Ordinal));
            info.Phases.Add(r);
            // Un arrêt (température, erreur, WHEA, batterie, fenêtre fermée) met fin à l'épreuve.
            if (r.Outcome.StartsWith("aborted", StringComparison.Ordinal)) break;
        }
    }

    /// <summary>The screen and size chosen for the GPU phases; 1920×1080 when none was chosen, as in the scan screen.</summary>
    private static GpuWindow.Target Target(ScanContext ctx)
    {
        var (w, h) = ctx.GpuResolution();
        return new(w > 0 ? w : 1920, h > 0 ? h : 1080, ctx.Options.GetValueOrDefault("gpu.screen") ?? "");
    }
}
