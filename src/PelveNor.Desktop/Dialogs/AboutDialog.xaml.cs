/*
 * Fills the about window's texts from the localized Strings resources and the running assembly's
 * version, and lets the window be dragged by its title bar area and closed by its button.
 */
using System.Windows;
using System.Windows.Input;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        Title = Strings.AboutPelveNor;
        TitleText.Text = Strings.AboutPelveNor;
        AppTitleText.Text = Strings.AppTitle;
        SubtitleText.Text = Strings.AppSubtitle;
        // The localized label and AppInfo.Version are joined with one space, so version 1.1.0
        // appears after the label.
        VersionText.Text = $"{Strings.Version} {AppInfo.Version}";
        DescriptionText.Text = Strings.AboutDescription;
        NoCloudText.Text = Strings.AboutNoCloud;
        AuthorText.Text = Strings.AboutAuthor;
        CloseBtn.Content = Strings.Close;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
