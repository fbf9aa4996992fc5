using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

namespace RallaTia.Stress;

/// <summary>
/// Intel PresentMon records what is actually happening in hardware : when the GPU
/// really finishes a frame, not when someone feels a frame is being drawn. Frame
/// times, 1 % lows on the true presentation rate, how the driver pumps the frames
/// out, how long they wait, and how late they arrive on screen.
/// </summary>
public static class LiveGameCapture
{
    /// <summary>Real games, not the software around them : no shell, no research session.</summary>
    internal static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "dwm.exe","explorer.exe","RallaTia.exe","chrome.exe","msedge.exe","msedgewebview2.exe","firefox.exe",
        "opera.exe","brave.exe","vivaldi.exe","Discord.exe","steam.exe","steamwebhelper.exe","EpicGamesLauncher.exe",
        "EpicWebHelper.exe","Battle.net.exe","EADesktop.exe","GalaxyClient.exe","UbisoftConnect.exe","upc.exe",
        "RiotClientServices.exe","RiotClientUx.exe","ShellExperienceHost.exe","StartMenuExperienceHost.exe",
        "SearchHost.exe","TextInputHost.exe","ApplicationFrameHost.exe","LockApp.exe","obs64.exe","Spotify.exe",
        "Teams.exe","ms-teams.exe","Code.exe","WhatsApp.exe","NVIDIA app.exe","nvcontainer.exe","RadeonSoftware.exe",
        "PresentMon.exe","Widgets.exe","PhoneExperienceHost.exe",
    };

    /// <summary>
    /// Never throws except on cancellation. Any other error becomes Outcome "failed" with the
    /// exception message, and no game found within LiveWait gives "no-game".
    /// </summary>
    public static async Task<GameTestResult> RunAsync(ScanContext ctx, string module, SensorHub hub, CancellationToken ct)
    {
        bool en = ctx.Language == "en";
        GameTestResult result = new() { Id = "live", Name = en ? "Real game" : "Jeu réel", Kind = "live" };
        try
        {
            ctx.Status(module, en ? "Getting Intel PresentMon…" : "Préparation d'Intel PresentMon…", 0.02);
            string exe = await PresentMonTool.EnsureAsync(ct);
            string work = Path.Combine(Path.GetTempPath(), "RallaTia-presentmon");
            Directory.CreateDirectory(work);

            // 1 — wait for a game to actually render. A frame rate held over several
            //     seconds is the game, not the shell or the launcher behind it.
            string? game = null;
            string? previous = null;
            Stopwatch wait = Stopwatch.StartNew();
            // The deadline is checked only before each pass, and each pass records for 5 s, so a
            // pass started just before LiveWait runs to its end.
            while (game is null && wait.Elapsed < GameTestsModule.LiveWait)
            {
                ct.ThrowIfCancellationRequested();
                ctx.Status(module, en
                    ? $"Waiting for a game… start it now ({(int)(GameTestsModule.LiveWait - wait.Elapsed).TotalSeconds} s left)"
                    : $"En attente d'un jeu… lancez-le maintenant (encore {(int)(GameTestsModule.LiveWait - wait.Elapsed).TotalSeconds} s)", 0.05);
                string csv = Path.Combine(work, "detect.csv");
                // A file left by an earlier pass or run must not stand in for this one.
                File.Delete(csv);
                await RunPresentMon(exe, "--timed 5 --terminate_after_timed --no_console_stats --stop_existing_session " +
                    "--session_name RallaTia_detect --output_file \"" + csv + "\"", TimeSpan.FromSeconds(30), ct);
                // The rate is the row count over the 5-second window, so 150 rows for one app
                // gives 30 fps. Listed non-games are dropped before grouping.
                var busiest = Read(csv).Where(f => !NotGames.Contains(f.App))
                    .GroupBy(f => f.App).Select(g => (App: g.Key, Fps: g.Count() / 5.0)).OrderByDescending(x => x.Fps).FirstOrDefault();
                // With no rows, the default tuple has a null App. A pass below 20 fps clears
                // previous, so the two agreeing passes must be back to back.
                if (busiest.App is not null && busiest.Fps >= 20)
                {
                    if (busiest.App == previous) game = busiest.App;   // same game two checks running
                    previous = busiest.App;
                }
                else previous = null;
            }
            if (game is null) { result.Outcome = "no-game"; return result; }
            result.Process = game;
            result.Name = Path.GetFileNameWithoutExtension(game);

            // 2 — record that game for the real benchmark duration.
            string rec = Path.Combine(work, "record.csv");
            File.Delete(rec);
            // Fractional seconds are dropped, so 90.7 s records for 90 s.
            int seconds = (int)GameTestsModule.LiveDuration.TotalSeconds;
            // The extra 60 s lets PresentMon start its session and flush the file before the
            // timeout applies.
            Task capture = RunPresentMon(exe, $"--process_name \"{game}\" --timed {seconds} --terminate_after_timed " +
                $"--no_console_stats --stop_existing_session --session_name RallaTia_record --output_file \"{rec}\"",
                TimeSpan.FromSeconds(seconds + 60), ct);
            Stopwatch sw = Stopwatch.StartNew();
            while (!capture.IsCompleted)
            {
                GameTestsModule.Sample(hub, result, sw.Elapsed.TotalSeconds);
                // Progress runs from 0.10 to 1.0 and is capped once elapsed time passes the
                // target. For example, 30 of 60 s gives 0.55.
                ctx.Status(module, en
                    ? $"Recording {result.Name}: {(int)sw.Elapsed.TotalSeconds} / {seconds} s"
                    : $"Enregistrement de {result.Name} : {(int)sw.Elapsed.TotalSeconds} / {seconds} s",
                    0.10 + 0.90 * Math.Min(1, sw.Elapsed.TotalSeconds / seconds));
                // The sensors are sampled and the status refreshed about every 2 s, or at once
                // when the capture ends.
                await Task.WhenAny(capture, Task.Delay(2000, ct));
            }
            // Rethrows any failure from the capture, such as the access-rights error, into the
            // catch below.
            await capture;

            // App names are compared without case, as in NotGames.
            var rows = Read(rec).Where(f => f.App.Equals(game, StringComparison.OrdinalIgnoreCase)).ToList();
            // Wall-clock time includes PresentMon's start-up, so it can exceed the requested
            // seconds.
            result.DurationSeconds = Math.Round(sw.Elapsed.TotalSeconds);
            // Frame rate and 1 % lows, off the presentation rate PresentMon measured.
            GameTestsModule.FillFrameStats(result, rows.Select(f => f.Ms).ToList(), rows.Select(f => f.Start).ToList());
            GameTestsModule.FillPresentAnalysis(result, rows);
            // Reached when the fills leave Frames at zero, for example when the file has no row
            // for the game.
            if (result.Frames == 0)
            {
                result.Outcome = "failed";
                result.Detail = en ? "the game stopped sending frames" : "le jeu n'a plus envoyé d'images";
            }
            System.Media.SystemSounds.Asterisk.Play();   // the game is still running when it ends
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { result.Outcome = "failed"; result.Detail = e.Message; }
        return result;
    }

    /// <summary>PresentMon reports an error even when its trace ends normally : only a non-zero exit, not timed out, refused for access rights is a failure.</summary>
    private static async Task RunPresentMon(string exe, string args, TimeSpan timeout, CancellationToken ct)
    {
        // Only an access refusal throws. Other non-zero exits and timeouts fall through, and the
        // CSV is read as it stands.
        var result = await SignedLauncher.RunAsync(exe, PresentMonTool.Signer, args, timeout, ct);
        if (result.ExitCode != 0 && !result.TimedOut && result.StdErr.Contains("access", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("PresentMon : droits administrateur requis");
    }

    public sealed record FrameRow(string App, double Start, double Ms)
    {
        public double? GpuBusy { get; init; }
        public double? CpuBusy { get; init; }
        public double? DisplayLatency { get; init; }
        public string? PresentMode { get; init; }
        public int? SyncInterval { get; init; }
    }

    /// <summary>PresentMon's CSV changes between versions : columns are found by name, never by position.</summary>
    public static List<FrameRow> Read(string csv)
    {
        List<FrameRow> rows = new();
        if (!File.Exists(csv)) return rows;
        using StreamReader r = new(new FileStream(csv, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete));
        string[]? header = r.ReadLine()?.Split(',');
        // An empty file yields no rows.
        if (header is null) return rows;
        // Newer builds name the ready time CPUStartTime, older ones TimeInSeconds.
        int Col(params string[] names) => names.Select(n => Array.FindIndex(header, h => h.Trim().Equals(n, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(i => i >= 0, -1);
        int app = Col("Application"), start = Col("CPUStartTime", "TimeInSeconds"), ms = Col("MsBetweenPresents", "MsBetweenAppStart");
        int busy = Col("MsGPUBusy"), cpu = Col("MsCPUBusy"), display = Col("DisplayLatency"), mode = Col("PresentMode"), sync = Col("SyncInterval");
        // Only the application and frame-time columns are required. Every other column may be
        // absent.
        if (app < 0 || ms < 0) return rows;
        for (string? line; (line = r.ReadLine()) is not null;)
        {
            string[] c = line.Split(',');
            // Lines too short to reach both required columns are skipped.
            if (c.Length <= Math.Max(app, ms)) continue;
            // Gives null for an absent column, an index past the line's end, or text that does not
            // parse, such as "NA". The invariant culture keeps '.' as the decimal separator on any
            // locale.
            double? Num(int i) => i >= 0 && i < c.Length && double.TryParse(c[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            double? frame = Num(ms);
            if (frame is null) continue;
            // A missing start time becomes 0. An empty or "NA" present mode becomes null, and the
            // sync interval is truncated to an int.
            rows.Add(new FrameRow(c[app], Num(start) ?? 0, frame.Value)
            {
                GpuBusy = Num(busy), CpuBusy = Num(cpu), DisplayLatency = Num(display),
                PresentMode = mode >= 0 && mode < c.Length && c[mode].Length > 0 && c[mode] != "NA" ? c[mode] : null,
                SyncInterval = Num(sync) is { } s ? (int)s : null,
            });
        }
        return rows;
    }
}
