using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic.FileIO;
using PelveNor.Core.Data;
using PelveNor.Core.Enums;
using PelveNor.Core.Models;
using PelveNor.Desktop.Converters;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Themes;
using PelveNor.Desktop.Utilities;
using PelveNor.Desktop.Views;
namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSimilarSearch))]
    private string? _similarToAssetName;

    [ObservableProperty]
    private bool _isTagging;

    [ObservableProperty]
    private int _taggingProcessed;

    [ObservableProperty]
    private int _taggingTotal;

    [ObservableProperty]
    private string _taggingProgressText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionCountText))]
    private int _selectedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseAiSearch))]
    private bool _isLicensed;

    [ObservableProperty]
    private bool _isPhotoshopConnected;

    [ObservableProperty]
    private string _licenseTierText;

    [ObservableProperty]
    private string _trialWarningText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSearch), nameof(WasInterrupted))]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private string _searchQuery = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActiveSearchOutdated))]
    private string? _searchedQuery;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSearch))]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private bool _canStepBackToSearchedQuery;

    [ObservableProperty]
    private bool _useAndLogic = true;

    [ObservableProperty]
    private int _gridColumns = 8;

    [ObservableProperty]
    private int _minRating;

    [ObservableProperty]
    private int _maxRating = 5;

    [ObservableProperty]
    private bool _filterFavorites;

    [ObservableProperty]
    private BlendMode? _selectedBlendModeFilter;

    /// <summary>
    /// Dominant-color filter - a hue NAME rather than a BlendMode-style
    /// enum. Null = no color filter (as opposed to "white" etc., meaning
    /// pictures whose dominant color is that hue).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsColorFilterActive))]
    private string _selectedColorFilter;

    [ObservableProperty]
    private bool _filterUntagged;

    [ObservableProperty]
    private bool _filterNoCollection;

    [ObservableProperty]
    private bool _aiSearchEnabled;

    [ObservableProperty]
    private bool _photoshopPlaceLinked;

    [ObservableProperty]
    private string _clipModelId = "";

    [ObservableProperty]
    private string _thumbnailBackgroundMode = "Default";

    /// <summary>
    /// Typing into the search box implicitly leaves similar-mode - back
    /// to a normal (AND/OR-tag/star/color) search.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        if (IsSimilarSearch)
        {
            SimilarToAssetName = null;
        }
        SearchWithDebounceAsync();
    }

    partial void OnSelectedAssetChanged(AssetViewModel? oldValue, AssetViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnAssetPropertyChanged;
        }
        if (newValue is not null)
        {
            newValue.PropertyChanged += OnAssetPropertyChanged;
        }
    }

    partial void OnUseAndLogicChanged(bool value)
    {
        if (SelectedTags.Count > 1)
        {
            SearchAsync();
        }
    }

    partial void OnGridColumnsChanged(int value)
    {
        _settings.Set("GridColumns", value);
        _settings.Save();
    }

    partial void OnTagSearchChanged(string value) => RefreshFilteredTags();

    partial void OnLibrarySearchChanged(string value) => RefreshFilteredCollections();

    partial void OnMinRatingChanged(int value)
    {
        if (value > MaxRating)
        {
            MaxRating = value;
        }
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnMaxRatingChanged(int value)
    {
        if (value < MinRating)
        {
            MinRating = value;
        }
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnSelectedBlendModeFilterChanged(BlendMode? value)
    {
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnFilterFavoritesChanged(bool value)
    {
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnSelectedColorFilterChanged(string value)
    {
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnFilterUntaggedChanged(bool value)
    {
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnFilterNoCollectionChanged(bool value)
    {
        RebuildActiveFilterChips();
        SearchAsync();
    }

    partial void OnAiSearchEnabledChanged(bool value)
    {
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            SearchAsync();
        }
    }

    partial void OnPhotoshopPlaceLinkedChanged(bool value)
    {
        _settings.Set("PhotoshopPlaceLinked", value);
        _settings.Save();
    }

    partial void OnClipModelIdChanged(string value)
    {
        _settings.Set("ClipModel", value);
        _settings.Save();
        _clipTaggerService.Unload();
        StatusText = _clipModelManager.ModelsExist ? Strings.StatusClipModelSwitched : Strings.StatusClipModelNeedsDownload;
    }

    partial void OnThumbnailBackgroundModeChanged(string value)
    {
        _settings.Set("ThumbnailBackground", value);
        _settings.Save();
    }

    [RelayCommand]
    private async Task BulkAddTagAsync()
    {
        var tags = TagNameParser.Parse(BulkEditText);
        if (tags.Count == 0)
        {
            return;
        }

        await _tagService.AssignTagsAsync([.. SelectedAssets.Select(vm => vm.Model)], tags);
        await SearchAsync();
        StatusText = string.Format(Strings.StatusTagsAdded, tags.Count, SelectedCount);
    }

    [RelayCommand]
    private async Task BulkRemoveTagAsync()
    {
        var tags = TagNameParser.Parse(BulkEditText);
        if (tags.Count == 0)
        {
            return;
        }

        await _tagService.RemoveTagsAsync([.. SelectedAssets.Select(vm => vm.Model)], tags);
        await SearchAsync();
        StatusText = string.Format(Strings.StatusTagsRemoved, tags.Count, SelectedCount);
    }

    [RelayCommand]
    private async Task BulkAddToCollectionAsync(CollectionViewModel? collection)
    {
        if (collection is null || SelectedAssets.Count == 0)
        {
            return;
        }

        await _collectionService.AddAssetsToCollectionAsync(collection.Model, [.. SelectedAssets.Select(vm => vm.Model)]);
        StatusText = string.Format(Strings.StatusAddedToCollection, collection.Name);
        CollectionsChanged?.Invoke();
        if (!collection.IsExpanded)
        {
            collection.LatestAssetPaths = await _collectionService.GetCollectionLatestAssetPathsAsync(collection.Id, TagFilterMode);
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedAssetsAsync()
    {
        var selected = SelectedAssets.ToList();
        var result = MessageBox.Show(
            string.Format(Strings.DeleteAssetsConfirm, selected.Count),
            Strings.ConfirmDeleteTitle,
            MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK)
        {
            return;
        }

        foreach (var vm in selected)
        {
            var model = vm.Model;
            if (File.Exists(model.FilePath))
            {
                FileSystem.DeleteFile(model.FilePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            await _assetService.DeleteAsync(model.Id);
        }

        await SearchAsync();
        StatusText = string.Format(Strings.StatusBulkAssetsDeleted, selected.Count);
    }

    [RelayCommand]
    private async Task BulkRemoveFromCollectionAsync(CollectionViewModel? collection)
    {
        if (collection is null || SelectedAssets.Count == 0)
        {
            return;
        }

        await _collectionService.RemoveAssetsFromCollectionAsync(collection.Id, [.. SelectedAssets.Select(vm => vm.Model.Id)]);
        StatusText = string.Format(Strings.StatusRemovedFromCollection, SelectedCount, collection.Name);
        CollectionsChanged?.Invoke();
        await SearchAsync();
    }

    [RelayCommand]
    private async Task BulkSetBlendModeAsync(BlendMode blendMode)
    {
        if (SelectedAssets.Count == 0)
        {
            return;
        }

        await _assetService.UpdateBlendModeAsync([.. SelectedAssets.Select(vm => vm.Model.Id)], blendMode);

        foreach (var vm in SelectedAssets)
        {
            vm.BlendMode = blendMode;
        }
        StatusText = string.Format(Strings.StatusBlendModeSet, SelectedCount, blendMode);
    }

    [RelayCommand]
    private async Task CreateCollectionAsync()
    {
        if (string.IsNullOrWhiteSpace(NewCollectionName))
        {
            return;
        }

        var name = NewCollectionName.Trim();
        await _collectionService.CreateAsync(name);
        NewCollectionName = null;
        StatusText = string.Format(Strings.StatusCollectionCreated, name);
        RefreshCollections();
    }

    [RelayCommand]
    private void ToggleCollection(CollectionViewModel collection)
    {
        if (collection.IsExpanded)
        {
            collection.LatestAssetPaths = [];
        }
        collection.IsExpanded = !collection.IsExpanded;
    }

    [RelayCommand]
    private async Task AddSelectedAssetToCollectionAsync(CollectionViewModel? collection)
    {
        var target = _selectedAsset;
        if (target is null || collection is null)
        {
            return;
        }

        await _collectionService.AddAssetsToCollectionAsync(collection.Model, [target.Model]);
        StatusText = string.Format(Strings.StatusAddedSelectedToCollection, target.FileName, collection.Name);
        CollectionsChanged?.Invoke();
        if (!collection.IsExpanded)
        {
            collection.LatestAssetPaths = await _collectionService.GetCollectionLatestAssetPathsAsync(collection.Id, TagFilterMode);
        }
    }

    [RelayCommand]
    private void OpenFileLocation()
    {
        var target = _selectedAsset;
        if (target is null || !File.Exists(target.FilePath))
        {
            return;
        }

        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{target.FilePath}\"");
    }

    [RelayCommand]
    private void CopyFilePath()
    {
        var target = _selectedAsset;
        if (target is null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(target.FilePath);
            StatusText = string.Format(Strings.StatusPathCopied, Path.GetFileName(target.FilePath));
        }
        catch
        {
            // Another process holds the clipboard - not worth surfacing.
        }
    }

    [RelayCommand]
    private void SetPhotoshopEmbedded()
    {
        var target = _selectedAsset;
        if (target is null || target.IsPsb)
        {
            return;
        }

        target.IsPhotoshopLinked = false;
        StatusText = Strings.PhotoshopSettingSaved;
    }

    [RelayCommand]
    private void SetPhotoshopLinked()
    {
        var target = _selectedAsset;
        if (target is null)
        {
            return;
        }

        target.IsPhotoshopLinked = true;
        StatusText = Strings.PhotoshopSettingSaved;
    }

    [RelayCommand]
    private void SetClipModelB32() => ClipModelId = ClipModelIds.B32;

    [RelayCommand]
    private void SetClipModelB16() => ClipModelId = ClipModelIds.B16;

    [RelayCommand]
    private Task SearchAsync() => SearchAsync(sidebarOverlayOpen: false);

    private Task SearchAsync(bool sidebarOverlayOpen)
    {
        _searchedQuery = SearchQuery;
        CanStepBackToSearchedQuery = false;
        return SearchCoreAsync(sidebarOverlayOpen, similarToAssetName: null);
    }
}
