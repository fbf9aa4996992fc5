using RallaTia.Core.Model;

namespace RallaTia.Core.Modules;

public enum ModuleKind { Collector, ActiveTest, Analysis }

/// <summary>One step of a scan: a collector, an active test or a stress run.</summary>
public interface IScanModule
{
    string Id { get; }
    ModuleKind Kind { get; }
    TimeSpan Estimate { get; }
    Task RunAsync(ScanContext ctx, CancellationToken ct);
}

/// <summary>What a running scan hands to each module: the report being filled and the scan's services.</summary>
public sealed class ScanContext
{
    public ScanContext(DiagReport report) => Report = report;

    public DiagReport Report { get; }
    /// <summary>Report language, "fr" or "en".</summary>
    public string Language { get; init; } = "fr";
    /// <summary>Asks the user (title, question); null when nobody can answer.</summary>
    public Func<string, string, Task<bool>>? Confirm { get; init; }
    /// <summary>The scan's sensor hub (a RallaTia.Collectors.Sensors.SensorHub), when there is one.</summary>
    public object? Sensors { get; init; }
    /// <summary>Settings of the run, e.g. "gpu.width", "gpu.height", "gpu.screen".</summary>
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();

    /// <summary>Option: comma-separated addresses that replace the public servers of the internet check and the network test.</summary>
    public const string NetTargetsOption = "net.targets";
    /// <summary>Option: base address that replaces BuildConfig.SpeedTestBase for the speed test.</summary>
    public const string SpeedTestOption = "speed.base";
    public IProgress<ScanProgress>? Progress { get; init; }

    public void Status(string module, string message, double fraction) =>
        Progress?.Report(new ScanProgress(module, message, fraction));

    /// <summary>Runs one step; cancellation goes through, any other failure is recorded and the scan goes on.</summary>
    public void Safe(string module, Action action)
    {
        try { action(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { AddError(module, e); }
    }

    public T? Safe<T>(string module, Func<T> func)
    {
        try { return func(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { AddError(module, e); return default; }
    }

    public void AddError(string module, Exception e)
    {
        lock (Report.Errors)
            Report.Errors.Add(new ModuleError { Module = module, Message = e.GetType().Name + ": " + e.Message });
    }

    /// <summary>The resolution chosen for the GPU tests, else the primary screen's (0, 0 when unknown).</summary>
    public (int Width, int Height) GpuResolution() =>
        (Options.TryGetValue("gpu.width", out var w) && int.TryParse(w, out var wi) ? wi : 0,
         Options.TryGetValue("gpu.height", out var h) && int.TryParse(h, out var hi) ? hi : 0);
}
