/*
 * Runs the WPF application's lifetime. On startup it hooks three exception sources into a file
 * log, loads the saved preferences, and applies the language and theme. It then starts the local
 * web server, reloads the newest stored report into the shared AppState, and only then builds the
 * main window. AppState is the static hub shared by the server delegate, the views and the
 * settings. On exit, preferences are written back and the server is disposed.
 */
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using RallaTia.Core;
using RallaTia.Core.Analysis;
using RallaTia.Core.Config;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using RallaTia.LocalWeb;
using RallaTia.Net;
using RallaTia.Reporting;

namespace RallaTia.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // dispatcher exceptions are logged, shown to the user and marked handled, so the UI keeps
        // running.
        DispatcherUnhandledException += OnUnhandled;
        // exceptions reaching the AppDomain cannot be stopped from ending the process, so they are
        // only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log(a.ExceptionObject?.ToString());
        // SetObserved keeps an unobserved task fault from being escalated after it is logged.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) => { Log(a.Exception.ToString()); a.SetObserved(); };

        Updater.CleanupOld();
        AppState.Prefs = Preferences.Load();
        // a null language leaves Loc on its default.
        if (AppState.Prefs.Language is { } code) Loc.Instance.SetLanguage(code);
        AppState.ApplyTheme(AppState.Prefs.Theme);
        // the delegate is run by the server whenever it needs data, so it always reads the current
        // Report and Previous, not the startup values. If Start throws, Server stays null, which
        // is why OnExit uses ?.
        try { AppState.Server = LocalServer.Start(() => (AppState.Report, AppState.Previous)); }
        catch (Exception ex) { Log("Local server: " + ex); }

        //restore the most recent report so the user lands somewhere useful instead of an empty scan page
        var last = ReportStore.List().FirstOrDefault();
        if (last is not null)
        {
            // Load may return null while ReportFolder is still set, in which case Previous is not
            // looked up.
            AppState.Report = ReportStore.Load(last.Id);
            AppState.ReportFolder = last.Folder;
            if (AppState.Report is not null) AppState.Previous = ReportStore.Previous(AppState.Report);
        }
        var win = new MainWindow();
        MainWindow = win;
        win.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppState.Prefs.Save();
        AppState.Server?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception.ToString());
        MessageBox.Show(e.Exception.Message, Loc.T("common.error"), MessageBoxButton.OK, MessageBoxImage.Error);
        // without this, WPF would end the application after the dialog.
        e.Handled = true;
    }

    public static void Log(string? text)
    {
        // every write is timestamped in local time, and any IO failure is swallowed so logging can
        // never throw into a handler.
        try { File.AppendAllText(Path.Combine(AppPaths.Logs, "rallatia.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}"); }
        catch { }
    }
}

//markup extension used by the XAML: {loc:T key}
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;
    public string Key { get; set; }

    /// <summary>
    /// binds to Loc.Instance's indexer, e.g. {loc:T nav.scan} binds path [nav.scan]; if the binding
    /// yields null the raw key is returned.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider) ?? Key;
}

/// <summary>
/// serialized as a whole to preferences.json, and a missing property keeps its initializer default.
/// </summary>
public sealed class Preferences
{
    public string Theme { get; set; } = "system";          //system | light | dark
    public string? Language { get; set; }
    public bool AutoShare { get; set; } = true;
    public bool MaskNames { get; set; } = true;
    public bool AdvancedSensors { get; set; }
    public bool MaskSerials { get; set; }
    public bool MaskNetwork { get; set; }
    public bool ShareDiscord { get; set; }
    public bool SharePublic { get; set; }

    static string FilePath => Path.Combine(AppPaths.Data, "preferences.json");

    public static Preferences Load()
    {
        // a missing file, a null deserialization or any read or parse error all yield a fresh
        // default instance.
        try { return File.Exists(FilePath) ? Json.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    public void Save()
    {
        // write errors are ignored, so exit never fails on a locked or read-only data folder.
        try { File.WriteAllText(FilePath, Json.Serialize(this, true)); } catch { }
    }
}

public static class AppState
{
    public static LocalServer? Server { get; set; }
    public static Preferences Prefs { get; set; } = new();

    public static DiagReport? Report { get; set; }
    public static DiagReport? Previous { get; set; }
    public static string? ReportFolder { get; set; }

    public static MainWindow? Main => Application.Current.MainWindow as MainWindow;

    //theme + language are stored as keys; views bind resources through {DynamicResource}
    public static void ApplyTheme(string theme)
    {
        Prefs.Theme = theme;
        // any value other than "light" or "dark", including "system", maps to the system mode.
        Application.Current.ThemeMode = theme switch
        {
            "light" => System.Windows.ThemeMode.Light,
            "dark" => System.Windows.ThemeMode.Dark,
            _ => System.Windows.ThemeMode.System,
        };
    }

    public static bool IsDark()
    {
        // an explicit choice wins; only "system" consults Windows.
        if (Prefs.Theme == "dark") return true;
        if (Prefs.Theme == "light") return false;
        // AppsUseLightTheme is 0 when Windows apps use the dark theme.
        return Reg.Int(Microsoft.Win32.RegistryHive.CurrentUser,
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme",
            Microsoft.Win32.RegistryView.Registry64) == 0;
    }
}
