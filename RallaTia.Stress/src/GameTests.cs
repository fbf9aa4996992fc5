/*
 * Runs the gaming step of a scan: it finds installed Steam games from the registry and library
 * manifests, asks through ctx.Confirm before each built-in benchmark whose app id is installed,
 * then offers a live capture, and appends each result to the report's stress info. Static helpers
 * turn frame times and present telemetry into statistics on a GameTestResult, while Sample adds
 * sensor readings to its timeline and tracks peak temperatures. GpuCounters reads WMI performance
 * counters for GPU 3D load and dedicated VRAM. Failures in WMI, registry, file and sensor reads
 * are swallowed, so missing data leaves fields null or collections short.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RallaTia.Stress;

/// <summary>GPU utilisation and dedicated VRAM usage (MB) from Windows performance counters.</summary>
public static class GpuCounters
{
    /// <summary>Peak GPU 3D engine utilisation and dedicated VRAM usage right now.</summary>
    public static (double? GpuPercent, double? VramMb) Read()
    {
        // Both stay null when a query throws or returns no matching rows.
        double? gpu = null;
        double? vram = null;
        try
        {
            // GPU Engine utilisation: percentages per node/engine instance, summed per adapter.
            List<WmiRow> rows = Wmi.TryQuery("root\\cimv2", "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine", 3).Where(r => r.Str("Name")?.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase) == true).ToList();
            if (rows.Count > 0)
            {
                // Rows are grouped by the adapter LUID in the instance name, and each adapter's 3D
                // engine percentages are summed and capped at 100 before the busiest adapter is
                // kept; e.g. engines at 60 and 55 on one adapter give 100, not 115.
                gpu = rows.GroupBy(r => Regex.Match(r.Str("Name") ?? "", @"luid_0x[0-9a-f]+_0x[0-9a-f]+", RegexOptions.IgnoreCase).Value)
                    .Select(g => Math.Min(100.0, g.Sum(r => r.Dbl("UtilizationPercentage") ?? 0)))
                    .Max();
            }

            List<WmiRow> mem = Wmi.TryQuery("root\\cimv2", "SELECT Name, DedicatedUsage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUAdapterMemory", 3);
            if (mem.Count > 0)
            {
                // Takes the highest adapter value and divides by 1024*1024, treating it as bytes:
                // 2147483648 becomes 2048 MB.
                vram = Math.Round(mem.Max(r => r.Dbl("DedicatedUsage") ?? 0) / (1024.0 * 1024.0));
            }
        }
        catch
        {
        }

        // The GPU percentage is rounded to a whole number only here, after the per-adapter
        // maximum.
        return (gpu is null ? null : Math.Round(gpu.Value), vram);
    }
}

/// <summary>
/// Gaming benchmark: built-in benchmarks of installed Steam games and a live capture in a real game
/// (frame times + low 1%/0.1% = smoothness), with sampling of temperatures/clocks/power alongside.
/// </summary>
public sealed class GameTestsModule : IScanModule
{
    /// <summary>Recording duration (3 min).</summary>
    public static readonly TimeSpan LiveDuration = TimeSpan.FromMinutes(3);

    /// <summary>Time allowed to start the game (5 min).</summary>
    public static readonly TimeSpan LiveWait = TimeSpan.FromMinutes(5);

    public string Id => ModuleIds.Games;
    public ModuleKind Kind => ModuleKind.ActiveTest;
    public TimeSpan Estimate => TimeSpan.FromMinutes(4);

    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        DiagReport report = ctx.Report;
        StressInfo info = report.Stress ??= new StressInfo();
        // Both tests need the user's agreement, so without a confirmation callback nothing runs,
        // though the StressInfo above has already been attached to the report.
        if (ctx.Confirm is null)
        {
            return;
        }

        bool en = ctx.Language == "en";
        SensorHub? hub = ctx.Sensors as SensorHub;
        // Maps app id to install folder; only benchmark rules whose SteamAppId is a key here are
        // offered.
        Dictionary<int, string> installed = SteamLibrary.InstalledAppIds();
        foreach (GameBenchmarkRule bench in RulesProvider.Current.Lists.GameBenchmarks.Where(b => installed.ContainsKey(b.SteamAppId)))
        {
            ct.ThrowIfCancellationRequested();
            string q = en
                ? $"RallaTia can run the built-in benchmark of {bench.Name} (about {bench.Minutes} min, with your current graphics settings).\n\nSteam may ask you to allow the launch options: accept. Do not touch anything during the test.\n\nRun it now?"
                : $"RallaTia peut lancer le benchmark intégré de {bench.Name} (environ {bench.Minutes} min, avec vos réglages graphiques actuels).\n\nSteam peut vous demander d'autoriser les paramètres de lancement : acceptez. Ne touchez à rien pendant le test.\n\nLancer maintenant ?";
            // Declining skips that one game and moves on to the next rule.
            if (await ctx.Confirm(bench.Name, q).ConfigureAwait(false))
            {
                info.Games.Add(await BuiltinBenchmark.RunAsync(ctx, Id, bench, installed[bench.SteamAppId], hub, ct).ConfigureAwait(false));
            }
        }

        // Real game: live capture of frame times (no built-in benchmark required).
        string live = en
            ? "Real game test (optional): start the game of your choice and play normally. Recording (3 min) starts by itself as soon as a game is detected; you have up to 5 minutes to start it. A sound tells you when it is over.\n\nStart?"
            : "Test en jeu réel (facultatif) : lancez le jeu de votre choix et jouez normalement. L'enregistrement (3 min) démarre tout seul dès qu'un jeu est détecté ; vous avez 5 minutes pour le lancer. Un son vous prévient à la fin.\n\nCommencer ?";
        // The live capture is offered whether or not any built-in benchmark ran.
        if (await ctx.Confirm(en ? "Real game" : "Jeu réel", live).ConfigureAwait(false))
        {
            info.Games.Add(await LiveGameCapture.RunAsync(ctx, Id, hub, ct).ConfigureAwait(false));
        }
    }

    /// <summary>Analysis of the rendering-pipeline telemetry: display latency, flip/composition mode, VSync, and GPU busy per frame (vs render queue = CPU-limited).</summary>
    public static void FillPresentAnalysis(GameTestResult r, IReadOnlyCollection<LiveGameCapture.FrameRow> frames)
    {
        // GPU busy share of each frame is GpuBusy divided by frame time, capped at 1; frames
        // missing either value are ignored.
        List<double> busy = frames.Where(f => f.GpuBusy is > 0 && f.Ms > 0).Select(f => Math.Min(1.0, f.GpuBusy!.Value / f.Ms)).ToList();
        // Each metric below needs at least 100 usable frames, otherwise its fields stay unset.
        if (busy.Count >= 100)
        {
            r.GpuBusyPercent = Math.Round(busy.Average() * 100);
            // Shares of 0.75 up to 0.90 count in neither bucket; with 200 frames, 150 at 0.90 or
            // more give 75% GPU-limited.
            r.GpuLimitedPercent = Math.Round(100.0 * busy.Count(b => b >= 0.90) / busy.Count);
            r.CpuLimitedPercent = Math.Round(100.0 * busy.Count(b => b < 0.75) / busy.Count);
        }

        List<LiveGameCapture.FrameRow> modes = frames.Where(f => f.PresentMode is not null).ToList();
        if (modes.Count >= 100)
        {
            // Takes the most frequent present mode; on a tie the mode seen first wins, since
            // grouping keeps first-seen order and the sort is stable.
            r.PresentMode = modes.GroupBy(f => f.PresentMode!).OrderByDescending(g => g.Count()).First().Key;
            r.ComposedPercent = Math.Round(100.0 * modes.Count(f => f.PresentMode!.StartsWith("Composed", StringComparison.OrdinalIgnoreCase)) / modes.Count);
        }

        List<LiveGameCapture.FrameRow> withSync = frames.Where(f => f.SyncInterval is not null).ToList();
        if (withSync.Count >= 100)
        {
            // A sync interval of 1 or more counts as VSync on, 0 as off.
            r.VSyncPercent = Math.Round(100.0 * withSync.Count(f => f.SyncInterval is >= 1) / withSync.Count);
        }

        // Latencies outside 0 to 1000 ms are dropped before averaging.
        List<double> latency = frames.Where(f => f.DisplayLatency is > 0 and < 1000).Select(f => f.DisplayLatency!.Value).ToList();
        if (latency.Count >= 100)
        {
            r.AvgDisplayLatencyMs = Math.Round(latency.Average(), 1);
        }
    }

    /// <summary>Takes a sensor snapshot for the test and updates the maximums.</summary>
    internal static void Sample(SensorHub? hub, GameTestResult r, double t)
    {
        if (hub is null)
        {
            return;
        }

        // Any exception while reading the hub drops this whole sample.
        try
        {
            SensorSnapshot snap = hub.Read();
            // When the hub marks its CPU temperature as approximate, it is kept out of both the
            // timeline and the maximum.
            double? cpu = hub.CpuTempApprox ? null : snap.CpuTempC;
            r.Timeline.Add(new GameSample
            {
                T = Math.Round(t, 1),
                CpuTemp = cpu is null ? null : Math.Round(cpu.Value, 1),
                GpuTemp = snap.GpuTempC is null ? null : Math.Round(snap.GpuTempC.Value, 1),
                CpuMhz = snap.CpuMhz,
                CpuLimitPct = snap.CpuLimitPercent,
                CpuLoad = snap.CpuLoad,
                CpuPowerW = snap.CpuPowerW,
                GpuPowerW = snap.GpuPowerW,
            });
            if (cpu is not null)
            {
                // The null maximum starts from 0, so the first reading sets it.
                r.MaxCpuTempC = Math.Max(r.MaxCpuTempC ?? 0, Math.Round(cpu.Value));
            }

            if (snap.GpuTempC is not null)
            {
                r.MaxGpuTempC = Math.Max(r.MaxGpuTempC ?? 0, Math.Round(snap.GpuTempC.Value));
            }
        }
        catch
        {
        }
    }

    /// <summary>Frame rate metrics: avg FPS, low 1%/0.1% (99th/99.9th percentile of frame times), stutters.</summary>
    public static void FillFrameStats(GameTestResult r, List<double> frameMs, List<double> frameStartSeconds)
    {
        // Frame times outside 0 to 5000 ms are dropped; under 30 remaining frames leave every
        // field, including the per-second ones, untouched.
        List<double> valid = frameMs.Where(x => x is > 0 and < 5000).ToList();
        if (valid.Count < 30)
        {
            return;
        }

        r.Frames = valid.Count;
        FrameTimeStats fs = FrameTimeStats.From(valid);
        r.AvgFps = fs.AvgFps;
        r.Low1PercentFps = fs.Low1;
        r.Low01PercentFps = fs.Low01;
        r.P99Fps = fs.P99;
        List<double> sorted = valid.OrderByDescending(x => x).ToList();
        // Index Count/2 of the descending list is the middle value; for [4,3,2,1] it picks 2.
        double median = sorted[sorted.Count / 2];
        // A stutter is a frame over twice the median and over the 60 FPS budget of about 16.67 ms;
        // with an 8 ms median a 17 ms frame counts and a 15 ms one does not.
        r.Stutters = valid.Count(x => x > 2 * median && x > 1000.0 / 60);

        // FPS per second.
        if (frameStartSeconds.Count == frameMs.Count && frameStartSeconds.Count > 0)
        {
            double t0 = frameStartSeconds[0];
            // Frames are counted in whole-second buckets from the first frame's start; seconds
            // without frames produce no entry. This uses all start times, not only the filtered
            // frames.
            r.FpsPerSecond = frameStartSeconds.GroupBy(t => (int)(t - t0)).OrderBy(g => g.Key).Select(g => (double)g.Count()).ToList();
            // With more than 3 seconds, the first and last buckets are dropped as partial:
            // [30,60,61,59,20] becomes [60,61,59], giving Min 59 and Max 61.
            List<double> trimmed = r.FpsPerSecond.Count > 3 ? r.FpsPerSecond.Skip(1).Take(r.FpsPerSecond.Count - 2).ToList() : r.FpsPerSecond;
            r.MinFps = trimmed.Min();
            r.MaxFps = trimmed.Max();
        }
    }
}

/// <summary>Steam library: installed games (Steam appmanifest files) and Steam launching.</summary>
public static class SteamLibrary
{
    public static Dictionary<int, string> InstalledAppIds()
    {
        Dictionary<int, string> installed = new();
        try
        {
            // Steam stores the path with forward slashes; they are turned into backslashes before
            // use.
            string? path = Reg.Str(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath", Microsoft.Win32.RegistryView.Registry64)?.Replace('/', '\\');
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return installed;
            }

            // Steam's own folder comes first, then each "path" in libraryfolders.vdf with its
            // doubled backslashes unescaped.
            List<string> libraries = new() { path };
            string vdf = Path.Combine(path, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                libraries.AddRange(Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"").Select(m => m.Groups[1].Value.Replace("\\\\", "\\")));
            }

            // The case-insensitive Distinct removes the main folder when the vdf lists it again.
            foreach (string lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps))
                {
                    continue;
                }

                // The default options skip a library that cannot be read instead of throwing.
                foreach (string acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf", new EnumerationOptions()))
                {
                    // The app id comes from the manifest file name, not from the file contents.
                    Match m = Regex.Match(Path.GetFileName(acf), @"appmanifest_(\d+)\.acf");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int id))
                    {
                        // A manifest that cannot be read now, e.g. while Steam writes it, is skipped
                        // alone.
                        string? installdir;
                        // Only an IOException skips a single manifest; other exceptions reach the
                        // outer catch, which ends the scan and returns the entries gathered so
                        // far.
                        try { installdir = Regex.Match(File.ReadAllText(acf), "\"installdir\"\\s+\"([^\"]+)\"").Groups[1].Value; }
                        catch (IOException) { continue; }
                        // If an id appears in several libraries, the last library read wins.
                        installed[id] = Path.Combine(apps, "common", installdir);
                    }
                }
            }
        }
        catch
        {
        }

        return installed;
    }

    public static void Launch(int appId, string args)
    {
        string url = $"steam://run/{appId}//{Uri.EscapeDataString(args)}/";
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false });
    }
}
