/*
 * Walks one program through uninstallation in two button steps. OnStart runs the program's own
 * uninstaller if it has one, asking first when UninstallEngine flags it as unsigned, then scans
 * for leftovers on a worker thread and lists them. OnRemove takes the leftovers the user ticked,
 * tries to create a restore point, moves them into quarantine, verifies the outcome with the
 * uninstaller's exit code and shows the summary. The leftovers list and the exit code are the
 * state that passes from the first step to the second.
 */
using System.Windows;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using RallaTia.Uninstaller;

namespace RallaTia.App.Views;

/// <summary>
/// guided uninstall: the official uninstaller (asked first when it is not properly signed), then
/// the leftovers, of which the user keeps or removes each; removal goes into quarantine after a
/// restore point, and the check afterwards is shown
/// </summary>
public partial class UninstallWizard : Window
{
    private readonly InstalledProgram _program;
    /// <summary>
    /// Filled by the scan in OnStart and read by OnRemove; empty until the scan finishes.
    /// </summary>
    private List<Leftover> _leftovers = [];
    /// <summary>
    /// Null when no official uninstaller ran; passed to Verify as is.
    /// </summary>
    private int? _exitCode;

    public UninstallWizard(InstalledProgram program)
    {
        _program = program;
        InitializeComponent();
        Title = Loc.T("nav.uninstall");
        TitleText.Text = Loc.T("wizard.title", program.Name);
    }

    /// <summary>
    /// Without an uninstall command the status says so, but the leftover scan still runs.
    /// </summary>
    private async void OnStart(object sender, RoutedEventArgs e)
    {
        StartButton.IsEnabled = false;
        try
        {
            var command = UninstallEngine.UninstallCommand(_program);
            if (command is null) StatusText.Text = Loc.T("wizard.noUninstaller");
            else
            {
                // a hijacked or tampered uninstaller is only run when the user says so
                if (UninstallEngine.UnsignedUninstaller(command) is { } unsigned && !Dialogs.Ask(Loc.T("wizard.unsigned", unsigned), warning: true))
                {
                    // Declining the unsigned uninstaller runs and scans nothing, and re-enables
                    // Start so the step can be retried.
                    StartButton.IsEnabled = true;
                    return;
                }
                StatusText.Text = Loc.T("wizard.running");
                _exitCode = await UninstallEngine.RunOfficialUninstallerAsync(_program, CancellationToken.None);
            }
            StatusText.Text = Loc.T("wizard.scanning");
            // The scan runs off the UI thread; the awaits return to it for the updates that
            // follow.
            _leftovers = await Task.Run(() => UninstallEngine.ScanLeftovers(_program));
            StatusText.Text = Loc.T("wizard.leftovers", _leftovers.Count);
            Leftovers.ItemsSource = _leftovers;
            Leftovers.Visibility = Visibility.Visible;
            // The Remove button appears only when at least one leftover was found.
            RemoveButton.Visibility = _leftovers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            App.Log("uninstall: " + ex);
            // On failure Start stays disabled; the error is logged in full and its message shown.
            StatusText.Text = Loc.T("wizard.error", ex.Message);
        }
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        // Only the ticked leftovers are removed; with none ticked the click does nothing.
        var chosen = _leftovers.Where(l => l.Selected).ToList();
        if (chosen.Count == 0) return;
        RemoveButton.IsEnabled = false;
        StatusText.Text = Loc.T("wizard.removing");
        try
        {
            // Used both as the restore point description and, on success, as the value given to
            // Quarantine.
            string description = "RallaTia : " + _program.Name;
            // the quarantine is the backup; a restore point is a second one when Windows allows it
            string restorePoint;
            // A failed restore point is logged and turned into an empty string, and removal goes
            // on.
            try { await Task.Run(() => RestorePoint.Create(description)); restorePoint = description; }
            catch (Exception ex) { App.Log("restore point: " + ex.Message); restorePoint = ""; }
            var (manifest, folder) = await Quarantine.RemoveAsync(_program.Name, chosen, restorePoint, CancellationToken.None);
            // Verification runs off the UI thread with the leftovers chosen, the quarantine
            // manifest and folder, and the exit code saved in OnStart.
            var report = await Task.Run(() => UninstallEngine.Verify(_program, chosen, manifest, folder, _exitCode));
            var lines = new List<string> { Loc.T("wizard.done", report.LeftoversRemoved, report.LeftoversFound, report.PendingReboot) };
            // Items still present are listed one per line under their own heading.
            if (report.StillPresent.Count > 0) lines.Add(Loc.T("wizard.stillPresent", string.Join("\n", report.StillPresent)));
            lines.AddRange(report.Errors);
            StatusText.Text = string.Join("\n\n", lines);
            Leftovers.Visibility = Visibility.Collapsed;
            RemoveButton.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            App.Log("quarantine: " + ex);
            StatusText.Text = Loc.T("wizard.error", ex.Message);
            // After a failure Remove is enabled again so the same selection can be retried.
            RemoveButton.IsEnabled = true;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
