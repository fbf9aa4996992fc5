/*
 * Runs a Steam game's built-in benchmark and turns its output into a test result. RunAsync starts
 * frame capture before the launch, then polls every three seconds: it samples sensors, reports
 * progress and looks for a result file written after the launch. Parse reads average, minimum and
 * maximum FPS from that file by regex or by JSON property search. Once a result is found, the
 * captured frames of the busiest app outside the exclusion list supply frame-time statistics, and
 * the game can be closed. Expand resolves the placeholders in result paths.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;

namespace RallaTia.Stress;

/// <summary>Built-in benchmark support: Steam launch, result parsing, frame-time
/// analysis and cleanup.</summary>
public static class BuiltinBenchmark
{
    /// <summary>Runs one built-in benchmark through its full cycle.</summary>
    public static async Task<GameTestResult> RunAsync(ScanContext ctx, string module,
        GameBenchmarkRule b, string? gameDir, SensorHub hub, CancellationToken ct)
    {
        var r = new GameTestResult { Id = "builtin:" + b.Id, Name = b.Name, Kind = "builtin" };
        var dir = Expand(b.ResultDir, gameDir);
        // Start is set two seconds back so a file stamped at nearly the same moment as the launch
        // still passes the LastWriteTime >= start filter below.
        var start = DateTime.Now.AddSeconds(-2);
        var sw = Stopwatch.StartNew();
        var en = ctx.Language == "en";

        // Optional resolution override.
        var args = b.Args;
        // Extra arguments are added only when a GPU width option is set and the rule has a
        // template; for example, 2560x1440 turns "-w {w} -h {h}" into "-w 2560 -h 1440".
        if (ctx.Options.ContainsKey("gpu.width") && b.ResolutionArgs is { Length: > 0 })
        {
            var (w, h) = ctx.GpuResolution();
            args += " " + b.ResolutionArgs.Replace("{w}", w.ToString()).Replace("{h}", h.ToString());
            r.Resolution = $"{w}x{h}";
        }

        // Capture presentation frames for the whole benchmark.
        using var stopCapture = new CancellationTokenSource();
        // Capture starts before the launch so the earliest frames are kept; it records until
        // stopCapture is cancelled, and its task is awaited later for the frame list.
        var capture = FrameCapture.RecordAsync(stopCapture.Token);
        try
        {
            SteamLibrary.Launch(b.SteamAppId, args);
            FileInfo? done = null;
            long lastSize = -1;
            // The loop ends on timeout or a completed result; cancellation surfaces from
            // Task.Delay and is rethrown by the catch below.
            while (sw.Elapsed < TimeSpan.FromMinutes(b.TimeoutMinutes))
            {
                await Task.Delay(3000, ct);
                GameTestsModule.Sample(hub, r, sw.Elapsed.TotalSeconds);
                // Progress is elapsed minutes divided by the expected minutes (at least 1), capped
                // at 0.95; for example, 3 minutes into a 4-minute benchmark reports 0.75.
                ctx.Status(module,
                    $"{(en ? "Benchmark " : "Benchmark de ")}{b.Name} — {(int)sw.Elapsed.TotalMinutes}:{sw.Elapsed.Seconds:00}",
                    Math.Min(0.95, sw.Elapsed.TotalMinutes / Math.Max(1, b.Minutes)));
                // Only files written after launch: a stale result must never count.
                var f = Directory.Exists(dir)
                    ? new DirectoryInfo(dir).EnumerateFiles(b.ResultFile,
                            b.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                        .Where(f => f.LastWriteTime >= start).OrderByDescending(f => f.LastWriteTime).FirstOrDefault()
                    : null;
                if (f != null)
                {
                    // Refresh makes Length current before it is compared with the size seen on the
                    // previous poll.
                    f.Refresh();
                    // Game done when the file exists and has stopped growing.
                    if (f.Length == lastSize && Parse(File.ReadAllText(f.FullName), b, r))
                    {
                        done = f;
                        break;
                    }
                    lastSize = f.Length;
                }
            }
            r.DurationSeconds = Math.Round(sw.Elapsed.TotalSeconds);
            if (done == null)
            {
                r.Outcome = "timeout";
                r.Detail = en ? "no result file" : "aucun fichier de résultat";
            }
            else
            {
                r.Detail = done.FullName;
            }

            // Frame-time analysis from the captured presentations.
            stopCapture.Cancel();
            ctx.Status(module, en ? "Reading frame times…" : "Lecture des temps d'image…", 0.97);
            // Frames from apps in NotGames are dropped, the rest are grouped by app name ignoring
            // case, and the group with the most frames is taken as the game.
            var tracked = (await capture)
                .Where(f => !LiveGameCapture.NotGames.Contains(f.App))
                .GroupBy(f => f.App, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).FirstOrDefault();
            // Frame statistics need a finished benchmark and at least 300 frames from the tracked
            // app.
            if (done != null && tracked != null && tracked.Count() >= 300)
            {
                // FillFrameStats writes into a scratch result, and only the frame fields copied
                // below reach r.
                var fs = new GameTestResult();
                GameTestsModule.FillFrameStats(fs, tracked.Select(f => f.Ms).ToList(),
                     tracked.Select(f => f.Start).ToList());
                r.Process = tracked.Key;
                r.Frames = fs.Frames;
                r.Low1PercentFps = fs.Low1PercentFps;
                r.Low01PercentFps = fs.Low01PercentFps;
                r.P99Fps = fs.P99Fps;
                r.Stutters = fs.Stutters;
                r.FpsPerSecond = fs.FpsPerSecond;
                r.FrameTimesMeasured = true;

                // Per-frame presentation analysis.
                GameTestsModule.FillPresentAnalysis(r, tracked.ToList());
            }

            // Close the game once the benchmark has produced its result.
            if (done != null && !string.IsNullOrEmpty(b.CloseProcess))
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(b.CloseProcess)))
                    using (p)
                    {
                        // CloseMainWindow asks the game to exit; Kill follows if it is still
                        // running after 10 seconds.
                        try { p.CloseMainWindow(); if (!p.WaitForExit(10000)) p.Kill(); }
                        catch { /* already gone */ }
                    }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { r.Outcome = "failed"; r.Detail = ex.Message; }
        finally { stopCapture.Cancel(); }
        // On a failure other than cancellation, r is still returned with Outcome "failed" and the
        // exception message as Detail.
        return r;
    }

    /// <summary>Expands the {…}-placeholders of a result path.</summary>
    public static string Expand(string path, string? gameDir = null) => path
        .Replace("{GameDir}", gameDir ?? "{GameDir}")
        .Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
        .Replace("{UserProfile}", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
        .Replace("{LocalAppData}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>Extracts avg/min/max (regex or JSON). Returns true when an average was found.</summary>
    public static bool Parse(string text, GameBenchmarkRule b, GameTestResult r)
    {
        // JSON mode applies when AvgJson is set; text that is not valid JSON, such as a partly
        // written file, returns false so polling continues.
        if (b.AvgJson != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                r.AvgFps = Find(doc.RootElement, b.AvgJson);
                r.MinFps = b.MinJson == null ? null : Find(doc.RootElement, b.MinJson);
                r.MaxFps = b.MaxJson == null ? null : Find(doc.RootElement, b.MaxJson);
            }
            catch (JsonException) { return false; }
        }
        else
        {
            // In regex mode, each missing pattern or failed match leaves that value null.
            r.AvgFps = Match(text, b.AvgRegex);
            r.MinFps = Match(text, b.MinRegex);
            r.MaxFps = Match(text, b.MaxRegex);
        }
        if (r.AvgFps is double a) r.AvgFps = Math.Round(a, 1);
        // A null or zero average returns false, so a file without a usable average is never
        // accepted.
        return r.AvgFps is > 0;
    }

    private static double? Match(string text, string? pattern)
    {
        if (pattern == null) return null;
        // The first capture group must hold the number; a comma decimal separator becomes a dot,
        // so "59,7" parses as 59.7 under the invariant culture.
        var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? Math.Round(v, 1) : null;
    }

    /// <summary>Recursively searches a JSON element for a property (case-insensitive).</summary>
    private static double? Find(JsonElement e, string name)
    {
        // Depth-first search returns the first numeric property with that name in document order;
        // a matching name with a non-numeric value is skipped, but its contents are still
        // searched.
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                {
                    if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                        p.Value.ValueKind == JsonValueKind.Number)
                        return Math.Round(p.Value.GetDouble(), 1);
                    var f = Find(p.Value, name);
                    if (f != null) return f;
                }
                break;
            case JsonValueKind.Array:
                foreach (var c in e.EnumerateArray())
                {
                    var f = Find(c, name);
                    if (f != null) return f;
                }
                break;
        }
        return null;
    }
}
