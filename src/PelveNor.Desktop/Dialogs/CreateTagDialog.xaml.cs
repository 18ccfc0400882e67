/*
 * Collects a tag name, a category and an optional hex color in a modal window. A color can come
 * from a palette swatch, from hex typed into the color box, or from a separate picker dialog. Each
 * of these paths writes _selectedColor and refreshes the preview. Create copies the inputs into
 * the public properties and sets DialogResult, so callers should read TagName, TagColor and
 * TagCategory only when ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveNor.Core.Models;

namespace PelveNor.Desktop.Dialogs;

public partial class CreateTagDialog : Window
{
    /// <summary>
    /// Each entry becomes one swatch, laid out in this order by BuildPalette.
    /// </summary>
    internal static readonly string[] PaletteColors =
    [
        "#F38BA8", "#FAB387", "#F9E2AF", "#A6E3A1", "#94E2D5", "#89B4FA",
        "#B4BEFE", "#CBA6F7", "#F5C2E7", "#EBA0AC",
        "#74C7EC", "#A6ADC8"
    ];

    /// <summary>
    /// Stays null until a swatch is clicked, valid hex is typed or the picker returns a color; a
    /// null or blank value becomes a null TagColor.
    /// </summary>
    private string? _selectedColor;

    /// <summary>Tag name entered by user.</summary>
    public string TagName { get; private set; } = string.Empty;

    /// <summary>Hex color, or null for auto-random.</summary>
    public string? TagColor { get; private set; }

    /// <summary>Selected tag category.</summary>
    public TagCategory TagCategory { get; private set; } = TagCategory.Type;

    public CreateTagDialog()
    {
        InitializeComponent();
        BuildPalette();
        TagNameBox.Focus();
    }

    private void BuildPalette()
    {
        foreach (var hex in PaletteColors)
        {
            // The hex string is kept in Tag so the click handler can read the color back straight
            // from the clicked swatch.
            var swatch = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                Tag = hex
            };
            swatch.MouseLeftButtonUp += OnSwatchClick;
            ColorPalette.Children.Add(swatch);
        }
    }

    private void OnSwatchClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border swatch) return;

        // Clear all borders first
        foreach (var child in ColorPalette.Children)
        {
            if (child is Border b) b.BorderBrush = Brushes.Transparent;
        }

        // Highlight selected
        swatch.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CDD6F4"));

        // Setting ColorBox.Text below also raises OnColorTextChanged, which stores the same valid
        // hex again.
        _selectedColor = swatch.Tag as string;
        ColorBox.Text = _selectedColor ?? "";
        UpdatePreview(_selectedColor);
    }

    private void OnColorTextChanged(object sender, TextChangedEventArgs e)
    {
        var text = ColorBox.Text.Trim();
        // Accepts "#RRGGBB" or "#RGB" of hex digits only; other text keeps the previous selection.
        if (text.StartsWith("#") && (text.Length == 7 || text.Length == 4) && text.Skip(1).All(Uri.IsHexDigit))
        {
            _selectedColor = text;
            UpdatePreview(text);
        }
    }

    /// <summary>
    /// Shows neutral gray when there is no color, and also when ConvertFromString throws on text it
    /// cannot parse, such as a malformed picker result.
    /// </summary>
    private void UpdatePreview(string? hex)
    {
        try
        {
            if (!string.IsNullOrEmpty(hex))
                ColorPreview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            else
                ColorPreview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#585B70"));
        }
        catch
        {
            ColorPreview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#585B70"));
        }
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name keeps the dialog open and returns focus to the name box.
        if (string.IsNullOrWhiteSpace(TagNameBox.Text))
        {
            TagNameBox.Focus();
            return;
        }

        TagName = TagNameBox.Text.Trim();
        // Assumes an item is selected and its Tag holds a TagCategory; the XAML preselects
        // Type.
        TagCategory = (TagCategory)((ComboBoxItem)CategoryBox.SelectedItem).Tag;
        // A blank or whitespace-only selection is stored as null, which asks for an automatic
        // color.
        TagColor = string.IsNullOrWhiteSpace(_selectedColor) ? null : _selectedColor;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnPickColorClick(object sender, RoutedEventArgs e)
    {
        var dlg = new ColorPickerDialog(_selectedColor) { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedColor))
        {
            // The palette borders are cleared afterwards, because a picked color may not match any
            // swatch.
            _selectedColor = dlg.SelectedColor;
            ColorBox.Text = _selectedColor;
            UpdatePreview(_selectedColor);
            // Clear palette selection since this is custom
            foreach (var child in ColorPalette.Children)
            {
                if (child is Border b) b.BorderBrush = Brushes.Transparent;
            }
        }
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) { DragMove(); }
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    private void OnCancelClick(object sender, RoutedEventArgs e) { DialogResult = false; }
}
