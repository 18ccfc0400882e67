using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Picks a tag colour from a swatch palette or a typed hex value. ShowDialog returns true only
/// with a valid colour, given in SelectedColor as "#RRGGBB".
/// </summary>
public partial class ColorPickerDialog : Window
{
    // The tag palette of CreateTagDialog first, then darker and neutral shades.
    private static readonly string[] PaletteColors =
    [
        .. CreateTagDialog.PaletteColors,
        "#D20F39", "#FE640B", "#DF8E1D", "#40A02B", "#179299", "#1E66F5",
        "#7287FD", "#8839EF", "#EA76CB", "#585B70", "#FFFFFF", "#11111B"
    ];

    public string? SelectedColor { get; private set; }

    public ColorPickerDialog(string? initialHex)
    {
        InitializeComponent();
        Title = Strings.SelectColor;
        TitleText.Text = Strings.SelectColor;
        HexLabel.Text = Strings.Hex;
        OkBtn.Content = Strings.OK;
        CancelBtn.Content = Strings.Cancel;

        foreach (var hex in PaletteColors)
        {
            var swatch = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                Tag = hex
            };
            swatch.MouseLeftButtonUp += (_, _) => HexBox.Text = hex;
            Palette.Children.Add(swatch);
        }

        // The text box drives the preview, so setting it also shows the starting colour.
        HexBox.Text = initialHex ?? "";
        HexBox.Focus();
    }

    /// <summary>"#RRGGBB" for a valid colour ("89b4fa", "#89B4FA", "#FF89B4FA" all give
    /// "#89B4FA"); null otherwise. Alpha is dropped because tag colours are opaque.</summary>
    private static string? Normalize(string? text)
    {
        var value = text?.Trim() ?? "";
        if (value.Length == 0) return null;
        if (!value.StartsWith('#')) value = "#" + value;
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(value);
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return null;
        }
    }

    private void OnHexChanged(object sender, TextChangedEventArgs e)
    {
        var hex = Normalize(HexBox.Text);
        Preview.Background = hex != null
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))
            : Brushes.Transparent;
        OkBtn.IsEnabled = hex != null;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        SelectedColor = Normalize(HexBox.Text);
        if (SelectedColor == null) return;
        DialogResult = true;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
