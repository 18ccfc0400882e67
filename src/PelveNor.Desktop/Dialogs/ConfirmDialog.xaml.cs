using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PelveNor.Desktop.Dialogs;

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Accent colours for the icon and the primary button; each must be a string ColorConverter can
    /// parse, or construction throws.
    /// </summary>
    private const string CatBlue = "#89B4FA";
    private const string CatYellow = "#F9E2AF";
    private const string CatRed = "#F38BA8";

    private const string GlyphQuestion = "?";
    /// <summary>
    /// U+FE0E asks for the text form of the glyph, so it takes the icon's foreground colour instead
    /// of an emoji rendering.
    /// </summary>
    private const string GlyphWarning = "⚠\uFE0E";
    private const string GlyphInfo = "ℹ\uFE0E";
    private const string GlyphError = "✕";

    /// <summary>
    /// Only the confirm button sets this true; closing with the title-bar button leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>Index of the button the user clicked. 0 = confirm/primary, -1 = cancel/close.</summary>
    public int ChoiceIndex { get; private set; } = -1;

    /// <summary>
    /// Buttons are added in order, so cancel, when shown, sits left of confirm.
    /// </summary>
    private ConfirmDialog(string title, string message, string icon, string iconColor,
        string confirmText, string cancelText, bool showCancel, string confirmColor)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        IconText.Text = icon;
        var iconBrushColor = (Color)ColorConverter.ConvertFromString(iconColor);
        IconText.Foreground = new SolidColorBrush(iconBrushColor);
        // Alpha 38 of 255 (about 15%) tints the icon circle with the accent colour behind the
        // opaque glyph.
        IconCircle.Background = new SolidColorBrush(Color.FromArgb(38, iconBrushColor.R, iconBrushColor.G, iconBrushColor.B));

        if (showCancel)
        {
            AddButton(cancelText, "#313244", "#CDD6F4", false, () => { Confirmed = false; ChoiceIndex = -1; Close(); });
        }
        AddButton(confirmText, confirmColor, "#1E1E2E", true, () => { Confirmed = true; ChoiceIndex = 0; Close(); });
    }

    /// <summary>
    /// Multi-choice dialog: each tuple is (label, bgColor). Buttons with a color other than the neutral one are styled bold.
    /// The index of the clicked button is stored in <see cref="ChoiceIndex"/>; it stays -1 if the user closes the dialog.
    /// </summary>
    private ConfirmDialog(string title, string message, string icon, string iconColor, (string Text, string Color)[] buttons)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        IconText.Text = icon;
        var iconBrushColor = (Color)ColorConverter.ConvertFromString(iconColor);
        IconText.Foreground = new SolidColorBrush(iconBrushColor);
        IconCircle.Background = new SolidColorBrush(Color.FromArgb(38, iconBrushColor.R, iconBrushColor.G, iconBrushColor.B));

        for (var i = 0; i < buttons.Length; i++)
        {
            // Copied per iteration so each click handler captures its own index.
            var idx = i;
            var (text, col) = buttons[i];
            // "#313244" is the neutral colour; any other colour makes the button bold with dark
            // text.
            var isPrimary = col != "#313244";
            AddButton(text, col, isPrimary ? "#1E1E2E" : "#CDD6F4", isPrimary, () =>
            {
                ChoiceIndex = idx;
                // Index 0 counts as not confirmed here, unlike the two-button form where 0 means
                // confirm.
                Confirmed = idx > 0;
                Close();
            });
        }
    }

    /// <summary>
    /// Buttons are appended left to right; the right margin of 8 spaces them.
    /// </summary>
    private void AddButton(string text, string bgColor, string fgColor, bool bold, Action onClick)
    {
        var btn = new System.Windows.Controls.Button
        {
            Content = text,
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor)),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fgColor)),
            BorderThickness = new Thickness(0),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        btn.Click += (_, _) => onClick();
        ButtonPanel.Children.Add(btn);
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) { DragMove(); }
    /// <summary>
    /// The title-bar close resets both results, so callers see cancel (-1 / false).
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) { Confirmed = false; ChoiceIndex = -1; Close(); }

    /// <summary>
    /// Show a confirmation dialog. Returns true if the user clicked the confirm button.
    /// </summary>
    public static bool Ask(Window? owner, string title, string message, string confirmText = "Yes", string cancelText = "No")
    {
        var dlg = new ConfirmDialog(title, message, GlyphQuestion, CatBlue, confirmText, cancelText, true, CatBlue)
            { Owner = owner };
        // ShowDialog blocks until a handler calls Close, so the result is read after.
        dlg.ShowDialog();
        return dlg.Confirmed;
    }

    /// <summary>
    /// Show a destructive confirmation dialog (red accent). Returns true if user clicked the danger button.
    /// </summary>
    public static bool AskDanger(Window? owner, string title, string message, string confirmText = "Delete", string cancelText = "Cancel")
    {
        var dlg = new ConfirmDialog(title, message, GlyphWarning, CatRed, confirmText, cancelText, true, CatRed)
            { Owner = owner };
        dlg.ShowDialog();
        return dlg.Confirmed;
    }

    /// <summary>
    /// Show a dialog with custom buttons. Returns the index of the clicked button, or -1 on cancel.
    /// </summary>
    public static int AskChoice(Window? owner, string title, string message, string icon, params (string Text, string Color)[] buttons)
    {
        // An empty button array leaves only the title-bar close, which returns -1.
        var dlg = new ConfirmDialog(title, message, icon, CatBlue, buttons) { Owner = owner };
        dlg.ShowDialog();
        return dlg.ChoiceIndex;
    }

    /// <summary>
    /// Show an informational dialog (blue).
    /// </summary>
    public static void Info(Window? owner, string title, string message)
    {
        // The cancel text is unused because showCancel is false, leaving a single OK button.
        new ConfirmDialog(title, message, GlyphInfo, CatBlue, "OK", "", false, CatBlue)
            { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Show a warning dialog (yellow).
    /// </summary>
    public static void Warn(Window? owner, string title, string message)
    {
        new ConfirmDialog(title, message, GlyphWarning, CatYellow, "OK", "", false, CatYellow)
            { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Show an error dialog (red).
    /// </summary>
    public static void Error(Window? owner, string title, string message)
    {
        new ConfirmDialog(title, message, GlyphError, CatRed, "OK", "", false, CatRed)
            { Owner = owner }.ShowDialog();
    }
}
