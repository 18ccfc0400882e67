/*
 * A full-window preview of one asset at a time from a collection the caller passes in, with
 * wrap-around previous and next navigation and an info panel. Show stores the collection and a
 * starting index, then DisplayAsset loads the image and fills every info field from that index.
 * Navigation and RefreshInfo read the stored collection and index, so they do nothing until Show
 * runs. Hide drops the collection, which turns them back into no-ops. If the original image will
 * not decode, the thumbnail is shown in its place.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelveNor.Desktop.ViewModels;

namespace PelveNor.Desktop.Controls;

public partial class PreviewOverlay : UserControl
{
    private ObservableCollection<AssetViewModel>? _assets;
    /// <summary>
    /// Index into _assets; CurrentAsset and DisplayAsset both recheck the bounds because the
    /// collection can change while the overlay is open.
    /// </summary>
    private int _currentIndex;

    public bool IsOpen => Visibility == Visibility.Visible;
    public AssetViewModel? CurrentAsset => _assets != null && _currentIndex >= 0 && _currentIndex < _assets.Count
        ? _assets[_currentIndex]
        : null;

    public PreviewOverlay()
    {
        InitializeComponent();
    }

    public void Show(AssetViewModel asset, ObservableCollection<AssetViewModel> assets)
    {
        _assets = assets;
        // IndexOf gives -1 for an asset not in the list, so the preview starts at the first item;
        // for an empty list DisplayAsset then returns without drawing.
        _currentIndex = assets.IndexOf(asset);
        if (_currentIndex < 0) _currentIndex = 0;

        Visibility = Visibility.Visible;
        DisplayAsset();
    }

    public void Hide()
    {
        Visibility = Visibility.Collapsed;
        // Clearing the image and the collection reference stops ShowNext, ShowPrevious and
        // RefreshInfo from doing anything until the next Show.
        PreviewImage.Source = null;
        _assets = null;
    }

    public void ShowPrevious()
    {
        if (_assets == null || _assets.Count == 0) return;
        // Adding Count before the modulo keeps the result non-negative: at index 0 of 4 items, (0
        // - 1 + 4) % 4 = 3, the last item.
        _currentIndex = (_currentIndex - 1 + _assets.Count) % _assets.Count;
        DisplayAsset();
    }

    public void ShowNext()
    {
        if (_assets == null || _assets.Count == 0) return;
        _currentIndex = (_currentIndex + 1) % _assets.Count;
        DisplayAsset();
    }

    /// <summary>
    /// Updates only the rating and heart, without reloading the image, after the shown asset's
    /// rating or favorite state changes.
    /// </summary>
    public void RefreshInfo()
    {
        if (_assets == null || _currentIndex < 0 || _currentIndex >= _assets.Count) return;
        var asset = _assets[_currentIndex];
        // Rating must lie in 0..5, or a string count goes negative and throws; a rating of 3 gives
        // ★★★☆☆.
        InfoRating.Text = new string('★', asset.Rating) + new string('☆', 5 - asset.Rating);
        FavHeart.Text = asset.IsFavorited ? "♥" : "♡";
        FavHeart.Foreground = asset.IsFavorited
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F38BA8")!)
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#585B70")!);
    }

    private void DisplayAsset()
    {
        if (_assets == null || _currentIndex < 0 || _currentIndex >= _assets.Count) return;
        var asset = _assets[_currentIndex];

        // Load image
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(asset.FilePath, UriKind.Absolute);
            // OnLoad decodes the whole file during EndInit, so the file is not held open
            // afterwards, and Freeze makes the bitmap read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            PreviewImage.Source = bitmap;
        }
        catch
        {
            // A relative FilePath makes the Uri constructor throw and also lands here.
            PreviewImage.Source = LoadThumbnail(asset.ThumbnailPath);
        }

        // Update info
        InfoFileName.Text = asset.FileName;
        InfoDimensions.Text = asset.DimensionsText;
        InfoBlendMode.Text = asset.BlendModeText;
        InfoRating.Text = new string('★', asset.Rating) + new string('☆', 5 - asset.Rating);
        // The position shown is 1-based: index 2 of 10 displays "3 / 10".
        InfoPosition.Text = $"{_currentIndex + 1} / {_assets.Count}";
        FavHeart.Text = asset.IsFavorited ? "♥" : "♡";
        FavHeart.Foreground = asset.IsFavorited
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F38BA8")!)
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#585B70")!);

        // Show/hide nav arrows
        PrevArrow.Visibility = _assets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // With one asset, both arrows would wrap back to the same item, so they are hidden.
        NextArrow.Visibility = _assets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The fallback when WPF cannot open the original (PSD, EXR, a moved file). A missing or
    /// corrupt thumbnail gives an empty preview instead of an exception from the catch block.
    /// </summary>
    private static BitmapImage? LoadThumbnail(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // WPF's decoders fail with many exception types (IO, format, COM); any of them only
            // means there is nothing to show.
            return null;
        }
    }

    private void OnBackdropClick(object sender, MouseButtonEventArgs e)
    {
        Hide();
    }

    private void OnImageClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Don't close when clicking on the image
    }

    private void OnPrevClick(object sender, RoutedEventArgs e) => ShowPrevious();
    private void OnNextClick(object sender, RoutedEventArgs e) => ShowNext();
}
