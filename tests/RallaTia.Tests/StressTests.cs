/*
 * Runs short CPU and RAM stress phases under a StressGuard fed by a SensorHub. It checks that
 * Abort stops a running phase, that the first abort reason wins, that Fill summarises timeline
 * samples and that BeginPhase clears the abort. The guard's phase, abort state and timeline are
 * shared with the running phase, so the tests follow its call order: BeginPhase, run, Abort, then
 * Fill. The remaining tests parse PresentMon CSV rows, read built-in benchmark output from JSON or
 * text, and compute present statistics over captured frames.
 */
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Stress;

namespace RallaTia.Tests;

public class StressTests
{
    [Fact]
    public void Cpu_and_ram_phases_run_clean_and_score()
    {
        using var hub = new SensorHub(false);
        using var guard = new StressGuard(hub, CancellationToken.None);
        guard.BeginPhase("cpu-multi");
        var cpu = CpuStress.Run(TimeSpan.FromSeconds(1), guard, 2);
        Assert.Equal(0, cpu.Errors);
        Assert.Equal("completed", cpu.Outcome);
        Assert.True(cpu.Score > 0);

        guard.BeginPhase("ram");
        var ram = RamStress.Run(TimeSpan.FromSeconds(1), guard);
        Assert.Equal(0, ram.Errors);
        Assert.True(ram.Score > 0);
        // The RAM phase covers at least 256 MiB (256L << 20 bytes).
        Assert.True(ram.TestedBytes >= 256L << 20);
    }

    [Fact]
    public async Task The_guard_aborts_a_phase_and_summarises_its_samples()
    {
        using var hub = new SensorHub(false);
        using var guard = new StressGuard(hub, CancellationToken.None);
        guard.BeginPhase("cpu-single");
        // Elapsed is read before the run starts, to serve as the phase's StartT.
        double start = guard.Elapsed;
        // A 30 s run is started in the background so it can be aborted while it is running.
        var run = Task.Run(() => CpuStress.Run(TimeSpan.FromSeconds(30), guard, 1));
        await Task.Delay(1200);
        guard.Abort("aborted-temperature", "CPU 96 °C");
        // A second Abort is ignored, so the first reason and detail stay.
        guard.Abort("aborted-whea", "second cause is ignored");
        var r = await run;
        // Ending well under 10 s shows that the run watched the guard and stopped on the abort.
        Assert.True(r.DurationSeconds < 10);
        r.Id = "cpu-single"; r.StartT = start; r.EndT = guard.Elapsed;
        // The sample is added under the Timeline lock. Its T = start + 0.5 falls between StartT
        // and EndT, so Fill uses it, giving MaxTempC 80 and a throttle figure.
        lock (guard.Timeline) guard.Timeline.Add(new StressSample { T = start + 0.5, CpuTemp = 80, ClockPct = 90, CpuMhz = 3000 });
        guard.Fill(r, gpuPhase: false);
        Assert.Equal("aborted-temperature", r.Outcome);
        Assert.Equal("CPU 96 °C", r.Detail);
        Assert.Equal(80, r.MaxTempC);
        Assert.NotNull(r.ThrottlePercent);

        // BeginPhase clears the abort reason and gives the next phase an uncancelled token.
        guard.BeginPhase("ram");
        Assert.Null(guard.AbortReason);
        Assert.False(guard.Token.IsCancellationRequested);
    }

    [Fact]
    public void PresentMon_rows_are_read_with_and_without_optional_columns()
    {
        // The header is read first, so columns are found by name rather than by position.
        var full = PresentMonCsv.FromHeader("Application,ProcessID,CPUStartTime,MsBetweenPresents,MsGPUBusy,DisplayLatency,PresentMode,SyncInterval")!;
        var row = full.Parse("game.exe,42,12.5,16.67,15.1,30.2,Hardware: Independent Flip,1")!;
        Assert.Equal("game.exe", row.App);
        Assert.Equal(12.5, row.Start);
        Assert.Equal(16.67, row.Ms);
        Assert.Equal(15.1, row.GpuBusy);
        Assert.Equal("Hardware: Independent Flip", row.PresentMode);
        Assert.Equal(1, row.SyncInterval);

        // Only Application and MsBetweenPresents are present. Missing optional columns give null,
        // and Start gives 0.
        var minimal = PresentMonCsv.FromHeader("Application,MsBetweenPresents")!;
        var bare = minimal.Parse("game.exe,8.3")!;
        Assert.Null(bare.GpuBusy);
        Assert.Null(bare.SyncInterval);
        Assert.Equal(0, bare.Start);
        // A non-numeric frame time makes the whole row null.
        Assert.Null(minimal.Parse("game.exe,NA"));
        // A header without the required columns gives no parser.
        Assert.Null(PresentMonCsv.FromHeader("ProcessID,CPUStartTime"));
    }

    [Fact]
    public void Builtin_benchmark_results_are_read_from_json_or_text()
    {
        var json = new GameBenchmarkRule { AvgJson = "averageFps", MinJson = "minFps" };
        var r = new GameTestResult();
        // The keys are found under the nested "run" object, and 87.46 is rounded to 87.5.
        Assert.True(BuiltinBenchmark.Parse("{\"run\":{\"averageFps\":87.46,\"minFps\":61}}", json, r));
        Assert.Equal(87.5, r.AvgFps);
        Assert.Equal(61, r.MinFps);
        // Truncated JSON makes Parse return false.
        Assert.False(BuiltinBenchmark.Parse("{\"run\":{\"averageF", json, new GameTestResult()));

        var text = new GameBenchmarkRule { AvgRegex = @"Average FPS:\s*([\d.,]+)", MaxRegex = @"Max:\s*([\d.,]+)" };
        var t = new GameTestResult();
        // "58,3" is read with a decimal comma as 58.3.
        Assert.True(BuiltinBenchmark.Parse("Average FPS: 58,3\nMax: 90", text, t));
        Assert.Equal(58.3, t.AvgFps);
        Assert.Equal(90, t.MaxFps);
    }

    [Fact]
    public void Frame_analysis_counts_vsync_over_frames_that_report_it()
    {
        // Across 200 frames, SyncInterval alternates 0 and 1, and GpuBusy is 16.0 of 16.7 ms in
        // every frame.
        var frames = Enumerable.Range(0, 200).Select(i => new LiveGameCapture.FrameRow("game.exe", i / 60.0, 16.7)
        {
            SyncInterval = i % 2, GpuBusy = 16.0, PresentMode = "Composed: Flip",
        }).ToList();
        var r = new GameTestResult();
        GameTestsModule.FillPresentAnalysis(r, frames);
        // 100 of the 200 frames have a non-zero sync interval, giving 50%.
        Assert.Equal(50, r.VSyncPercent);
        Assert.Equal(100, r.ComposedPercent);
        // Every frame is composed, and every frame is GPU-bound by its busy time, so both figures
        // are 100%.
        Assert.Equal(100, r.GpuLimitedPercent);
    }
}
