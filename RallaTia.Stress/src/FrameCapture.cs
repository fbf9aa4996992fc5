using System.Diagnostics;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Config;
using RallaTia.Core.Platform;

namespace RallaTia.Stress;

/// <summary>
/// Records the benchmark itself : PresentMon on the RallaTia process, timed to the
/// benchmark clock. /stop_existing_session lets successive captures take over the
/// trace, so one ten-second run follows another with no gap lost between them.
/// </summary>
public static class FrameCapture
{
    /// <summary>
    /// Never throws and returns whatever rows were gathered. The stop token is checked only between
    /// windows, so the current 10-second window always finishes.
    /// </summary>
    public static async Task<List<LiveGameCapture.FrameRow>> RecordAsync(CancellationToken stop)
    {
        List<LiveGameCapture.FrameRow> rows = new();
        try
        {
            // Uses None so a stop request cannot abort the download or cut a window short.
            string exe = await PresentMonTool.EnsureAsync(CancellationToken.None);
            string work = Path.Combine(Path.GetTempPath(), "RallaTia-presentmon");
            Directory.CreateDirectory(work);
            Stopwatch clock = Stopwatch.StartNew();
            // Ten second windows until the benchmark tells us to stop. PresentMon takes
            // one consumer per window, so a new instance on the same session takes over.
            int n = 0;
            // Capped at 120 windows, about 20 minutes of recording.
            while (!stop.IsCancellationRequested && n < 120)
            {
                string csv = Path.Combine(work, $"bench-{n}.csv");
                // Each window's times start near zero, so this offset shifts them onto one clock.
                // A window begun at 20.4 s adds 20.4 to every Start.
                double offset = clock.Elapsed.TotalSeconds;
                await SignedLauncher.RunAsync(exe, PresentMonTool.Signer,
                    "--timed 10 --terminate_after_timed --no_console_stats --stop_existing_session " +
                    "--session_name RallaTia_bench --output_file \"" + csv + "\"",
                    TimeSpan.FromSeconds(40), CancellationToken.None);
                foreach (var f in LiveGameCapture.Read(csv)) rows.Add(f with { Start = f.Start + offset });
                // A failed delete is ignored and does not stop the recording.
                try { File.Delete(csv); } catch { }
                n++;
            }
        }
        catch { }
        return rows;
    }
}
