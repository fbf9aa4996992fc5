/*
 * Lists quarantined program removals so the user can restore one or open its folder. OnNavigatedTo
 * wraps each entry from Quarantine.List in a Row, which derives its display text and restore state
 * from the manifest. The button handlers find their Row through the clicked button's Tag.
 */
using System.Windows;
using System.Windows.Controls;
using RallaTia.Core.I18n;
using RallaTia.Uninstaller;

namespace RallaTia.App.Views;

public partial class QuarantineView : UserControl, INavigable
{
    public sealed record Row(string Folder, QuarantineManifest Manifest)
    {
        public string Program => Manifest.Program;
        /// <summary>
        /// Counts only entries marked Removed and shows the creation time in local short format.
        /// </summary>
        public string Summary => $"{Manifest.CreatedUtc.ToLocalTime():g} — {Manifest.Entries.Count(e => e.Removed)} élément(s)";
        public bool CanRestore => !Manifest.Restored;
        public string ButtonText => Manifest.Restored ? Loc.T("quarantine.restored") : Loc.T("quarantine.restore");
    }

    public QuarantineView()
    {
        InitializeComponent();
    }

    public void OnNavigatedTo(object? parameter)
    {
        List.ItemsSource = Quarantine.List().Select(q => new Row(q.Folder, q.Manifest)).ToList();
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        // Clicks from a button whose Tag is not a Row are ignored.
        if (sender is not Button { Tag: Row r }) return;
        if (!Dialogs.Ask(Loc.T("quarantine.restoreConfirm", r.Program))) return;
        try
        {
            var errors = await Quarantine.RestoreAsync(r.Folder);
            // Each restore error is shown on its own line.
            if (errors.Count == 0) Dialogs.Info(Loc.T("quarantine.restoreDone"));
            else Dialogs.Error(Loc.T("quarantine.restoreErrors", string.Join("\n", errors)));
        }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        // Runs after success, errors or an exception, so the list always reloads the manifests'
        // current Restored state.
        OnNavigatedTo(null);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Row r }) ReportView.OpenExternal(r.Folder);
    }
}
