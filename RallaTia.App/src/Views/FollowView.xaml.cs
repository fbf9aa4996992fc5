using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RallaTia.App.Services;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Reporting;
using RallaTia.Stress;
using UserControl = System.Windows.Controls.UserControl;
using MediaBrushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;
using WindowsIdentity = System.Security.Principal.WindowsIdentity;
using WindowsPrincipal = System.Security.Principal.WindowsPrincipal;
using WindowsBuiltInRole = System.Security.Principal.WindowsBuiltInRole;

namespace RallaTia.App.Views;

/// <summary>
/// Follow: attaches to the running game, shows FPS, frame time, 1 % lows, GPU/CPU and the
/// in-game overlay − then, on demand, produces a diagnostic report.
/// </summary>
public partial class FollowView : UserControl, INavigable
{
    /// <summary>120 samples, one per second = the last two minutes.</summary>
    private const int ChartSeconds = 120;

    /// <summary>
    /// These codes reach the overlay through SelectedValuePath; only the labels are localised.
    /// </summary>
    private static readonly string[] Corners = { "top-left", "top-right", "bottom-left", "bottom-right" };

    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly List<double> _fpsHistory = new();
    private readonly OverlayWindow.Options _overlayOptions = new();

    private FollowSession? _session;
    private SensorHub? _hub;
    private OverlayWindow? _overlay;
    private int _ticks;
    private int _goneChecks;
    private bool _stopping;

    public FollowView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => OnTick();

        CornerBox.ItemsSource = Corners.Select(c => new { Code = c, Label = Loc.T("follow.corners." + c) }).ToList();
        CornerBox.SelectedIndex = 0;

