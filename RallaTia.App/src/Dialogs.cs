/*
 * Thin MessageBox wrappers owned by the main window, with localized titles; Ask returns true only
 * when the user picks Yes, and its warning flag swaps the question icon for a warning icon.
 */
using System.Windows;
using RallaTia.Core.I18n;

namespace RallaTia.App;

public static class Dialogs
{
    public static void Info(string text, string? title = null) =>
        MessageBox.Show(Application.Current.MainWindow, text, title ?? Loc.T("app.title"),
            MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Error(string text) =>
        MessageBox.Show(Application.Current.MainWindow, text, Loc.T("common.error"),
            MessageBoxButton.OK, MessageBoxImage.Error);

    public static bool Ask(string text, bool warning = false) =>
        MessageBox.Show(Application.Current.MainWindow, text, Loc.T("app.title"),
            MessageBoxButton.YesNo, warning ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
}
