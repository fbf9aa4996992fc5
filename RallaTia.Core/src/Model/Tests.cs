/*
 * Data classes that carry the results of active tests and stress runs: network pings, DNS, speed,
 * disk speed, WinSAT scores, integrity checks, stress phases and game captures. Optional results
 * are nullable and stay null when a test was not run or set, while result lists start empty.
 * StressInfo.MetricKey builds the comparison key of a phase from its Id and Resolution: Id "gpu"
 * with Resolution "1920x1080" gives "gpu@1920x1080", and a null or empty Resolution gives plain
 * "gpu". The per-sample classes hold time series beside the summary figures.
 */
namespace RallaTia.Core.Model;

/// <summary>Results of the active tests (network, disk, WinSAT, system file checks).</summary>
public sealed class ActiveTestsInfo
{
    /// <summary>
    /// Every result but DiskSpeed is nullable; DiskSpeed is a list, one entry per volume tested.
    /// </summary>
    public NetworkTests? Network { get; set; }
    public List<DiskSpeedResult> DiskSpeed { get; set; } = new();
    public WinSatInfo? WinSat { get; set; }
    public IntegrityResult? Sfc { get; set; }
    public IntegrityResult? Dism { get; set; }
    public IntegrityResult? Chkdsk { get; set; }
}

public sealed class NetworkTests
{
    public List<PingResult> Pings { get; set; } = new();
    public List<DnsResult> Dns { get; set; } = new();
    /// <summary>
    /// Nullable, so pings and DNS can be reported with no speed test.
    /// </summary>
    public SpeedResult? Speed { get; set; }
}

public sealed class PingResult
{
    public string Label { get; set; } = "";
    public string Target { get; set; } = "";
    /// <summary>
    /// Sent, Received and LossPercent are stored separately; LossPercent is not computed from the
    /// other two here.
    /// </summary>
    public int Sent { get; set; }
    public int Received { get; set; }
    public double LossPercent { get; set; }
    /// <summary>
    /// Nullable, so an entry can exist with no timing.
    /// </summary>
    public double? AvgMs { get; set; }
    public double? MinMs { get; set; }
    public double? MaxMs { get; set; }
    public double? JitterMs { get; set; }
}

public sealed class DnsResult
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Ok stands beside the optional timing and error text.
    /// </summary>
    public bool Ok { get; set; }
    public double? Ms { get; set; }
    public string? Error { get; set; }
}

