using System.Windows;
using System.Windows.Controls;
using RallaTia.App.Views;
using RallaTia.Core.Analysis;
using RallaTia.Core.Config;
using RallaTia.Core.I18n;
using RallaTia.Net;

namespace RallaTia.App;

//left-rail navigation
public partial class MainWindow : Window
{
    /// <summary>
    /// list order is the order of the rail; each Key must match a case in Show.
    /// </summary>
    readonly List<NavItem> _items;
    /// <summary>
    /// views are created on first visit and then reused, so each keeps its state between visits.
    /// </summary>
    readonly Dictionary<string, UserControl> _views = new();
    /// <summary>
    /// holds the Navigate parameter until Show runs, because Show may be reached through the
    /// selection event.
    /// </summary>
    object? _pending;

    /// <summary>
    /// Builds the left navigation rail and swaps a view into Host for each selected key. Views are
    /// created lazily and cached per key. Navigate stores a parameter and selects the item, and
    /// Show delivers that parameter once to an INavigable view. After load, an optional online pass
    /// refreshes rules and the hardware catalog and offers an app update.
    /// </summary>
    public MainWindow()
    {
        _items = new List<NavItem>
        {
            new() { Key = "scan", Glyph = "\uE9D9" },
            new() { Key = "report", Glyph = "\uE8A5" },
            new() { Key = "follow", Glyph = "\uE7FC" },
            new() { Key = "history", Glyph = "\uE81C" },
            new() { Key = "uninstall", Glyph = "\uE74D" },
            new() { Key = "fixes", Glyph = "\uE90F" },
            new() { Key = "quarantine", Glyph = "\uEA18" },
            new() { Key = "settings", Glyph = "\uE713" },
        };

        InitializeComponent();
        Nav.ItemsSource = _items;

        //navigation labels must update when the language switches
        Loc.Instance.PropertyChanged += (_, _) =>
        {
            // Refresh makes each label re-read its localized text.
            _items.ForEach(i => i.Refresh());
            UpdateVersion();
        };
        UpdateVersion();

        // a report restored at startup opens on the report page.
        Navigate(AppState.Report is null ? "scan" : "report");

        //update / rules check, skipped silently when online features are off or it fails
        Loaded += async (_, _) => await CheckOnlineUpdatesAsync();
    }

    async Task CheckOnlineUpdatesAsync()
    {
        // with online features off, no network call is made.
        if (!BuildConfig.OnlineEnabled) return;
        try
        {
            using var api = new ApiClient();
            //rule pack and hardware catalog refresh quietly; only the app binary asks first
            try
            {
                // the version text only changes when the rule pack was actually replaced.
                if (await api.UpdateRulesAsync()) UpdateVersion();
            }
            catch (Exception ex) { App.Log("rules update: " + ex.Message); }
            try { await api.EnsureHardwareCatalogAsync(); }
            catch (Exception ex) { App.Log("image catalog: " + ex.Message); }

            // a null manifest means no newer app version.
            var manifest = await api.CheckUpdateAsync();
            if (manifest is null) return;
            // release notes in the current language, or none.
            var notes = manifest.Notes.GetValueOrDefault(Loc.Instance.Language) ?? "";
            if (!Dialogs.Ask(Loc.T("settings.updateAvailable", manifest.Version) + "\n\n" + notes)) return;
            var package = await api.DownloadUpdateAsync(manifest);
            // reached only after the user agreed in the dialog.
            Updater.ApplyAndRestart(package);
        }
        catch (Exception ex) { App.Log("startup update check: " + ex.Message); }
    }

    void UpdateVersion() =>
        VersionText.Text = Loc.T("settings.version",
            Services.ScanService.Version, RulesProvider.Current.Version);

    public void Navigate(string key, object? parameter = null)
    {
        _pending = parameter;
        // First throws for an unknown key.
        var item = _items.First(i => i.Key == key);
        if (!ReferenceEquals(Nav.SelectedItem, item)) Nav.SelectedItem = item; //fires the handler below
        else Show(key);
    }

    void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Nav.SelectedItem is NavItem item) Show(item.Key);
    }

    void Show(string key)
    {
        if (!_views.TryGetValue(key, out var view))
        {
            view = key switch
            {
                "scan" => new ScanView(),
                "report" => new ReportView(),
                "follow" => new FollowView(),
                "history" => new HistoryView(),
                "uninstall" => new UninstallView(),
                "fixes" => new FixesView(),
                "quarantine" => new QuarantineView(),
                _ => new SettingsView(),
            };
            _views[key] = view;
        }
        Host.Content = view;
        // cleared before delivery so a later click on the rail passes null, not a stale parameter.
        var param = _pending; _pending = null;
        if (view is INavigable nav) nav.OnNavigatedTo(param);
    }

    public T View<T>(string key) where T : UserControl
    {
        Navigate(key);
        // the cast throws if T does not match the view cached for that key.
        return (T)_views[key];
    }
}
