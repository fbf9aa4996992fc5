using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using RallaTia.App.Services;
using RallaTia.Core.Config;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using RallaTia.Fixes;
using RallaTia.Reporting;
using Microsoft.Web.WebView2.Core;

namespace RallaTia.App.Views;

public partial class ReportView : UserControl, INavigable
{
    /// <summary>
    /// Set only after every WebView2 handler is attached. PDF export checks it, so PDF does nothing
    /// while the report is shown outside the app.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Once set, the runtime is never probed or created again for the life of this view, and every
    /// later navigation returns early.
    /// </summary>
    private bool _initFailed;

    public ReportView()
    {
        InitializeComponent();
        // Language is also embedded in the page text; if the user switches it while this view
        // is on screen, pass it to the page instead of redoing the whole layout (the page
        // would reload from an unchanged report).
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Loc.Language))
            {
                return;
            }
            if (_initialized)
            {
                Post(new { type = "lang", language = Loc.Instance.Language });
            }
            // Runs whether or not the WebView is ready, because the banner texts are localized in
            // ShowCode and only a fresh call updates them.
            ShowCode(_share, AppState.Report is not null);
        };
    }

    public async void OnNavigatedTo(object? parameter)
    {
        bool has = AppState.Report is not null;
        EmptyText.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        Web.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        PdfButton.IsEnabled = BrowserButton.IsEnabled = FolderButton.IsEnabled = has;

        // "autoshare" also counts as a reload: both mean a newly produced report.
        bool reload = parameter as string is "reload" or "autoshare";
        if (reload) // a report comes from an evaluation/export: any earlier share doesn't apply
        {
            _sending = false;
            _shareError = null;
        }
        // A report is assumed to imply a ReportFolder. The saved share, if any, belongs to that
        // folder, so switching reports restores that report's code.
        ShowCode(has ? ReportStore.LoadShare(AppState.ReportFolder!) : null, has);
        // Only uploads when the preference allows it and this folder has no share yet. SendAsync
        // repeats the other guards.
        if (has && parameter as string == "autoshare" && AppState.Prefs.AutoShare && _share is null)
        {
            // this report has its own record: it goes up with it (the code replaces the previous one)
            _ = SendAsync();
        }
        if (!has)
        {
            return;
        }
        if (!await EnsureWebViewAsync())
        {
            return;
        }
        // A null Source means the page was never loaded. Otherwise returning to the view keeps the
        // page and its state.
        if (reload || Web.Source is null)
        {
            Load();
        }
    }

    /// <summary>
    /// The local server takes precedence over the static file when both exist.
    /// </summary>
    private void Load()
    {
        var server = AppState.Server;
        if (server is not null)
        {
            Show(new Uri(server.BaseUrl));
        }
        else if (AppState.ReportFolder is { } folder)
        {
            Show(new Uri(Path.Combine(folder, ReportStore.HtmlName)));
        }
    }

    /// <summary>
    /// Setting Source to the address it already has does not navigate, so the page is reloaded
    /// and fetches the current report again.
    /// </summary>
    private void Show(Uri uri)
    {
        if (Web.Source == uri)
        {
            Web.Reload();
        }
        else
        {
            Web.Source = uri;
        }
    }

    private async Task<bool> EnsureWebViewAsync()
    {
        if (_initialized)
        {
            return true;
        }
        if (_initFailed)
        {
            return false;
        }
        try
        {
            // Used only as a probe: it throws WebView2RuntimeNotFoundException when no runtime is
            // installed.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // no runtime at all: offer to install the official Microsoft runtime,
            // otherwise the report opens in the browser
            if (!await OfferRuntimeInstallAsync())
            {
                _initFailed = true;
                // Fallback when the install is declined or fails. _initFailed stops the question
                // from being asked again.
                OnBrowser(this, new RoutedEventArgs());
                return false;
            }
        }
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewData);
            await Web.EnsureCoreWebView2Async(environment);
            var settings = Web.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDefaultContextMenusEnabled = true;
            settings.IsZoomControlEnabled = true;
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                OpenExternal(e.Uri); // target="_blank" links still open the browser outside
            };
            Web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                var uri = new Uri(e.Uri);
                bool http = uri.Scheme is "http" or "https";
                // Only http(s) is filtered. file: and other schemes pass, which is how the static
                // rapport.html loads.
                bool report = http && uri.Host is BuildConfig.LocalHostName or "localhost" or "127.0.0.1";
                if (http && !report)
                {
                    // any link that isn't the report itself (external results link, site…) opens
                    // in the browser; the control never navigates away from the local server
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                }
            };
            _initialized = true;
            return true;
        }
        catch (Exception ex)
        {
            App.Log("WebView2: " + ex);
            _initFailed = true;
            return false;
        }
    }

    /// Asks first, then downloads the official bootstrapper from Microsoft and runs it silently
    /// (it installs the signed runtime); true if it succeeded.
    private async Task<bool> OfferRuntimeInstallAsync()
    {
        if (!Dialogs.Ask(Loc.Instance.Language == "fr"
                ? "Le moteur d'affichage Microsoft Edge WebView2 n'est pas installé.\n\nL'installer maintenant (programme officiel Microsoft, ~2 Mo puis téléchargement) ? Sinon, le rapport s'ouvrira dans votre navigateur."
                : "The Microsoft Edge WebView2 runtime is not installed.\n\nInstall it now (official Microsoft installer, ~2 MB then download)? Otherwise the report opens in your browser."))
        {
            return false;
        }
        try
        {
            StatusText.Text = "WebView2…";
            // Fixed name in the temp folder, overwritten on each attempt.
            string file = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            using (var http = new HttpClient())
            {
                await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
            }
            var result = await SignedLauncher.RunAsync(
                file,
                "Microsoft Corporation",
                "/silent /install",
                TimeSpan.FromMinutes(10),
                allowSuspend: true);
            StatusText.Text = "";
            // Any non-zero exit code counts as failure and leads to the browser fallback.
            return result.ExitCode == 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            Dialogs.Error(ex.Message);
            return false;
        }
    }

    /// Messages from the report page: open uninstall, create the PDF, switch the theme, apply a fix.
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Any missing or mistyped property throws here or in the switch. It lands in the catch
            // below and is only logged, with no reply to the page.
            using var json = JsonDocument.Parse(e.WebMessageAsJson);
            var root = json.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "uninstall":
                    AppState.Main?.Navigate("uninstall", root.GetProperty("target").GetString());
                    break;
                case "pdf":
                    OnPdf(this, new RoutedEventArgs());
                    break;
                case "theme":
                    AppState.ApplyTheme(root.GetProperty("theme").GetString() ?? "system");
                    break;
                case "fix":
                    await ApplyFixAsync(root.GetProperty("fixId").GetString()!, root.GetProperty("findingKey").GetString()!);
                    break;
            }
        }
        catch (Exception ex)
        {
            App.Log("web message: " + ex);
        }
    }

    /// <summary>
    /// No-op before the WebView is initialized, since CoreWebView2 is still null then.
    /// </summary>
    private void Post(object message) => Web.CoreWebView2?.PostWebMessageAsJson(RallaTia.Core.Json.Serialize(message));

    /// Corrective action from a recommendation: explicit confirmation first, restore point for
    /// reversible fixes, progress, and a notification back to the page (the lock is released).
    private async Task ApplyFixAsync(string fixId, string findingKey)
    {
        // Only ids in SafeFixes.Known are acted on. Other ids return without posting a fixResult.
        if (!SafeFixes.Known.Contains(fixId))
        {
            return;
        }
        // Falls back to the raw fixId when the finding or report is gone, e.g. "fix.startup".
        string title = AppState.Report?.Findings.FirstOrDefault(f => f.Key == findingKey)?.Title.Get(Loc.Instance.Language) ?? fixId;
        List<StartupEntry>? selectedStartup = null;
        if (fixId == "fix.startup")
        {
            // choose which entries to disable when opening, then back to the confirmation below
            var autoruns = AppState.Report?.Software?.Startup.Where(s => s.Enabled).ToList() ?? [];
            var window = new StartupWindow(autoruns) { Owner = Window.GetWindow(this) };
            // Cancelling, or confirming with nothing ticked, is reported to the page as a refusal.
            if (window.ShowDialog() != true || window.ToDisable.Count == 0)
            {
                Post(new { type = "fixResult", fixId, findingKey, ok = false });
                return;
            }
            selectedStartup = window.ToDisable;
        }
        else if (!Dialogs.Ask(Loc.T(SafeFixes.IsReversible(fixId) ? "fixes.confirm" : "fixes.confirmIrreversible", title)))
        {
            Post(new { type = "fixResult", fixId, findingKey, ok = false });
            return;
        }
        try
        {
            StatusText.Text = "…";
            if (SafeFixes.IsReversible(fixId))
            {
                // Runs before the fix. If creating the restore point throws, the catch below
                // reports failure and the fix is not applied.
                await Task.Run(() => RestorePoint.Create("RallaTia : " + title));
            }
            var record = await SafeFixes.ApplyAsync(fixId, CancellationToken.None, selectedStartup);
            StatusText.Text = Loc.T("fixes.done", record.Description);
            // Posted before the reboot dialog, so the page updates without waiting for that modal.
            Post(new { type = "fixResult", fixId, findingKey, ok = true });
            if (record.NeedsReboot)
            {
                Dialogs.Info(Loc.T("fixes.reboot"));
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            Post(new { type = "fixResult", fixId, findingKey, ok = false });
            Dialogs.Error(ex.Message);
        }
    }

    private ShareInfo? _share;
    private bool _sending;
    private string? _shareError;

    // Share strip above the report: either a code waiting to be obtained, or the
    // code + its copy buttons once the report has been sent.
    private void ShowCode(ShareInfo? share, bool hasReport)
    {
        _share = share;
        // Hidden entirely without a report or when sharing is unavailable.
        CodeBanner.Visibility = hasReport && ShareService.Available ? Visibility.Visible : Visibility.Collapsed;
        bool shared = share is not null;
        NotSharedPanel.Visibility = GetCodeButton.Visibility = shared ? Visibility.Collapsed : Visibility.Visible;
        SharedPanel.Visibility = SharedButtons.Visibility = shared ? Visibility.Visible : Visibility.Collapsed;

        GetCodeTitle.Text = Loc.T(_sending ? "report.sending" : "report.getCodeTitle");
        GetCodeHint.Text = _shareError is { } error ? Loc.T("share.error", error)
            : Loc.T("report.getCodeHint", ShareService.ServerHost);
        GetCodeButton.IsEnabled = !_sending;
        GetCodeButton.Content = Loc.T(_shareError is null ? "report.getCode" : "report.retry");
        if (share is null)
        {
            return;
        }
        // Display form only. Copy Code puts the raw Id on the clipboard.
        CodeText.Text = ShareService.Display(share.Id);
        CodeHint.Text = Loc.T("report.codeHint", ShareService.ServerHost);
        CopyCodeButton.Content = Loc.T("report.copyCode");
    }

    private void OnShare(object sender, RoutedEventArgs e) => _ = SendAsync();

    private async Task SendAsync()
    {
        var report = AppState.Report;
        // _share being set means this report is already shared. _sending blocks a second click
        // during upload.
        if (report is null || _sending || _share is not null || !ShareService.Available)
        {
            return;
        }
        // Captured so the result can be matched to the report still on screen once the upload
        // ends.
        string folder = AppState.ReportFolder!;
        _sending = true;
        _shareError = null;
        // Redraws with the "sending" title and a disabled button.
        ShowCode(null, true);
        try
        {
            var share = await ShareService.ShareAsync(report, folder);
            // Cleared even if the user moved on, so the next report can be shared.
            _sending = false;
            // the user may have moved on to another report while this one was being sent
            if (AppState.ReportFolder == folder)
            {
                ShowCode(share, true);
            }
        }
        catch (Exception ex)
        {
            App.Log("upload: " + ex);
            _sending = false;
            // Kept so that ShowCode shows it and offers Retry instead of Get Code.
            _shareError = ex.Message; // the full technical detail stays in the log
            if (AppState.ReportFolder == folder)
            {
                ShowCode(null, true);
            }
        }
    }

    private void OnCopyCode(object sender, RoutedEventArgs e)
    {
        if (_share is null)
        {
            return;
        }
        Clipboard.SetText(_share.Id);
        CopyCodeButton.Content = Loc.T("report.copied");
    }

    private void OnCopyLink(object sender, RoutedEventArgs e)
    {
        if (_share is not null)
        {
            Clipboard.SetText(_share.Url);
        }
    }

    private void OnOpenOnline(object sender, RoutedEventArgs e)
    {
        if (_share is not null)
        {
            OpenExternal(_share.Url);
        }
    }

    private async void OnPdf(object sender, RoutedEventArgs e)
    {
        if (AppState.ReportFolder is null || !_initialized || Web.CoreWebView2 is null)
        {
            return;
        }
        // Overwrites any earlier PDF of the same report.
        string file = Path.Combine(AppState.ReportFolder, ReportStore.PdfName);
        var settings = Web.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        // WebView2 print margins are in inches: 0.4 in is about 1 cm.
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0.4;
        // A false result is silent: no status text and nothing opened.
        if (await Web.CoreWebView2.PrintToPdfAsync(file, settings))
        {
            StatusText.Text = Loc.T("report.pdfDone", file);
            OpenExternal(file);
        }
    }

    private void OnBrowser(object sender, RoutedEventArgs e)
    {
        if (AppState.Server is { } server)
        {
            OpenExternal(server.BaseUrl);
        }
        else if (AppState.ReportFolder is { } folder)
        {
            OpenExternal(Path.Combine(folder, ReportStore.HtmlName));
        }
    }

    private void OnFolder(object sender, RoutedEventArgs e)
    {
        if (AppState.ReportFolder is { } folder)
        {
            OpenExternal(folder);
        }
    }

    /// Opens files or URLs with the shell explicitly asked for ("explorer.exe" on a target):
    /// UseShellExecute opens the verb of whatever extension the target has — a .bat/.cmd file
    /// saved in the report folder would have RUN, not opened. The target only comes from our
    /// own report files or the configured server, but the check is cheap.
    public static void OpenExternal(string target)
    {
        if (!SafeOpen.IsSafe(target))
        {
            App.Log("refused to open: " + target);
            return;
        }
        try
        {
            // exit code deliberately ignored: explorer.exe frequently reports 1 after a successful open
            _ = Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target.Replace("\"", "") + "\"") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            App.Log(ex.Message);
        }
    }
}