public sealed class SpeedResult
{
    public string? Colo { get; set; }
    public double? LatencyMs { get; set; }
    public double? JitterMs { get; set; }
    public double? DownloadMbps { get; set; }
    public double? UploadMbps { get; set; }
    /// <summary>
    /// Error sits beside the measures, so a partial result can keep the values it got.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class DiskSpeedResult
{
    public string Volume { get; set; } = "";
    public string? DiskModel { get; set; }
    public string? Kind { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// The expected figure is stored next to the measured one for comparison; this class compares
    /// nothing itself.
    /// </summary>
    public double? ExpectedSeqReadMBps { get; set; }
    public double? SeqReadMBps { get; set; }
    public double? SeqWriteMBps { get; set; }
    public double? RandReadIops { get; set; }
    public double? RandWriteIops { get; set; }
}

/// <summary>WinSAT sub-scores (1.0 to 9.9).</summary>
public sealed class WinSatInfo
{
    public double? Cpu { get; set; }
    public double? Memory { get; set; }
    public double? Graphics { get; set; }
    public double? Gaming { get; set; }
    public double? Disk { get; set; }
}

/// <summary>Outcome of sfc, DISM or chkdsk: "ok", "repaired", "corrupt" or "failed".</summary>
public sealed class IntegrityResult
{
    /// <summary>
    /// Defaults to the empty string, not to one of the listed outcomes.
    /// </summary>
    public string Outcome { get; set; } = "";
    /// <summary>
    /// Nullable, so a result can be given with no exit code.
    /// </summary>
    public int? ExitCode { get; set; }
    public string? Detail { get; set; }
}

public sealed class StressInfo
{
    /// <summary>
    /// Phases and Games start empty; BenchVersion is optional.
    /// </summary>
    public List<StressResult> Phases { get; set; } = new();
    public List<GameTestResult> Games { get; set; } = new();
    public string? BenchVersion { get; set; }

    /// <summary>Key of a phase's comparable metric: its id, with the resolution when it ran at one ("gpu@1920x1080").</summary>
    public static string MetricKey(StressResult r) => r.Resolution is { Length: > 0 } res ? $"{r.Id}@{res}" : r.Id;
}

public sealed class StressResult
{
    /// <summary>
    /// Id is the base of StressInfo.MetricKey.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Ran defaults to false while Outcome defaults to "completed"; they are set independently.
    /// </summary>
    public bool Ran { get; set; }
    public string Outcome { get; set; } = "completed";
    public string? Detail { get; set; }
    public double DurationSeconds { get; set; }
    public double? Score { get; set; }
    public string? ScoreUnit { get; set; }
    public long Errors { get; set; }
    public long? TestedBytes { get; set; }
    public string? Screen { get; set; }
    /// <summary>
    /// Added to the metric key only when it is non-empty.
    /// </summary>
    public string? Resolution { get; set; }
    public double? AvgFps { get; set; }
    public double? MinFps { get; set; }
    public double? Low1PercentFps { get; set; }
    public double? Low01PercentFps { get; set; }
    public double? P99Fps { get; set; }
    public double? MaxTempC { get; set; }
    public double? AvgTempC { get; set; }
    public double? MaxGpuTempC { get; set; }
    public double? AvgCpuMhz { get; set; }
    public double? MaxCpuMhz { get; set; }
    public double? ThrottlePercent { get; set; }
    /// <summary>
    /// StartT and EndT are stored apart from DurationSeconds; this class does not derive one from
    /// the others.
    /// </summary>
    public double StartT { get; set; }
    public double EndT { get; set; }
    /// <summary>
    /// Nullable flags, so each stays null unless set.
    /// </summary>
    public bool? ThermalThrottling { get; set; }
    public bool? PowerLimited { get; set; }
    public bool? ClockHeld { get; set; }
}

public sealed class StressSample
{
    /// <summary>
    /// T is the sample time; Phase names the phase, or is null.
    /// </summary>
    public double T { get; set; }
    public string? Phase { get; set; }
    public double? CpuTemp { get; set; }
    public double? GpuTemp { get; set; }
    public double? Load { get; set; }
    public double? ClockPct { get; set; }
    public double? CpuMhz { get; set; }
    public double? CpuPowerW { get; set; }
    public double? GpuPowerW { get; set; }
    public double? FanRpm { get; set; }
    public double? Fps { get; set; }
    /// <summary>
    /// The only nullable list here, so a sample can carry no per-core clocks.
    /// </summary>
    public List<double>? CoreMhz { get; set; }
}

public sealed class GameTestResult
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Defaults to "completed", like StressResult.Outcome.
    /// </summary>
    public string Outcome { get; set; } = "completed";
    public string? Detail { get; set; }
    public string? Process { get; set; }
    public string? Resolution { get; set; }
    public double DurationSeconds { get; set; }
    public int Frames { get; set; }
    /// <summary>
    /// Stutters is nullable while Frames and FrameTimesMeasured are plain values defaulting to 0
    /// and false.
    /// </summary>
    public int? Stutters { get; set; }
    public bool FrameTimesMeasured { get; set; }
    public double? AvgFps { get; set; }
    public double? MinFps { get; set; }
    public double? MaxFps { get; set; }
    public double? Low1PercentFps { get; set; }
    public double? Low01PercentFps { get; set; }
    public double? P99Fps { get; set; }
    public double? GpuBusyPercent { get; set; }
    public double? GpuLimitedPercent { get; set; }
    public double? CpuLimitedPercent { get; set; }
    public double? ComposedPercent { get; set; }
    public double? VSyncPercent { get; set; }
    public double? AvgDisplayLatencyMs { get; set; }
    public double? MaxCpuTempC { get; set; }
    public double? MaxGpuTempC { get; set; }
    public string? PresentMode { get; set; }
    public List<double> FpsPerSecond { get; set; } = new();
    /// <summary>
    /// Defaults to 1 rather than 0 when not set.
    /// </summary>
    public int FpsStepSeconds { get; set; } = 1;
    /// <summary>
    /// Starts empty, holding GameSample entries.
    /// </summary>
    public List<GameSample> Timeline { get; set; } = new();
}

public sealed class GameSample
{
    public double T { get; set; }
    public double? CpuTemp { get; set; }
    public double? GpuTemp { get; set; }
    public double? CpuMhz { get; set; }
    public double? CpuLimitPct { get; set; }
    public double? CpuLoad { get; set; }
    public double? CpuPowerW { get; set; }
    public double? GpuPowerW { get; set; }
}