        // Lets a running session be stopped when the application closes.
        System.Windows.Application.Current.Exit += CancelOnExit;
    }

    public void OnNavigatedTo(object? parameter)
    {
        // During a run the list is left as is.
        if (_session is null) FillPrograms();   // a fresh look − nothing is running
    }

    // ----- starting
    private record Stat(string Label, string Value);
    private record Choice(string? Exe, string Label);

    private void OnRefresh(object sender, RoutedEventArgs e) => FillPrograms();

    /// <summary>
    /// The executables holding an FPS source right now (PresentMon). The last choice is
    /// kept if it is still there − repeated measures compare like for like.
    /// </summary>
    private void FillPrograms()
    {
        // Read before ItemsSource is replaced, which drops the selection.
        var previous = (ProgramBox.SelectedItem as Choice)?.Exe;

        // Automatic treats every candidate at once (a launcher starting next to the game)
        // − an explicit choice is the way out of that.
        var list = new List<Choice> { new(null, Loc.T("follow.auto")) };
        try
        {
            list.AddRange(FollowSession.Candidates()
                .Select(c => new Choice(c.Exe, $"{c.Title}  ({c.Exe})")));
        }
        catch (Exception ex)
        {
            // Process enumeration can fail on a damaged Windows install.
            // Keeping the automatic choice is enough to stay usable while the log receives
            // the diagnostic context needed to correct the root cause.
            App.Log("follow: process list: " + ex.Message);
        }

        ProgramBox.ItemsSource = list;
        // A null Exe matches the automatic entry; a program that is gone falls back to it.
        ProgramBox.SelectedItem = list.FirstOrDefault(i => i.Exe == previous) ?? list[0];
    }

    private void ReadOptions()
    {
        _overlayOptions.Corner = CornerBox.SelectedValue as string ?? "top-left";
        _overlayOptions.Frames = ShowFrames.IsChecked == true;
        _overlayOptions.Limiter = ShowLimiter.IsChecked == true;
        _overlayOptions.Gpu = ShowGpu.IsChecked == true;
        _overlayOptions.Cpu = ShowCpu.IsChecked == true;
        _overlayOptions.Memory = ShowMemory.IsChecked == true;
        _overlayOptions.Latency = ShowLatency.IsChecked == true;
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (_session is not null) return;

        // PresentMon needs the elevation RallaTia already runs with − a clear message
        // instead of a failed session, if the user declined the UAC prompt.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            Dialogs.Error(Loc.T("follow.needAdmin"));
            return;
        }

        var exe = (ProgramBox.SelectedItem as Choice)?.Exe;

        // Disabled before the await, so a second click cannot start another session during
        // StartAsync.
        StartButton.IsEnabled = false;
        ProgramBox.IsEnabled = false;
        StatusText.Text = Loc.T("follow.preparing");
        _fpsHistory.Clear();
        _ticks = _goneChecks = 0;

        try
        {
            _hub = new SensorHub(AppState.Prefs.AdvancedSensors);
            _session = new FollowSession(exe, _hub);
            await _session.StartAsync();
        }
        catch (Exception ex)
        {
            App.Log($"follow start: {ex}");
            // Releases whatever of the hub and session was already created.
            await CleanupAsync();
            ResetUi("");
            Dialogs.Error(Loc.T("follow.startFailed", ex.Message));
            return;
        }

        ReadOptions();
        if (ShowOverlay.IsChecked == true) OpenOverlay();

        StopButton.IsEnabled = true;
        LiveCard.Visibility = Visibility.Visible;
        StatusText.Text = Loc.T(exe is null ? "follow.waitingAuto" : "follow.waiting", exe ?? "");
        _timer.Start();
    }

    private void OpenOverlay()
    {
        if (_overlay is not null) return;
        _overlay = new OverlayWindow(_overlayOptions);
        _overlay.Show();
    }

    private void CloseOverlay()
    {
        _overlay?.Close();
        _overlay = null;
    }

    // ----- sampling
    private void OnTick()
    {
        if (_session is null || _stopping) return;

        ReadOptions();                       // the overlay follows the checkboxes live
        if (ShowOverlay.IsChecked == true) OpenOverlay(); else CloseOverlay();

        var s = _session.Snapshot();
        _overlay?.Update(s);
        ShowLive(s);

        // The timer fires every 500 ms, so the overlay and live values refresh twice a second,
        // while the graph and the exit checks run only on even ticks, once per second.
        if (++_ticks % 2 != 0) return;       // graph and liveness: every second

        // A second without FPS is stored as 0, so the graph keeps one point per second.
        _fpsHistory.Add(s.Fps ?? 0);
        // Keeps at most ChartSeconds samples; the oldest is dropped first.
        if (_fpsHistory.Count > ChartSeconds) _fpsHistory.RemoveAt(0);
        DrawChart();

        if (!_session.Running)
        {
            StatusText.Text = Loc.T("follow.startFailed", _session.Error ?? "PresentMon");
            OnStop(this, new RoutedEventArgs());
            return;
        }

        if (s.Target is { } exe)
        {
            // Counts consecutive seconds without the target process; one sighting resets it. Three
            // misses in a row stop the session, so a single failed check does not end it.
            _goneChecks = FollowSession.IsRunning(exe) ? 0 : _goneChecks + 1;
            StatusText.Text = Loc.T("follow.following", Path.GetFileNameWithoutExtension(exe), ScanService.FormatDuration(s.Elapsed));
            if (_goneChecks >= 3) { StatusText.Text = Loc.T("follow.exited", exe); OnStop(this, new RoutedEventArgs()); }
        }
    }

    private void ShowLive(LiveStats s)
    {
        FpsText.Text = s.Fps is { } fps ? $"{fps:0} FPS" : "— FPS";
        FpsSub.Text = $"{Loc.T("follow.frameTime")} {F(s.FrameTimeMs, " ms", "0.0")}   ·   1 % low {F(s.Low1, " FPS", "0")}";

        if (s.Limiter.Length > 0)
        {
            LimiterText.Text = Loc.T("follow.limitedBy", Loc.T("follow.limit." + s.Limiter))
                               + (s.GpuBusyPct is { } gpu ? $"  (GPU {gpu:0} %)" : "");
            LimiterHelp.Text = Loc.T("follow.limitHelp." + s.Limiter);
        }
        else
        {
            LimiterText.Text = s.Fps is null ? Loc.T("follow.noFrames") : Loc.T("follow.limitUnknown");
            LimiterHelp.Text = s.Fps is null ? Loc.T("follow.noFramesHelp") : "";
        }

        Values.ItemsSource = new List<Stat>
        {
            new(Loc.T("follow.v.program"), s.Target ?? "—"),
            new(Loc.T("follow.v.duration"), ScanService.FormatDuration(s.Elapsed)),
            new(Loc.T("follow.v.display"), s.PresentMode ?? "—"),
            new(Loc.T("follow.v.gpuLoad"), F(s.GpuLoad, " %", "0")),
            new(Loc.T("follow.v.gpuTemp"), F(s.GpuTemp, " °C", "0")),
            new(Loc.T("follow.v.gpuClock"), F(s.GpuMhz, " MHz", "0")),
            new(Loc.T("follow.v.gpuPower"), F(s.GpuPowerW, " W", "0")),
            new("VRAM", F(s.VramUsedMb, " Mo", "0")),
            new(Loc.T("follow.v.latency"), F(s.LatencyMs, " ms", "0")),
            new(Loc.T("follow.v.cpuLoad"), F(s.CpuLoad, " %", "0")),
            new(Loc.T("follow.v.cpuTemp"), F(s.CpuTemp, " °C", "0")),
            new(Loc.T("follow.v.cpuClock"), F(s.CpuMhz, " MHz", "0")),
            new(Loc.T("follow.v.cpuPower"), F(s.CpuPowerW, " W", "0")),
            new("RAM", F(s.RamUsedPct, " %", "0")),
        };
    }

    /// <summary>
    /// Null shows as a dash; the number follows the current culture.
    /// </summary>
    internal static string F(double? v, string unit, string format = "0") => v is { } d ? d.ToString(format) + unit : "—";

    // ----- graph
    private void OnChartResized(object sender, SizeChangedEventArgs e) => DrawChart();

    private void DrawChart()
    {
        var w = Chart.ActualWidth;
        var h = Chart.ActualHeight;
        // Before layout the canvas has no size, and fewer than two points draw no line.
        if (w <= 0 || h <= 0 || _fpsHistory.Count < 2)
        {
            FpsLine.Points = new PointCollection();
            ChartMax.Text = "";
            return;
        }

        // The scale follows the data, with some headroom above the highest value.
        var top = Math.Max(30, _fpsHistory.Max() * 1.15);
        // Since top is at least 30, the division never sees zero, even when every sample is 0.
        var points = new PointCollection();
        for (var i = 0; i < _fpsHistory.Count; i++)
            points.Add(new System.Windows.Point(w * i / (ChartSeconds - 1), h - h * _fpsHistory[i] / top));
        FpsLine.Points = points;
        ChartMax.Text = $"{top:0} FPS";
    }

    // ----- stopping
    private async void OnStop(object sender, RoutedEventArgs e)
    {
        // _stopping is set before the first await, so timer ticks, a second Stop click or an exit
        // during the stop do nothing; only ResetUi clears it.
        if (_session is null || _stopping) return;
        _stopping = true;
        _timer.Stop();
        CloseOverlay();
        StopButton.IsEnabled = false;

        // Kept before it is overwritten, so it can be shown again when the stop ends with frames.
        var status = StatusText.Text;
        // Read before the session is stopped and released; when set, it wins over every other
        // final status.
        var execFailure = _session.Running ? null : _session.Error ?? "PresentMon";
        StatusText.Text = Loc.T("follow.stopping");

        GameTestResult result;
        try
        {
            result = await _session.StopAsync();
        }
        catch (Exception ex)
        {
            App.Log($"follow stop: {ex}");
            result = new GameTestResult { Id = "follow", Kind = "follow", Outcome = "no-game", Detail = ex.Message };
        }

        await CleanupAsync();

        // A report is built only when frames were recorded.
        if (MakeReport.IsChecked == true && result.Frames > 0)
        {
            StatusText.Text = Loc.T("follow.reporting");
            try
            {
                var progress = new Progress<ScanProgress>(p =>
                    StatusText.Text = Loc.T("follow.reporting") + "  " + Loc.T("module." + p.Module));

                var modules = new[] { ModuleIds.Hardware, ModuleIds.Os, ModuleIds.Drivers, ModuleIds.Thermal, ModuleIds.Gaming };
                var (report, folder) = await ScanService.RunAsync(
                    "follow", modules, AppState.Prefs.AdvancedSensors, progress,
                    beforePublish: r =>
                    {
                        // The active test sits inside the report, where it serves diagnoses and
                        // reports as one − the "follow" session before it is thrown away.
                        (r.Stress ??= new StressInfo()).Games.Add(result);
                    });

                AppState.Report = report;
                AppState.ReportFolder = folder;
                AppState.Previous = ReportStore.Previous(report);
                // ResetUi runs here because the return skips the one at the end.
                ResetUi("");                                   // leave the screen as found
                AppState.Main?.Navigate("report", "autoshare"); // and share like any report
                return;
            }
            catch (Exception ex)
            {
                App.Log($"follow report: {ex}");
                Dialogs.Error(Loc.T("scan.error", ex.Message));
            }
        }

        // Priority: the failure text, then the status from before the stop when frames exist, else
        // the "nothing" message.
        ResetUi(execFailure ?? (result.Frames > 0 ? status : Loc.T("follow.nothing")));
    }

    /// <summary>Back to the setup, ready for a fresh look.</summary>
    private void ResetUi(string status)
    {
        _stopping = false;
        StartButton.IsEnabled = true;
        ProgramBox.IsEnabled = true;
        StopButton.IsEnabled = false;
        StatusText.Text = status;
        FillPrograms();   // what started in the meantime is found by the next look
    }

    private async Task CleanupAsync()
    {
        // _session is cleared before the await, so OnTick, OnStop and CancelOnExit already see no
        // session while it is disposed. Dispose errors are swallowed so the hub is still released.
        var session = _session;
        _session = null;
        if (session is not null) { try { await session.DisposeAsync(); } catch { } }

        _hub?.Dispose();
        _hub = null;
    }

    /// <summary>
    /// Closing the app while a measure runs: PresentMon's session is stopped before the
    /// process is torn down, else an automatic trace (ETW provider enabled by kernel ID)
    /// is left running on the machine. The app must not stay − so a short wait is accepted.
    /// </summary>
    private void CancelOnExit(object sender, System.Windows.ExitEventArgs e)
    {
        var session = _session;
        if (session is null) return;
        // Task.Run starts StopAsync on a pool thread, so its awaits do not need the UI thread that
        // Wait is blocking. Exit is delayed by at most 5 s; a timeout or an exception is ignored
        // and exit goes on.
        try { Task.Run(() => session.StopAsync()).Wait(5000); } catch { }
    }
}
