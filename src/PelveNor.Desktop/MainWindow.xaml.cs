using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.ViewModels;

namespace PelveNor.Desktop;

/// <summary>
/// The library window. Everything it does goes through MainViewModel; the code here only turns
/// mouse, keyboard and drag gestures into the view model's calls and drives the preview overlay.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Drag data format for tiles dragged onto a library (the files go as FileDrop).</summary>
    private const string AssetDragFormat = "PelveNor.Assets";
    private const string LibraryDragFormat = "PelveNor.Library";

    private Point? _dragStart;
    /// <summary>A plain press inside a multi-selection, applied on release if no drag started.</summary>
    private AssetViewModel? _pendingPlainClick;
    private bool _libraryDragged;

    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel Vm => (MainViewModel)DataContext;

    // ─── Keyboard ───────────────────────────────────────────────────────────

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Preview.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Left: Preview.ShowPrevious(); e.Handled = true; break;
                case Key.Right: Preview.ShowNext(); e.Handled = true; break;
                case Key.Escape:
                case Key.Space: Preview.Hide(); e.Handled = true; break;
                case Key.F:
                    Vm.ToggleFavoriteCommand.Execute(Preview.CurrentAsset);
                    Preview.RefreshInfo();
                    e.Handled = true;
                    break;
            }
            return;
        }

        // Typing in a text box keeps its keys.
        if (Keyboard.FocusedElement is TextBox) return;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        if (ctrl && e.Key == Key.A) { Vm.SelectAll(); e.Handled = true; }
        else if (ctrl && e.Key == Key.G) { Vm.BulkCreateGroupCommand.Execute(null); e.Handled = true; }
        else if (ctrl && e.Key == Key.F) { SearchBox.Focus(); e.Handled = true; }
        else if (ctrl && e.Key == Key.Enter) { Vm.PlaceInPhotoshopCommand.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Delete) { Vm.DeleteSelectedAssetsCommand.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Space && Vm.SelectedAsset != null) { OpenPreview(Vm.SelectedAsset); e.Handled = true; }
        else if (e.Key == Key.Back && Vm.IsGroupViewMode) { Vm.CloseGroupCommand.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Escape)
        {
            // Escape first clears the selection, then leaves an open group.
            if (Vm.SelectedAssets.Count == 0 && Vm.IsGroupViewMode) Vm.CloseGroupCommand.Execute(null);
            else Vm.DeselectAll();
            e.Handled = true;
        }
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Vm.SearchCommand.Execute(null);
        e.Handled = true;
    }

    // ─── Preview ────────────────────────────────────────────────────────────

    private void OpenPreview(AssetViewModel asset)
    {
        Preview.Show(asset, Vm.Assets);
        Focus();
    }

    private void OnPreviewMenuClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is AssetViewModel asset) OpenPreview(asset);
    }

    // ─── Tiles: click, Ctrl/Shift selection, double-click, drag out ─────────

    private void OnAssetTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AssetViewModel asset) return;
        if (e.ClickCount == 2)
        {
            OpenPreview(asset);
            e.Handled = true;
            return;
        }
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // A press on a tile already in a multi-selection keeps the selection, so it can be dragged;
        // released without a drag, it selects just that tile.
        _pendingPlainClick = null;
        if (asset.IsSelected && !ctrl && !shift && Vm.SelectedAssets.Count > 1)
            _pendingPlainClick = asset;
        else
            Vm.SelectAsset(asset, ctrl, shift);
        _dragStart = e.GetPosition(this);
    }

    private void OnAssetTileRightMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The context menu acts on the selection, so a right-click outside it selects the tile.
        if ((sender as FrameworkElement)?.DataContext is AssetViewModel asset && !asset.IsSelected)
            Vm.SelectAsset(asset, ctrl: false, shift: false);
    }

    /// <summary>
    /// Dragging tiles out hands their files to Photoshop or Explorer (a video frame as its .mov);
    /// dropping them on a library adds them to it.
    /// </summary>
    private async void OnAssetTileMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(this) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragStart = null;
        if ((sender as FrameworkElement)?.DataContext is not AssetViewModel asset) return;

        var targets = asset.IsSelected ? Vm.SelectedAssets.ToList() : new List<AssetViewModel> { asset };
        var warnings = new List<string>();
        var resolved = await Vm.ResolveExportPathsAsync(targets, warnings, extractFullFramesForMov: false);
        if (warnings.Count > 0) Vm.StatusText = warnings[0];
        if (resolved.Count == 0) return;

        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, resolved.Select(r => r.ExportPath).ToArray());
        data.SetData(AssetDragFormat, true);
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy);
    }

    private void OnGridMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_pendingPlainClick != null && _dragStart != null)
            Vm.SelectAsset(_pendingPlainClick, ctrl: false, shift: false);
        _pendingPlainClick = null;
        _dragStart = null;
    }

    private void OnGroupTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && (sender as FrameworkElement)?.DataContext is AssetGroupViewModel group)
        {
            Vm.OpenGroupCommand.Execute(group);
            e.Handled = true;
        }
    }

    // ─── Libraries: click to filter, drag to reorder, drop tiles to add ─────

    private void OnLibraryMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _libraryDragged = false;
    }

    private void OnLibraryMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(this) - start;
        if (Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if ((sender as FrameworkElement)?.DataContext is not CollectionViewModel library) return;
        _dragStart = null;
        _libraryDragged = true;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(LibraryDragFormat, library), DragDropEffects.Move);
    }

    private void OnLibraryMouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragStart = null;
        if (_libraryDragged) return;
        if ((sender as FrameworkElement)?.DataContext is CollectionViewModel library)
            Vm.ToggleCollectionCommand.Execute(library);
    }

    private void OnLibraryDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(LibraryDragFormat) ? DragDropEffects.Move
            : e.Data.GetDataPresent(AssetDragFormat) ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>A library dropped on another lands before it; dropped on empty space, at the end.</summary>
    private async void OnLibraryDrop(object sender, DragEventArgs e)
    {
        var target = (e.OriginalSource as FrameworkElement)?.DataContext as CollectionViewModel;
        if (e.Data.GetData(LibraryDragFormat) is CollectionViewModel dragged)
            await Vm.ReorderLibraryAsync(dragged, target);
        else if (e.Data.GetDataPresent(AssetDragFormat) && target != null)
            Vm.AddSelectedAssetToCollectionCommand.Execute(target);
        e.Handled = true;
    }

    // ─── Menu items that are view actions ───────────────────────────────────

    private void OnSelectAllClick(object sender, RoutedEventArgs e) => Vm.SelectAll();
    private void OnSelectNoneClick(object sender, RoutedEventArgs e) => Vm.DeselectAll();
    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnGridColumnsClick(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is string s && int.TryParse(s, out var columns))
            Vm.GridColumns = columns;
    }

    /// <summary>Switches the UI language now and keeps it for the next start.</summary>
    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not string code) return;
        LocaleManager.Instance.SetLanguage(code);
        Vm.SaveLanguagePreference(code);
    }

    private void OnStarClick(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedAsset is not { } asset || (sender as FrameworkElement)?.Tag is not string s) return;
        var stars = int.Parse(s, CultureInfo.InvariantCulture);
        // Clicking the current rating again clears it.
        asset.Rating = asset.Rating == stars ? 0 : stars;
    }
}

