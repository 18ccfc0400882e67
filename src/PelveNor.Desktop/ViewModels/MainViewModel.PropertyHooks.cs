/*
 * Reacts to changes of the view model's observable properties. Filter and rating changes rebuild
 * the active filter chips and rerun the search, while grid, Photoshop, CLIP model and thumbnail
 * settings are written to the settings store and saved at once. Edits to the search box go through
 * a debounced search. SearchAsync records the query it ran before delegating to SearchCoreAsync
 * along with the current similar-asset name.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic.FileIO;
using PelveNor.Core.Data;
using PelveNor.Core.Models;
using PelveNor.Desktop.Locale;
namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds the query text of the last search actually run; each change also notifies
    /// IsActiveSearchOutdated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActiveSearchOutdated))]
    private string? _searchedQuery;

    /// <summary>
    /// Each change re-notifies CanSearch and makes SearchCommand re-evaluate whether it can
    /// execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSearch))]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private bool _canStepBackToSearchedQuery;

    /// <summary>
    /// Typing into the search box implicitly leaves similar-mode - back
    /// to a normal (AND/OR-tag/star/color) search.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        if (IsSimilarSearch)
        {
            // SearchAsync passes SimilarToAssetName into the core search, so clearing it here
            // turns the next search back into a normal one.
            SimilarToAssetName = null;
        }
        SearchWithDebounceAsync();
    }

    partial void OnSelectedAssetChanged(AssetViewModel? oldValue, AssetViewModel? newValue)
    {
        if (oldValue is not null)
        {
            // Detaching the old asset stops its later edits from reaching this view model after
            // deselection, and keeps handlers from stacking up when an asset is reselected.
            oldValue.PropertyChanged -= OnAssetPropertyChanged;
        }
        if (newValue is not null)
        {
            newValue.PropertyChanged += OnAssetPropertyChanged;
        }
    }

    partial void OnUseAndLogicChanged(bool value)
    {
        // With zero or one selected tag, AND and OR give the same result, so a new search is
        // skipped.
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
        // Keeps MinRating <= MaxRating. For example, raising the minimum to 4 while the maximum is
        // 3 sets the maximum to 4, and that setter's own hook also rebuilds chips and searches.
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
        // The AI toggle only changes how query text is searched, so a blank query needs no new
        // search.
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
        // Unloads the current tagger so its next use loads the newly chosen model.
        _clipTaggerService.Unload();
        StatusText = _clipModelManager.ModelsExist ? Strings.StatusClipModelSwitched : Strings.StatusClipModelNeedsDownload;
    }

    partial void OnThumbnailBackgroundModeChanged(string value)
    {
        _settings.Set("ThumbnailBackground", value);
        _settings.Save();
    }


    [RelayCommand]
    private Task SearchAsync()
    {
        // Storing the query that was run lets IsActiveSearchOutdated compare it with later edits.
        SearchedQuery = SearchQuery;
        CanStepBackToSearchedQuery = false;
        return SearchCoreAsync(similarToAssetName: SimilarToAssetName);
    }
}
