/*
 * A rail entry whose label is looked up under "nav." plus its key on every read; Refresh tells
 * bindings to re-read it after a language change.
 */
using System.ComponentModel;
using RallaTia.Core.I18n;

namespace RallaTia.App;

public sealed class NavItem : INotifyPropertyChanged
{
    public required string Key { get; init; }
    public required string Glyph { get; init; }

    public string Label => Loc.T("nav." + Key);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
}
