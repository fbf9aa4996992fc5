/*
 * Represents one step of a progress list as a bindable item. Setting State to "running" records a
 * start time, and setting it to "done" fills Detail with the elapsed duration. Glyph, Brush and
 * Weight are computed from State on each read, so State's setter raises change events for them
 * too.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RallaTia.App.Services;
using RallaTia.Core.I18n;

namespace RallaTia.App.Views;

public sealed class StepItem : INotifyPropertyChanged
{
    public required string Id { get; init; }
    /// <summary>
    /// Looked up on each read from the key "module." plus Id, so Id "scan" gives "module.scan".
    /// </summary>
    public string Label => Loc.T($"module.{Id}");
    private string _state = "pending";
    private string _detail = "";

    public string State
    {
        get => _state;
        set
        {
            // Setting the same value again returns early, so a repeated "running" does not reset
            // Started and no events fire.
            if (_state == value) return;
            if (value == "running") Started = DateTime.Now;
            else if (value == "done" && Started is { } s)
                Detail = ScanService.FormatDuration(DateTime.Now - s);
            _state = value;
            // State, and Glyph, Brush and Weight that derive from it, are announced only after
            // _state changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Glyph)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Weight)));
        }
    }

    public DateTime? Started { get; private set; }

    public string Detail
    {
        get => _detail;
        set { _detail = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail))); }
    }

    public System.Windows.FontWeight Weight =>
        State == "running" ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// Any other state, including the initial "pending", gets the third glyph.
    /// </summary>
    public string Glyph => State switch
    {
        "done"    => "\uE73E",   // CheckMark
        "running" => "\uE895",   // Sync
        _         => "\uE739",
    };

    /// <summary>
    /// Each theme resource falls back to a fixed brush when TryFindResource finds nothing under its
    /// key.
    /// </summary>
    public System.Windows.Media.Brush Brush => State switch
    {
        "done"  => (System.Windows.Media.Brush?)Application.Current.TryFindResource("SystemFillColorSuccessBrush") ?? System.Windows.Media.Brushes.Green,
        "running" => (System.Windows.Media.Brush?)Application.Current.TryFindResource("AccentTextFillColorPrimaryBrush") ?? System.Windows.Media.Brushes.DodgerBlue,
        _       => (System.Windows.Media.Brush?)Application.Current.TryFindResource("TextFillColorDisabledBrush") ?? System.Windows.Media.Brushes.Gray,
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}