/// <summary>
/// Text of a Strings key that follows a language switch: <c>{local:Loc AddFolder}</c> binds to
/// LocaleManager's indexer.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocaleManager.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}

/// <summary>
/// Carries the window's DataContext into context menus, which sit outside the visual tree and
/// would otherwise see only the tile they were opened on.
/// </summary>
public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));

    public object? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Freezable CreateInstanceCore() => new BindingProxy();
}

/// <summary>
/// Loads a thumbnail file fully into memory (OnLoad), so the file is not held open while the
/// thumbnail service rewrites it; a missing or broken file shows an empty tile.
/// </summary>
public sealed class ThumbnailPathConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>For the OR button of the tag match mode, the opposite of UseAndLogic.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>Visible when the value is set (not null, not an empty string); "Invert" flips it.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var present = value is string s ? s.Length > 0 : value != null;
        if (parameter as string == "Invert") present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>"★" when the rating reaches the star number given as parameter, else "☆".</summary>
public sealed class StarConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int rating && int.TryParse(parameter as string, out var star) && rating >= star ? "★" : "☆";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Swatch colour of a colour-filter name; Gray, Dark and Light get representative greys.</summary>
public sealed class ColorNameToBrushConverter : IValueConverter
{
    private static readonly Dictionary<string, string> Hex = new()
    {
        ["Red"] = "#F38BA8", ["Orange"] = "#FAB387", ["Yellow"] = "#F9E2AF", ["Green"] = "#A6E3A1",
        ["Cyan"] = "#89DCEB", ["Blue"] = "#89B4FA", ["Purple"] = "#CBA6F7", ["Pink"] = "#F5C2E7",
        ["Gray"] = "#9399B2", ["Dark"] = "#11111B", ["Light"] = "#F5F5F5",
    };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string name && Hex.TryGetValue(name, out var hex)
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))
            : Brushes.Transparent;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>The colour name's label in the current language (Strings "Color" + name).</summary>
public sealed class ColorNameToLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string name ? LocaleManager.Instance["Color" + name] : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
