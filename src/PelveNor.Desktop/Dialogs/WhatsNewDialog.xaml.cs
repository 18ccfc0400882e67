using System.Windows;
using System.Windows.Input;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Services;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Shows one release's notes once after an update, in the UI language: the Russian bullets when
/// the UI is Russian, the English ones otherwise.
/// </summary>
public partial class WhatsNewDialog : Window
{
    public WhatsNewDialog(string version, PatchNotesEntry entry)
    {
        InitializeComponent();
        Title = Strings.WhatsNewTitle;
        TitleText.Text = Strings.WhatsNewTitle;
        VersionText.Text = $"PelveNor {version}  ·  {entry.Date}";
        SubtitleText.Text = Strings.WhatsNewSubtitle;
        CloseBtn.Content = Strings.Close;
        NotesList.ItemsSource = LocaleManager.Instance.CurrentLanguage == "ru" ? entry.Russian : entry.English;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
