/*
 * Shows the help text for the Ps integration, with a status dot and a label set from the
 * isConnected flag passed in. The connected and disconnected states use different brushes and
 * different localized strings.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

public partial class PsIntegrationHelpDialog : Window
{
    public PsIntegrationHelpDialog(bool isConnected)
    {
        InitializeComponent();

        if (isConnected)
        {
            // Brushes are built for each instance from hex strings. When connected, the dot and
            // the label share one colour; when disconnected, they get two different colours.
            StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A6E3A1"));
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A6E3A1"));
            StatusText.Text = Strings.StatusPsConnected;
        }
        else
        {
            StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C7086"));
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A6ADC8"));
            StatusText.Text = Strings.StatusPsDisconnected;
        }

        HelpBody.Text = Strings.PsIntegrationMsg;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
