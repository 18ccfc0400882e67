using CommunityToolkit.Mvvm.Input;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.ViewModels;

// Small actions the window offers directly: the thumbnail background swatch, favourite and
// rating.
public partial class MainViewModel
{
    /// <summary>
    /// The status-bar swatch cycles Black → App → White → Checker (PatchNotes 1.0.2); the hook
    /// persists the choice.
    /// </summary>
    [RelayCommand]
    private void CycleThumbnailBackground() => ThumbnailBackgroundMode = ThumbnailBackgroundMode switch
    {
        "Black" => "App",
        "App" => "White",
        "White" => "Checker",
        _ => "Black"
    };

    /// <summary>
    /// Flips the favourite of the given asset (the focused one when none is given). Only the
    /// focused asset's edits are saved by its PropertyChanged hook, so any other asset, e.g. one
    /// shown in the preview after paging, is saved here.
    /// </summary>
    [RelayCommand]
    private void ToggleFavorite(AssetViewModel? asset)
    {
        asset ??= SelectedAsset;
        if (asset == null) return;
        asset.IsFavorited = !asset.IsFavorited;
        if (!ReferenceEquals(asset, SelectedAsset))
            _ = SaveAssetWithDebounceAsync(asset);
    }

    /// <summary>Sets the rating (the menu passes "0".."5") on the selection, or the focused asset.</summary>
    [RelayCommand]
    private async Task SetRatingAsync(string? stars)
    {
        if (!int.TryParse(stars, out var rating) || rating < 0 || rating > 5) return;
        var targets = SelectedAssets.Count > 0
            ? SelectedAssets.ToList()
            : SelectedAsset is null ? new List<AssetViewModel>() : new List<AssetViewModel> { SelectedAsset };
        if (targets.Count == 0) return;

        foreach (var asset in targets)
        {
            asset.Rating = rating;
            await _libraryService.UpdateAssetAsync(asset.Id, rating: rating);
        }
        StatusText = Strings.StatusRatingSet;
    }
}
