/*
 * Shows the history of applied fixes, newest first, with an undo button per row. After any undo
 * attempt, success or failure, the list is rebuilt from SafeFixes.History so it shows the stored
 * state. Row turns each ChangeRecord into display text and button state.
 */
using System.Windows;
using System.Windows.Controls;
using RallaTia.App.Services;
using RallaTia.Core.I18n;
using RallaTia.Fixes;

namespace RallaTia.App.Views;

public partial class FixesView : UserControl, INavigable
{
    public FixesView() => InitializeComponent();

    public void OnNavigatedTo(object? parameter)
    {
        List.ItemsSource = SafeFixes.History()
            .OrderByDescending(r => r.TimeUtc)
            .Select(r => new Row(r))
            .ToList();
    }

    async void OnUndo(object sender, RoutedEventArgs e)
    {
        // the button's Tag carries its Row; anything else is ignored.
        if ((sender as Button)?.Tag is not Row row) return;
        try
        {
            await SafeFixes.UndoAsync(row.Record);
            if (row.Record.NeedsReboot) Dialogs.Info(Loc.T("fixes.reboot"));
        }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        // reloads even after an error so a partial undo still shows.
        OnNavigatedTo(null);
    }

    public sealed record Row(ChangeRecord Record)
    {
        public string Description => Record.Description;
        public string When => Record.TimeUtc.ToLocalTime().ToString("g");
        /// <summary>
        /// only reversible records that are not yet undone enable the button.
        /// </summary>
        public bool CanUndo => Record.Reversible && !Record.Undone;
        /// <summary>
        /// Undone is checked first, so a reversed record reads "undone" even though it is
        /// reversible.
        /// </summary>
        public string ButtonText => Record.Undone ? Loc.T("fixes.undone")
            : Record.Reversible ? Loc.T("fixes.undo") : Loc.T("fixes.irreversible");
    }
}
