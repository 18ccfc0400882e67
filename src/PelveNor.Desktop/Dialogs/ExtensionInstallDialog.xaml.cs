/*
 * Shows where the browser extension bundle sits on disk, along with numbered install steps. It
 * also offers to open that folder or copy its path. When the bundle is missing, a warning is shown
 * and only the folder button is disabled, so the path can still be copied. Shell and clipboard
 * errors are swallowed, so a failure leaves the dialog open with no message.
 */
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Services;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace PelveNor.Desktop.Dialogs;

public partial class ExtensionInstallDialog : Window
{
    public ExtensionInstallDialog()
    {
        InitializeComponent();

        PathBox.Text = ExtensionBundle.ResolvePath();

        var steps = new List<Step>
        {
            new(1, Strings.ExtensionInstallStep1),
            new(2, Strings.ExtensionInstallStep2),
            new(3, Strings.ExtensionInstallStep3)
        };
        StepsList.ItemsSource = steps;

        if (!ExtensionBundle.Exists)
        {
            MissingWarning.Visibility = Visibility.Visible;
            OpenFolderBtn.IsEnabled = false;
        }
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the folder path to the shell, which opens it in the file
            // browser instead of trying to run it.
            Process.Start(new ProcessStartInfo { FileName = PathBox.Text, UseShellExecute = true });
        }
        catch { }
    }

    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(PathBox.Text);
        }
        catch { }
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private sealed record Step(int Number, string Text);
}
