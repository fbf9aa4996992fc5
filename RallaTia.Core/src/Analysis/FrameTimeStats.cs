namespace RallaTia.Core.Analysis;

/// <summary>Frame-rate figures from frame times in milliseconds.</summary>
public sealed record FrameTimeStats(double AvgFps, double Low1, double Low01, double P99)
{
    /// <summary>
    /// Average FPS over the whole run; the 1 % and 0.1 % lows average the slowest frames of that
    /// share (at least one frame); P99 is the 99th-percentile frame time as FPS.
    /// </summary>
    public static FrameTimeStats From(List<double> frameMs)
    {
        var ms = frameMs.Where(x => x > 0).ToList();
        if (ms.Count == 0) return new(0, 0, 0, 0);
        var slowFirst = ms.OrderByDescending(x => x).ToList();
        double Low(double share) => Fps(slowFirst.Take(Math.Max(1, (int)(ms.Count * share))).Average());
        double p99 = slowFirst[Math.Min(slowFirst.Count - 1, (int)(ms.Count * 0.01))];
        return new(Fps(ms.Average()), Low(0.01), Low(0.001), Fps(p99));
    }

    private static double Fps(double ms) => Math.Round(1000.0 / ms, 1);
}
