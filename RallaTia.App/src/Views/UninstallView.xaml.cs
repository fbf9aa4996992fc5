/*
 * Uninstall page that collects installed programs on a background thread and pairs each with the
 * first matching software rule. It lists flagged programs first, then orders by name. Apply
 * filters this list by the search text and the flagged-only box. When opened with a registry key,
 * the page selects the matching program and opens its uninstall wizard at once. After the wizard
 * closes, it reloads with a null parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RallaTia.App;
using RallaTia.Collectors;
using RallaTia.Core.Analysis;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;

namespace RallaTia.App.Views;

// Désinstallation guidée : chaque logiciel en clair.
public partial class UninstallView : System.Windows.Controls.UserControl, INavigable
{
    /// <summary>
    /// Full, unfiltered list; Apply derives the displayed subset from it on every filter change.
    /// </summary>
    private List<Row> _all = new();

    public UninstallView() => InitializeComponent();

    public async void OnNavigatedTo(object? parameter)
    {
        // Read on the UI thread before Task.Run, so the background query uses this one rules
        // snapshot.
        var rules = RulesProvider.Current.Lists.Software;
        _all = await System.Threading.Tasks.Task.Run(() =>
            SoftwareCollector.Programs()
                .Select(p =>
                {
                    // The first rule matching name and publisher wins. The sort below puts rows
                    // with a rule first, since false orders before true.
                    var rule = rules.FirstOrDefault(r => r.Matches(p.Name, p.Publisher));
                    return new Row(p, rule);
                })
                .OrderBy(r => r.Rule is null)
                .ThenBy(r => r.Name)
                .ToList());
        Apply();

        // Ouverte depuis la fiche d'un logiciel : on cible et on lance aussitôt.
        if (parameter is string key)
        {
            // Matched ignoring case; if no program has that key, the page just shows the list.
            var row = _all.FirstOrDefault(r => r.Program.RegistryKey.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
            {
                List.SelectedItem = row;
                List.ScrollIntoView(row);
                Start(row.Program);
            }
        }
    }

    private void OnFilter(object sender, System.Windows.RoutedEventArgs e) => Apply();

    private void Apply()
    {
        if (List is null) return;   // déclenché pendant l'initialisation
        var q = Search.Text.Trim();
        SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A row passes if the flagged filter is off or it has a rule, and if the query is empty or
        // found in name or publisher ignoring case. A missing publisher becomes "", so it never
        // matches a non-empty query.
        List.ItemsSource = _all.Where(r =>
                (OnlyFlagged.IsChecked != true || r.Rule is not null) &&
                (q.Length == 0
                 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                 || r.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private void OnUninstall(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is Row row) Start(row.Program);
    }

    private void Start(InstalledProgram program)
    {
        new UninstallWizard(program) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Runs after the modal wizard closes, so the list shows what was removed. The null
        // parameter keeps the auto-start branch from reopening the wizard.
        OnNavigatedTo(null);
    }

    public sealed record Row(InstalledProgram Program, SoftwareRule? Rule)
    {
        public string Name => Program.Name;
        public string Publisher => Program.Publisher ?? "";
        public string Version => Program.Version ?? "";
        /// <summary>
        /// Empty when the program reports no size.
        /// </summary>
        public string Size => Program.SizeBytes is long size
            ? Localized.FormatBytes(size, Loc.Instance.Language)
            : "";
        /// <summary>
        /// The label depends only on Kind; any unlisted kind shows as "Superflu".
        /// </summary>
        public string Flag => Rule is null ? "" : Rule.Kind switch
        {
            "antivirus" => "Antivirus tiers",
            "optimizer" => "Optimiseur",
            "pup" or "adware" => "Indésirable",
            "activator" => "Activateur pirate",
            _ => "Superflu"
        };
    }
}
