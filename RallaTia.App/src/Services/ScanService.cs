using RallaTia.ActiveTests;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Analysis;
using RallaTia.Core.Config;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Net;
using RallaTia.Reporting;
using RallaTia.Stress;

namespace RallaTia.App.Services;

/// <summary>
/// runs a scan: the chosen modules in ModuleIds order, then the analysis, then the save; progress
/// goes out as ScanProgress whose Fraction is the share of the whole scan
/// </summary>
public static class ScanService
{
    /// <summary>tool version stamped into every report</summary>
    public static string Version => ApiClient.ToolVersion;

    private static readonly string[] Order = [.. ModuleIds.Collect, .. ModuleIds.Tests, .. ModuleIds.StressAll];

    /// <summary>every module of the program, fresh instances, in ModuleIds order</summary>
    public static IReadOnlyList<IScanModule> AllModules =>
        Collectors.Collectors.All()
            .Concat<IScanModule>([new NetworkTest(), new SpeedTest(), new DiskSpeedTest(), new WinSatTest(),
                IntegrityTest.Sfc(), IntegrityTest.Dism(), IntegrityTest.Chkdsk(), new StressModule(), new GameTestsModule()])
            .OrderBy(m => Array.IndexOf(Order, m.Id)).ToList();

    public static TimeSpan Estimate(IEnumerable<string> ids) =>
        AllModules.Where(m => ids.Contains(m.Id)).Aggregate(TimeSpan.Zero, (t, m) => t + m.Estimate);

    /// <summary>"45 s", "3 min 05 s", "1 h 02 min"</summary>
    public static string FormatDuration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min {t.Seconds:00} s"
        : $"{(int)t.TotalSeconds} s";

    /// <summary>cancellation ends the run with OperationCanceledException; a module that fails is recorded and the scan goes on</summary>
    public static async Task<(DiagReport Report, string Folder)> RunAsync(string profile, IEnumerable<string> moduleIds,
        bool advancedSensors, IProgress<ScanProgress>? progress, CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? options = null, Action<DiagReport>? beforePublish = null)
    {
        var ids = moduleIds.ToHashSet();
        var modules = AllModules.Where(m => ids.Contains(m.Id)).ToList();
        var started = DateTime.UtcNow;
        var report = new DiagReport();
        report.Meta.Profile = profile;
        report.Meta.Modules = modules.Select(m => m.Id).ToList();
        report.Meta.ToolVersion = Version;
        report.Meta.Language = Loc.Instance.Language;
        report.Meta.IsAdmin = Environment.IsPrivilegedProcess;
        report.Meta.MachineName = Environment.MachineName;
        report.Meta.UserName = Environment.UserName;

        using var hub = new SensorHub(advancedSensors);
        int index = 0;
        var ctx = new ScanContext(report)
        {
            Language = report.Meta.Language,
            Sensors = hub,
            Options = options ?? new Dictionary<string, string>(),
            Confirm = (title, question) => Ask(title, question),
            // a module's own fraction becomes its share of the whole run
            Progress = new SyncProgress(p => progress?.Report(p with { Fraction = (index + Math.Clamp(p.Fraction, 0, 1)) / (modules.Count + 1) })),
        };
        for (; index < modules.Count; index++)
        {
            var m = modules[index];
            ct.ThrowIfCancellationRequested();
            progress?.Report(new ScanProgress(m.Id, "", index / (double)(modules.Count + 1)));
            try { await m.RunAsync(ctx, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { ctx.AddError(m.Id, e); }
        }
        ct.ThrowIfCancellationRequested();
        progress?.Report(new ScanProgress("analysis", "", modules.Count / (double)(modules.Count + 1)));
        report.Meta.DurationSeconds = Math.Round((DateTime.UtcNow - started).TotalSeconds, 1);
        await Task.Run(() => AnalysisEngine.Run(report, RulesProvider.Current), ct);
        // the cards' pictures, for the page and the export; offline ends quietly
        if (BuildConfig.OnlineEnabled)
            try { using var api = new ApiClient(); await api.FetchHardwareImagesAsync(report, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { LogImages(ex); }
        beforePublish?.Invoke(report);
        var folder = await Task.Run(() => ReportStore.Save(report), CancellationToken.None);
        progress?.Report(new ScanProgress("done", "", 1));
        return (report, folder);
    }

    /// <summary>apart from RunAsync, so App, a WPF type, loads only when there is something to log</summary>
    private static void LogImages(Exception ex) => App.Log("hardware images: " + ex.Message);

    /// <summary>asks on the UI thread; without a running app nobody can answer, which is a no</summary>
    private static async Task<bool> Ask(string title, string question)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        return dispatcher is not null && await dispatcher.InvokeAsync(() => Dialogs.Ask(title + "\n\n" + question));
    }

    /// <summary>reports on the caller's thread; the caller's own Progress posts to the UI</summary>
    private sealed class SyncProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
