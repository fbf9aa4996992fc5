/*
 * Settings page that fills its controls from the language, the theme, version info, paths and
 * sharing preferences each time it is navigated to, and writes user changes back to
 * AppState.Prefs, saving after each one. The _loading flag keeps the combo box handlers from
 * acting on the values set while the page loads. Changing the language reloads the page so every
 * localized text is rebuilt. The update button first tries a rules update, then checks for an
 * application update, asks the user, downloads it with a percentage shown and hands the file to
 * Updater.
 */
using System.Windows.Controls;
using RallaTia.App.Services;
using RallaTia.Core.Config;
using RallaTia.Core.I18n;
using RallaTia.Net;

namespace RallaTia.App.Views;

public partial class SettingsView : System.Windows.Controls.UserControl, INavigable
{
    /// <summary>
    /// True while OnNavigatedTo sets the combo boxes; OnLanguage and OnTheme return early while it
    /// is set, so loading applies and saves nothing.
    /// </summary>
    private bool _loading;

    public SettingsView() => InitializeComponent();

    public void OnNavigatedTo(object? parameter)
    {
        _loading = true;
        // Only "en" selects index 1; every other language maps to index 0, so the item order in
        // the markup must match.
        LanguageBox.SelectedIndex = Loc.Instance.Language == "en" ? 1 : 0;
        // Any theme other than "light" or "dark", including an empty value, falls back to index 0.
        ThemeBox.SelectedIndex = AppState.Prefs.Theme switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0
        };
        _loading = false;

        VersionText.Text = Loc.T("settings.version", ScanService.Version, Core.Analysis.RulesProvider.Current.Version);
        UrlText.Text = Loc.T("settings.localUrl", AppState.Server?.BaseUrl ?? "—");
        FolderText.Text = Loc.T("settings.dataFolder", AppPaths.Root);
        // With online features off in the build, the button stays disabled and a notice replaces
        // the status text.
        UpdateButton.IsEnabled = BuildConfig.OnlineEnabled;
        UpdateText.Text = BuildConfig.OnlineEnabled ? "" : Loc.T("settings.updatesDisabled");

        var p = AppState.Prefs;
        AutoShareBox.IsChecked = p.AutoShare;
        AutoShareHint.Text = Loc.T("settings.autoShareHint", ShareService.ServerHost);
        MaskNamesBox.IsChecked = p.MaskNames;
        MaskSerialsBox.IsChecked = p.MaskSerials;
        MaskNetworkBox.IsChecked = p.MaskNetwork;
        DiscordBox.IsChecked = p.ShareDiscord;
        PublicBox.IsChecked = p.SharePublic;
    }

    /// <summary>
    /// Shared by all six sharing checkboxes: it copies every box's state, not just the one toggled,
    /// then saves. An indeterminate (null) box counts as false.
    /// </summary>
    private void OnSharePrefs(object sender, System.Windows.RoutedEventArgs e)
    {
        var p = AppState.Prefs;
        p.AutoShare = AutoShareBox.IsChecked == true;
        p.MaskNames = MaskNamesBox.IsChecked == true;
        p.MaskSerials = MaskSerialsBox.IsChecked == true;
        p.MaskNetwork = MaskNetworkBox.IsChecked == true;
        p.ShareDiscord = DiscordBox.IsChecked == true;
        p.SharePublic = PublicBox.IsChecked == true;
        p.Save();
    }

    private void OnLanguage(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LanguageBox.SelectedItem is not ComboBoxItem item || item.Tag is not string lang) return;
        Loc.Instance.SetLanguage(lang);
        AppState.Prefs.Language = lang;
        AppState.Prefs.Save();
        // Rebuilds all Loc.T texts in the new language; _loading is set again inside, so this does
        // not trigger OnLanguage again.
        OnNavigatedTo(null);
    }

    private void OnTheme(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem item || item.Tag is not string theme) return;
        AppState.ApplyTheme(theme);
        AppState.Prefs.Save();
    }

    private async void OnCheckUpdates(object sender, System.Windows.RoutedEventArgs e)
    {
        // Disabled for the whole run to stop overlapping checks; the finally block restores it to
        // the build setting, not to true.
        UpdateButton.IsEnabled = false;
        try
        {
            using var api = new ApiClient();
            // 1) Règles d'abord : le kit se met à jour "à chaud", sans attendre une release complète.
            try
            {
                // The rules update has its own try, so a failure is only logged and the
                // application check below still runs.
                if (await api.UpdateRulesAsync())
                    App.Log("rules updated to " + Core.Analysis.RulesProvider.Current.Version);
            }
            catch (System.Exception rex)
            {
                App.Log("rules update: " + rex.Message);
            }

            var manifest = await api.CheckUpdateAsync();
            // Null means no newer version; the status then shows the current rules version.
            if (manifest is null)
            {
                UpdateText.Text = Loc.T("settings.upToDate", Core.Analysis.RulesProvider.Current.Version);
                return;
            }
            // Notes are chosen by the current language; if there are none, null concatenates as
            // empty. Declining returns without downloading.
            if (!Dialogs.Ask(Loc.T("settings.updateAvailable", manifest.Version) + "\n\n" + manifest.Notes.GetValueOrDefault(Loc.Instance.Language), false)) return;
            // Progress<T> runs the callback on the UI thread that created it; P0 shows a fraction
            // such as 0.42 as a whole percentage, 42.
            var progress = new System.Progress<double>(p => UpdateText.Text = $"{p:P0}");
            var path = await api.DownloadUpdateAsync(manifest, progress);
            Updater.ApplyAndRestart(path);
        }
        catch (System.Exception ex)
        {
            // Errors from the check, download or apply are logged with their stack trace, and only
            // the message is shown.
            App.Log("update: " + ex);
            Dialogs.Error(ex.Message);
        }
        finally { UpdateButton.IsEnabled = BuildConfig.OnlineEnabled; }
    }
}
