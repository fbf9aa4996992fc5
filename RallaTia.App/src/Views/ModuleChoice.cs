/*
 * Wraps a module id as a bindable item: its label comes from a localization key, and its Selected
 * flag tells bindings whenever it is set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using RallaTia.App.Services;
using RallaTia.Core.I18n;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using RallaTia.Uninstaller;

namespace RallaTia.App.Views;

/// A selectable module, labelled from its localized id.
public sealed class ModuleChoice : INotifyPropertyChanged
{
    private bool _selected;

    public required string Id { get; init; }
    /// <summary>
    /// Looked up from key "module.&lt;Id&gt;" on every read; no change event is raised for it.
    /// </summary>
    public string Label => Loc.T("module." + Id);

    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            // Raised on every assignment, even when the value is unchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
