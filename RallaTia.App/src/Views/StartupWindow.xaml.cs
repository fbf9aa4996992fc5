/*
 * Dialog that lists startup entries as checkable rows, all kept by default. On apply it puts the
 * unchecked ones into ToDisable, for the caller to read once ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RallaTia.Core.Model;

namespace RallaTia.App.Views;

// Éléments de démarrage proposés à la coche.
public partial class StartupWindow : Window
{
    private readonly List<Row> _rows;

    /// <summary>Entrées dont le démarrage doit se couper.</summary>
    public List<StartupEntry> ToDisable { get; } = new();

    public StartupWindow(List<StartupEntry> entries)
    {
        InitializeComponent();
        // Entries whose location contains "RunOnce" (case-sensitive) are never shown and so never
        // disabled.
        _rows = entries.Where(e => !e.Location.Contains("RunOnce"))
            .Select(e => new Row { Entry = e }).ToList();
        List.ItemsSource = _rows;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        ToDisable.AddRange(_rows.Where(r => !r.Keep).Select(r => r.Entry));
        DialogResult = true;
    }

    public sealed class Row
    {
        public required StartupEntry Entry { get; init; }
        public string Name => Entry.Name;
        public string Detail => Entry.Location + " — " + (Entry.Signer ?? Entry.Command);
        /// <summary>
        /// Defaults to true, so nothing is disabled unless the user unchecks it.
        /// </summary>
        public bool Keep { get; set; } = true;
    }
}
