/*
 * Lists the saved reports as rows for the list control and reloads them from ReportStore each time
 * the view is navigated to. Pressing Enter or the mouse handler bound to OnOpen calls Open, which
 * loads the selected report, makes it the app's current report together with its folder and the
 * report before it, and navigates to the report page with "reload".
 */
using System.Windows.Controls;
using System.Windows.Input;
using RallaTia.Reporting;

namespace RallaTia.App.Views;

/// saved reports, newest first; opening one makes it the current report
public partial class HistoryView : UserControl, INavigable
{
    /// <summary>
    /// Read-only wrapper over StoredReport that exposes display strings for binding and keeps the
    /// stored entry for Open.
    /// </summary>
    private sealed record Row(StoredReport Stored)
    {
        /// <summary>
        /// The stored UTC time is converted to local time and shown in the culture's short date and
        /// time format.
        /// </summary>
        public string Date => Stored.CreatedUtc.ToLocalTime().ToString("g");
        public string? Machine => Stored.Machine;
        public string Profile => Stored.Profile;
        /// <summary>
        /// A missing score shows as a dash instead of "/100".
        /// </summary>
        public string Score => Stored.Score is { } s ? $"{s}/100" : "–";
        public int Findings => Stored.Findings;
    }

    public HistoryView() => InitializeComponent();

    /// <summary>
    /// Builds a fresh list on every navigation, so reports saved since the last visit appear.
    /// </summary>
    public void OnNavigatedTo(object? parameter) =>
        List.ItemsSource = ReportStore.List().Select(r => new Row(r)).ToList();

    private void OnOpen(object sender, MouseButtonEventArgs e) => Open();

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Open();
    }

    private void Open()
    {
        // Nothing happens when no row is selected.
        if (List.SelectedItem is not Row row) return;
        var report = ReportStore.Load(row.Stored.Id);
        // A report that fails to load leaves the current report and page unchanged.
        if (report is null) return;
        AppState.Report = report;
        AppState.ReportFolder = row.Stored.Folder;
        // The previous report is looked up for the newly opened one, so comparisons follow it.
        AppState.Previous = ReportStore.Previous(report);
        AppState.Main?.Navigate("report", "reload");
    }
}
