/*
 * Follows a running game by reading PresentMon's CSV frames from its stdout and sampling sensors
 * once a second, then turns what it gathered into a test result. StartAsync launches PresentMon
 * with OnLine as its line callback and starts SensorLoop. OnLine and Snapshot share the frame
 * lists under _gate. Without a process name, the tracked app is picked from the frame counts.
 * StopAsync cancels both tasks, ends the PresentMon session with a second short run, then fills,
 * downsamples and returns _result.
 */
using System.Diagnostics;
using RallaTia.Collectors.Native;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;

namespace RallaTia.Stress;

/// <summary>
/// Suit un jeu en cours via le flux stdout de PresentMon et relève les capteurs
/// chaque seconde ; donne des statistiques en direct, puis un résultat de test
/// à l'arrêt.
/// </summary>
public sealed class FollowSession : IAsyncDisposable
{
    private const string SessionName = "RallaTia_follow";
    /// <summary>
    /// Caps the frames kept for the final statistics; later frames still reach _recent and the live
    /// view.
    /// </summary>
    private const int MaxFrames = 2_000_000;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly List<LiveGameCapture.FrameRow> _frames = [];
    private readonly Queue<LiveGameCapture.FrameRow> _recent = [];   // 30 dernières s, pour le live
    /// <summary>
    /// Frame count per application name, ignoring case; only used to choose _target when no process
    /// was given.
    /// </summary>
    private readonly Dictionary<string, int> _perApp = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stopwatch _clock = new();
    private readonly string? _process;
    private readonly SensorHub _hub;
    private PresentMonCsv? _csv;
    private Task<ProcessResult>? _stream;
    private Task? _sensors;
    private string? _target;
    private SensorSnapshot? _lastSensors;
    /// <summary>
    /// Latest values written by SensorLoop and read by Snapshot.
    /// </summary>
    private double? _gpuLoad, _vram, _ram, _gpuMhz;
    private string? _exe;
    private readonly GameTestResult _result = new() { Id = "follow", Kind = "follow", Outcome = "completed" };
    private const int MaxChartPoints = 1200;

    public FollowSession(string? processName, SensorHub hub)
    {
        // A blank or whitespace name means the target is detected automatically.
        _process = string.IsNullOrWhiteSpace(processName) ? null : processName;
        _target = _process;
        _hub = hub;
    }

    public string? Target => _target;
    /// <summary>
    /// False before StartAsync and once PresentMon has exited.
    /// </summary>
    public bool Running => _stream is { IsCompleted: false };
    public string? Error { get; private set; }

