/*
 * Lets the user pick a scan profile or a custom set of modules, shows the estimated duration and
 * any stress or battery warnings, and then runs the scan with live per-step progress. _profile
 * drives Selected(), which feeds both UpdateEstimate and OnStart. When advanced sensors are on,
 * EnsurePawnIoAsync installs the PawnIO driver before a scan may begin. _cts exists only while a
 * scan runs, so OnCancel can stop it. The chosen screen and resolution are packed by GpuChoice
 * into the scan call, and the finished report is stored in AppState before navigating to the
 * report page.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RallaTia.App.Services;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Reporting;
using RallaTia.Stress;
// ReSharper disable InconsistentNaming

namespace RallaTia.App.Views;

public partial class ScanView : UserControl, INavigable
{
    /// <summary>
    /// Matches the radio buttons' Tag values; any value other than the three named profiles, such
    /// as "custom", makes Selected() read the checkboxes.
    /// </summary>
    private string _profile = "quick";
    /// <summary>
    /// One entry per known module, pre-checked with the Quick profile's modules so the custom list
    /// starts from that set.
    /// </summary>
    private readonly ObservableCollection<ModuleChoice> _modules;
    /// <summary>
    /// Non-null only between the start and the finally block of OnStart.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stops a second install from starting while one is still awaited; overlapping callers get
    /// false.
    /// </summary>
    private bool _installingPawnIo;

    public ScanView()
    {
        InitializeComponent();
        _modules = new ObservableCollection<ModuleChoice>(
            ScanService.AllModules.Select(m => new ModuleChoice { Id = m.Id, Selected = ScanProfile.Quick.Modules.Contains(m.Id) }));
        ModuleList.ItemsSource = _modules;
        // Setting IsChecked here can raise OnSensors before the view is loaded, which is why that
        // handler checks IsLoaded.
        AdvancedSensors.IsChecked = AppState.Prefs.AdvancedSensors;
        LoadScreens();
        Loc.Instance.PropertyChanged += (_, _) => UpdateEstimate();
        UpdateEstimate();
    }

    public void OnNavigatedTo(object? parameter) => UpdateEstimate();

    /// <summary>
    /// The three named profiles return their fixed module lists; anything else returns the ids
    /// currently checked in the custom list.
    /// </summary>
    private IReadOnlyCollection<string> Selected() => _profile switch
    {
        "quick" => ScanProfile.Quick.Modules,
        "full" => ScanProfile.Full.Modules,
        "stress" => ScanProfile.Stress.Modules,
        _ => _modules.Where(m => m.Selected).Select(m => m.Id).ToArray()
    };

    private void OnProfile(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton r || r.Tag is not string profile) return;
        _profile = profile;
        // The handler can run while the XAML is still loading, before ModulesCard is assigned, so
        // it stops after recording the profile.
        if (ModulesCard == null) return;
        ModulesCard.Visibility = profile == "custom" ? Visibility.Visible : Visibility.Collapsed;
        UpdateEstimate();
    }

    private void OnModuleToggled(object sender, RoutedEventArgs e) => UpdateEstimate();

    private async void OnSensors(object sender, RoutedEventArgs e)
    {
        AppState.Prefs.AdvancedSensors = AdvancedSensors.IsChecked == true;
        AppState.Prefs.Save();
        // The install is attempted only once the view is loaded, not while the constructor
        // restores the saved preference.
        if (AppState.Prefs.AdvancedSensors && IsLoaded)
            await EnsurePawnIoAsync();
        else
            PawnIoNote.Visibility = Visibility.Collapsed;
    }

    // Makes sure the PawnIO driver is installed. Returns false when advanced
    // sensors can't be used.
    private async Task<bool> EnsurePawnIoAsync()
    {
        if (SensorHub.PawnIoInstalled())
        {
            PawnIoNote.Visibility = Visibility.Collapsed;
            return true;
        }
        if (_installingPawnIo) return false;

        _installingPawnIo = true;
        // Start stays disabled during the install; the finally block re-enables it through
        // UpdateEstimate, which bases it on the selection count.
        StartButton.IsEnabled = false;
        AdvancedSensors.IsEnabled = false;
        PawnIoNote.Visibility = Visibility.Visible;
        try
        {
            // Progress<T> created on the UI thread posts each step back to that thread, so the
            // note text can be set directly.
            var progress = new Progress<string>(step =>
                PawnIoNote.Text = Loc.T("pawnio." + step));
            PawnIoInstallResult result = await PawnIoInstaller.EnsureInstalledAsync(progress, CancellationToken.None);
            App.Log("PawnIO: " + result);
            PawnIoNote.Text = Loc.T("pawnio.result." + result);
            // A finished (or now-retried) install counts as ready.
            return result is PawnIoInstallResult.AlreadyInstalled or PawnIoInstallResult.Ok;
        }
        catch (Exception ex)
        {
            App.Log("PawnIO: " + ex);
            PawnIoNote.Text = Loc.T("pawnio.result.InstallFailed");
            return false;
        }
        finally
        {
            _installingPawnIo = false;
            AdvancedSensors.IsEnabled = true;
            UpdateEstimate();
        }
    }

    private void UpdateEstimate()
    {
        // Guards calls made during XAML loading, before the named elements exist.
        if (EstimateText == null) return;
        var selected = Selected();
        EstimateText.Text = Loc.T("scan.duration", ScanService.FormatDuration(ScanService.Estimate(selected)));
        // A selection counts as stress when it holds the stress module id or any id beginning with
        // "stress.".
        bool stress = selected.Any(i => i == ModuleIds.Stress || i.StartsWith("stress.", StringComparison.Ordinal));
        StressWarning.Visibility = stress ? Visibility.Visible : Visibility.Collapsed;
        GpuOptions.Visibility = stress ? Visibility.Visible : Visibility.Collapsed;
        // The battery check runs only for stress selections; its message is appended after a blank
        // line.
        string? batteryProblem = stress ? StressGuard.BatteryProblem() : null;
        StressWarningText.Text = batteryProblem == null
            ? Loc.T("scan.stressWarning")
            : Loc.T("scan.stressWarning") + "\n\n" + batteryProblem;
        StartButton.IsEnabled = selected.Count > 0;
        // The note shows only when sharing is available and enabled, and its wording depends on
        // whether names are masked.
        bool willAutoShare = ShareService.Available && AppState.Prefs.AutoShare;
        AutoShareNote.Visibility = willAutoShare ? Visibility.Visible : Visibility.Collapsed;
        if (willAutoShare)
            AutoShareNote.Text = Loc.T(AppState.Prefs.MaskNames ? "scan.autoShareMasked" : "scan.autoShare",
                ShareService.ServerHost);
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        var ids = Selected();
        if (ids.Count == 0) return;
        // The install runs only if the driver is missing; a false result aborts the start with the
        // setup panel unchanged.
        if (AppState.Prefs.AdvancedSensors && !SensorHub.PawnIoInstalled()
            && !await EnsurePawnIoAsync())
            return;
        // Steps follow the order of AllModules, not the order of ids, and ids with no matching
        // module are dropped.
        var steps = ScanService.AllModules.Where(m => ids.Contains(m.Id)).Select(m => new StepItem { Id = m.Id }).ToList();
        StepList.ItemsSource = steps;
        SetupPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        _cts = new CancellationTokenSource();
        // Once a second, the running step's detail shows the time elapsed since it started.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            var running = steps.FirstOrDefault(s => s.State == "running");
            if (running?.Started is { } start)
                running.Detail = ScanService.FormatDuration(DateTime.Now - start);
        };
        timer.Start();

        var progress = new Progress<ScanProgress>(p =>
        {
            Bar.Value = p.Fraction;
            // P0 formats a fraction such as 0.42 as a whole percentage like "42%".
            PercentText.Text = $"{p.Fraction:P0}";
            // With 4 steps and a report for the module at index 2, steps 0 and 1 become done, step
            // 2 running, step 3 unchanged; an unknown module (idx -1) changes no state, and "done"
            // marks every step done.
            int idx = steps.FindIndex(x => x.Id == p.Module);
            for (int i = 0; i < steps.Count; i++)
            {
                if (p.Module == "done" || (idx >= 0 && i < idx)) steps[i].State = "done";
                else if (i == idx) steps[i].State = "running";
            }
            if (p.Module != "done")
                StepText.Text = idx >= 0 ? Loc.T("scan.step", idx + 1, steps.Count, Loc.T("module." + p.Module)) : Loc.T("module." + p.Module);
            MessageText.Text = p.Message;
        });

        try
        {
            var (report, folder) = await ScanService.RunAsync(_profile, ids, AppState.Prefs.AdvancedSensors, progress, _cts.Token, GpuChoice());
            AppState.Report = report;
            AppState.ReportFolder = folder;
            // The previous report is looked up so the report page can compare against it.
            AppState.Previous = ReportStore.Previous(report);
            AppState.Main?.Navigate("report", "autoshare");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from OnCancel surfaces here as OperationCanceledException and is
            // reported as information, not as an error.
            Dialogs.Info(Loc.T("scan.cancelled"));
        }
        catch (Exception ex)
        {
            App.Log(ex.ToString());
            Dialogs.Error(Loc.T("scan.error", ex.Message));
        }
        finally
        {
            // Runs on success too, so after navigating away the view is back in its setup state
            // for the next scan.
            timer.Stop();
            _cts.Dispose();
            _cts = null;
            SetupPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadScreens()
    {
        var items = new List<ScreenItem>();
        try
        {
            int n = 0;
            // The primary display is sorted first, so it is numbered 1 and is the default
            // selection.
            foreach (var (gdi, info) in RallaTia.Collectors.Native.Displays.Enumerate().OrderByDescending(x => x.Info.Primary))
            {
                n++;
                var name = string.Join(" ", new[] { info.Manufacturer, info.Model }.Where(x => !string.IsNullOrWhiteSpace(x)));
                // Falls back to the display's name, then to its GDI device name, when both
                // manufacturer and model are blank.
                if (name.Length == 0) name = info.Name ?? gdi;
                // The size keeps at most one decimal: 27.0 becomes " 27\"" and 15.6 stays "
                // 15.6\"".
                string size = info.SizeInches is { } inch ? $" {inch:0.#}\"" : "";
                items.Add(new ScreenItem(gdi,
                    Loc.T("scan.gpuScreenItem", n, name + size, info.Width, info.Height, info.CurrentRefreshHz)
                        + (info.Primary ? " — " + Loc.T("scan.gpuPrimary") : ""),
                    info.Width, info.Height));
            }
        }
        catch (Exception ex) { App.Log("screens: " + ex.Message); }
        ScreenBox.ItemsSource = items;
        ScreenBox.SelectedIndex = items.Count > 0 ? 0 : -1;
        // With no screens nothing is selected, so the list is filled here with only the standard
        // resolutions.
        if (items.Count == 0) FillResolutions(null);
    }

    private void OnScreenChanged(object sender, SelectionChangedEventArgs e)
    {
        FillResolutions(ScreenBox.SelectedItem as ScreenItem);
    }

    private void FillResolutions(ScreenItem? screen)
    {
        // Standard resolutions; the screen's own resolution is added when it is
        // not in the list.
        var list = new List<ResolutionItem>
        {
            new(1920, 1080, Loc.T("scan.res1080")),
            new(2560, 1440, Loc.T("scan.res1440")),
            new(3840, 2160, Loc.T("scan.res2160")),
        };
        // A screen at 2560x1440 adds nothing, while 3440x1440 is appended last; the first entry
        // stays selected either way.
        if (screen is { Width: > 0 } sc && !list.Any(r => r.Width == sc.Width && r.Height == sc.Height))
            list.Add(new ResolutionItem(sc.Width, sc.Height, Loc.T("scan.resNative", sc.Width, sc.Height)));
        ResolutionBox.ItemsSource = list;
        ResolutionBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Keys are added only for the selections that exist, so an empty dictionary means no screen or
    /// resolution was chosen.
    /// </summary>
    private Dictionary<string, string> GpuChoice()
    {
        var d = new Dictionary<string, string>();
        if (ScreenBox.SelectedItem is ScreenItem s) d["gpu.screen"] = s.Gdi;
        if (ResolutionBox.SelectedItem is ResolutionItem r) { d["gpu.width"] = r.Width.ToString(); d["gpu.height"] = r.Height.ToString(); }
        return d;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Disabling the button keeps cancellation to a single request; the restart in OnStart
        // re-enables it.
        CancelButton.IsEnabled = false;
        _cts?.Cancel();
    }

    /// <summary>
    /// ToString returns Label so the combo box shows the formatted text.
    /// </summary>
    private sealed record ScreenItem(string Gdi, string Label, int Width, int Height)
    {
        public override string ToString() => Label;
    }

    private sealed record ResolutionItem(int Width, int Height, string Label)
    {
        public override string ToString() => Label;
    }
}
