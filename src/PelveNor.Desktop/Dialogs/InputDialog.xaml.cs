/*
 * Shows a modal prompt in one of two modes chosen by the constructor: free text in InputBox, or a
 * pick from ChoiceBox with the unused control collapsed. OK stores the answer in ResultText and
 * sets DialogResult true. Cancel sets it false. Close just shuts the window, leaving ResultText
 * empty.
 */
using System.Windows;
using System.Windows.Input;

namespace PelveNor.Desktop.Dialogs;

public partial class InputDialog : Window
{
    /// <summary>
    /// Set only by the two list constructors, and decides which control OK reads.
    /// </summary>
    private readonly bool _isChoiceMode;

    public string ResultText { get; private set; } = string.Empty;

    /// <summary>Free-text input with a prompt label.</summary>
    public InputDialog(string prompt, string title = "Input")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Focus();
    }

    /// <summary>Free-text input with a default value pre-filled.</summary>
    public InputDialog(string title, string prompt, string defaultValue)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        InputBox.SelectAll();
        InputBox.Focus();
    }

    /// <summary>Choice from a list, first entry preselected.</summary>
    public InputDialog(string prompt, string title, List<string> choices)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        _isChoiceMode = true;
        InputBox.Visibility = Visibility.Collapsed;
        ChoiceBox.Visibility = Visibility.Visible;
        ChoiceBox.ItemsSource = choices;
        // With an empty list nothing is selected, so OK returns without closing.
        if (choices.Count > 0) ChoiceBox.SelectedIndex = 0;
    }

    /// <summary>Choice dialog with a preselected default.</summary>
    public InputDialog(string title, string prompt, string defaultChoice, string[] choices)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        _isChoiceMode = true;
        InputBox.Visibility = Visibility.Collapsed;
        ChoiceBox.Visibility = Visibility.Visible;
        ChoiceBox.ItemsSource = choices;
        // IndexOf returns -1 when the default is absent, so choices {"a","b"} with default "c"
        // selects "a".
        var idx = Array.IndexOf(choices, defaultChoice);
        ChoiceBox.SelectedIndex = idx >= 0 ? idx : 0;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (_isChoiceMode)
        {
            if (ChoiceBox.SelectedItem is null) return;
            ResultText = ChoiceBox.SelectedItem.ToString()!;
        }
        else
        {
            // Blank input keeps the dialog open and refocuses the box; otherwise the text is saved
            // trimmed, so " x " becomes "x".
            if (string.IsNullOrWhiteSpace(InputBox.Text))
            {
                InputBox.Focus();
                return;
            }
            ResultText = InputBox.Text.Trim();
        }
        DialogResult = true;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