    public async Task StartAsync()
    {
        _exe = await PresentMonTool.EnsureAsync(CancellationToken.None);
        _clock.Start();
        // Double quotes are removed so the name stays inside one quoted argument.
        var filter = _process is null ? "" : $"--process_name \"{_process.Replace("\"", "")}\" ";
        _stream = SignedLauncher.RunAsync(_exe, PresentMonTool.Signer,
            $"{filter}--output_stdout --no_console_stats --stop_existing_session --session_name {SessionName}",
            TimeSpan.FromHours(12), _cts.Token, onLine: OnLine);
        // On an exit that StopAsync did not request, Error takes the base exception message, else
        // the last non-empty stderr line, else the exit code.
        _ = _stream.ContinueWith(t =>
        {
            if (_cts.IsCancellationRequested) return;
            Error = t.Exception is { } e ? e.GetBaseException().Message
                : t.Result.StdErr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() is { Length: > 0 } s
                    ? s : $"PresentMon : code {t.Result.ExitCode}";
        }, TaskScheduler.Default);
        _sensors = Task.Run(SensorLoop);
    }

    private void OnLine(string line)
    {
        // The first line is taken as the header; if FromHeader returns null, _csv stays null and
        // the next line is tried as a header.
        if (_csv is null) { _csv = PresentMonCsv.FromHeader(line); return; }
        var row = _csv.Parse(line);
        if (row is null) return;

        lock (_gate)
        {
            _perApp[row.App] = _perApp.GetValueOrDefault(row.App) + 1;
            // Auto mode switches only on a clear lead: with the target at 1000 frames, another app
            // takes over when its count reaches 1301.
            if (_process is null && !LiveGameCapture.NotGames.Contains(row.App)
                && (_target is null || _perApp[row.App] > _perApp.GetValueOrDefault(_target) + 300))
                _target = row.App;
            if (!string.Equals(row.App, _target, StringComparison.OrdinalIgnoreCase)) return;

            // Start is replaced by session-clock seconds so Snapshot compares frames against the
            // same clock.
            row = row with { Start = _clock.Elapsed.TotalSeconds };
            // The queue keeps only frames within 30 seconds of the newest one.
            _recent.Enqueue(row);
            while (_recent.Count > 0 && row.Start - _recent.Peek().Start > 30) _recent.Dequeue();
            if (_frames.Count < MaxFrames) _frames.Add(row);
        }
    }

    private async Task SensorLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var read = _hub.Read();
                _lastSensors = read;
                _gpuMhz = read.Readings.FirstOrDefault(r => r.Type == "Clock" && r.Name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase))?.Value;
                (_gpuLoad, _vram) = GpuCounters.Read();
                // Memory load as reported by dwMemoryLoad, or null when the read gives nothing.
                _ram = Kernel32.Memory() is { } m ? m.dwMemoryLoad : null;
                // Appends a sensor sample to _result at the current elapsed time; a failed read
                // skips the whole tick.
                GameTestsModule.Sample(_hub, _result, _clock.Elapsed.TotalSeconds);
            }
            catch { }
            // Cancellation by StopAsync interrupts the one-second wait and ends the loop.
            try { await Task.Delay(1000, _cts.Token); } catch (OperationCanceledException) { break; }
        }
    }

    public LiveStats Snapshot()
    {
        List<LiveGameCapture.FrameRow> window;
        lock (_gate) window = [.. _recent];
        double now;
        lock (_gate) now = _clock.Elapsed.TotalSeconds;

        // Live FPS uses only frames from the last second.
        var recent = window.Where(f => now - f.Start <= 1).ToList();
        // FPS is frame count over summed frame time: 60 frames totalling 1000 ms give 60.
        double? fps = recent.Count < 2 ? null : Math.Round(1000.0 * recent.Count / recent.Sum(f => f.Ms));
        double? lastMs = window.Count > 0 ? Math.Round(window[^1].Ms, 1) : null;
        // The 1% low uses the whole 30-second window, once it holds at least 100 frames.
        double? low1 = window.Count >= 100 ? FrameTimeStats.From(window.Select(f => f.Ms).ToList()).Low1 : null;

        // Per-frame GPU busy share, capped at 1: 12 ms busy in a 16 ms frame gives 0.75.
        var busy = recent.Where(f => f.GpuBusy is > 0 && f.Ms > 0).Select(f => Math.Min(1.0, f.GpuBusy!.Value / f.Ms)).ToList();
        double? gpuBusy = busy.Count > 0 ? Math.Round(busy.Average() * 100) : null;

        // Counted as vsync when more than half of the last-second frames have a sync interval of
        // at least 1.
        var vsync = recent.Count > 0 && recent.Count(f => f.SyncInterval is >= 1) > recent.Count / 2;
        // Limiter is empty without GPU busy data; otherwise 90 and above means gpu, below 75 means
        // cpu, and 75 to 89 means mixed.
        var limiter = gpuBusy is null ? ""
            : vsync ? "vsync"
            : gpuBusy >= 90 ? "gpu"
            : gpuBusy < 75 ? "cpu"
            : "mixed";
        // A cpu reading becomes cap when frame times are steady and FPS sits near a common cap.
        if (limiter == "cpu" && fps is { } a && IsFrameCap(recent.Select(f => f.Ms).ToList(), a)) limiter = "cap";

        // Latencies outside 0 to 1000 ms are left out of the average.
        var lat = recent.Where(f => f.DisplayLatency is > 0 and < 1000).Select(f => f.DisplayLatency!.Value).ToList();

        // Before the first sensor read this is null, so every sensor field is null.
        var s = _lastSensors;
        return new LiveStats(
            _target,
            _clock.Elapsed,
            fps, lastMs, low1,
            gpuBusy, limiter,
            s?.CpuLoad is { } cl ? Math.Round(cl) : null,
            _hub.CpuTempApprox ? null : s?.CpuTempC,
            s?.CpuMhz, s?.CpuPowerW,
            _gpuLoad, s?.GpuTempC, _gpuMhz, s?.GpuPowerW, _vram, _ram,
            lat.Count > 0 ? Math.Round(lat.Average()) : null,
            window.LastOrDefault(f => f.PresentMode is not null)?.PresentMode);
    }

    private static readonly int[] CommonCaps = [30, 40, 48, 50, 60, 72, 75, 90, 100, 120, 141, 144, 160, 165, 170, 180, 200, 237, 240, 280, 300, 360];
    public static bool IsFrameCap(IReadOnlyList<double> frameMs, double fps)
    {
        // Fewer than 20 frames are never treated as a cap.
        if (frameMs.Count < 20) return false;
        var avg = frameMs.Average();
        var stddev = Math.Sqrt(frameMs.Sum(x => (x - avg) * (x - avg)) / frameMs.Count);
        // Needs a standard deviation under 5% of the mean and FPS within 2% of a listed rate: 59
        // FPS matches 60 because 1 is within 1.2.
        return stddev / avg < 0.05 && CommonCaps.Any(c => Math.Abs(fps - c) <= c * 0.02);
    }

    /// <summary>
    /// Lists processes with a titled main window, excluding this process and NotGames, one entry
    /// per exe name, sorted by title.
    /// </summary>
    public static List<(string Exe, string Title)> Candidates()
    {
        var list = new List<(string Exe, string Title)>();
        var self = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (p.Id == self || p.MainWindowHandle == nint.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                    // ProcessName has no extension, so ".exe" is added before comparing with
                    // NotGames.
                    var exe = p.ProcessName + ".exe";
                    if (LiveGameCapture.NotGames.Contains(exe) || list.Any(x => x.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add((exe, p.MainWindowTitle));
                }
                catch { }
            }
        }
        return list.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static bool IsRunning(string exe)
    {
        // GetProcessesByName expects the name without its extension.
        var ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
        foreach (var p in ps) p.Dispose();
        return ps.Length > 0;
    }

    public static void Downsample(GameTestResult r, int maxPoints)
    {
        if (r.FpsPerSecond.Count <= maxPoints) return;
        // Step is the ceiling of count over maxPoints: 3000 points with a 1200 limit give step 3
        // and 1000 averaged points.
        var step = (int)Math.Ceiling(r.FpsPerSecond.Count / (double)maxPoints);
        r.FpsPerSecond = r.FpsPerSecond.Chunk(step).Select(c => Math.Round(c.Average(), 1)).ToList();
        r.FpsStepSeconds = step;
        // Keeps the first timeline sample in each step-wide bucket of T.
        r.Timeline = r.Timeline.GroupBy(s => (int)(s.T / step)).Select(g => g.First()).ToList();
    }

    public async Task<GameTestResult> StopAsync()
    {
        // Cancelling first keeps the ContinueWith handler from recording an error and ends
        // SensorLoop.
        _cts.Cancel();
        try { if (_stream is not null) await _stream; } catch { }
        try { if (_sensors is not null) await _sensors; } catch { }
        // PresentMon ne peut pas vivre plus longtemps que son client.
        if (_exe is not null)
            try
            {
                // A one-second run with the same session name and --stop_existing_session closes
                // the session; its output file is not read.
                await SignedLauncher.RunAsync(_exe, PresentMonTool.Signer,
                    $"--stop_existing_session --session_name {SessionName} --timed 1 --terminate_after_timed --no_console_stats --output_file \"{Path.Combine(Path.GetTempPath(), "dd-follow-stop.csv")}\"",
                    TimeSpan.FromSeconds(30), CancellationToken.None, null, null, true);
            }
            catch { }

        List<LiveGameCapture.FrameRow> frames;
        // Copies the frames under the lock so the statistics work on a stable list.
        lock (_gate) frames = [.. _frames];
        _result.Name = _target is null ? "?" : Path.GetFileNameWithoutExtension(_target);
        _result.Process = _target;
        _result.DurationSeconds = Math.Round(_clock.Elapsed.TotalSeconds);
        GameTestsModule.FillFrameStats(_result, frames.Select(f => f.Ms).ToList(), frames.Select(f => f.Start).ToList());
        GameTestsModule.FillPresentAnalysis(_result, frames);
        Downsample(_result, MaxChartPoints);   // les 2 millions de points d'un Follow n'ont pas vocation à atterrir dans un JSON
        // With no frames the outcome becomes no-game, with Error as detail, which may be null.
        if (_result.Frames == 0) { _result.Outcome = "no-game"; _result.Detail = Error; }
        return _result;
    }

    public async ValueTask DisposeAsync()
    {
        // Stops only if StopAsync has not already cancelled the session.
        if (!_cts.IsCancellationRequested) await StopAsync();
        _cts.Dispose();
    }
}
