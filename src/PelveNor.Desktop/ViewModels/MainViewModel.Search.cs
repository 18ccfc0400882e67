using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelveNor.Core.Models;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.ViewModels;

// Running a search with every filter, AI and similar search, the open group, and the filter
// chips.
public partial class MainViewModel
{
    /// <summary>The AI ranking keeps this many hits, the same cut as SearchByTextAsync's default.</summary>
    private const int AiSearchMaxResults = 50;

    /// <summary>Groups with at least one member among the last search's hits; only they get a tile.</summary>
    private HashSet<int> _groupIdsInResults = new();

    /// <summary>The asset SimilarToAssetName names; the name is for display, the id for the search.</summary>
    private int? _similarToAssetId;

    /// <summary>Set while ClearFilters resets many filters, so their hooks don't search each time.</summary>
    private bool _resettingFilters;

    /// <summary>The group opened in the grid (its members in order), or null for the library.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGroupViewMode))]
    private AssetGroupViewModel? _selectedGroup;

    public bool IsGroupViewMode => SelectedGroup != null;

    /// <summary>The query typed differs from the one the grid shows results for.</summary>
    public bool IsActiveSearchOutdated => SearchedQuery != SearchQuery;

    /// <summary>Running Search would change something: a new query, or a step back to the last one.</summary>
    public bool CanSearch => IsActiveSearchOutdated || CanStepBackToSearchedQuery;

    /// <summary>The colour filter's choices, the names LibraryService's hue bands use.</summary>
    public IReadOnlyList<string> ColorFilterNames { get; } =
        ["Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "Gray", "Dark", "Light"];

    partial void OnSelectedGroupChanged(AssetGroupViewModel? value) => _ = SearchAsync();

    partial void OnSearchedQueryChanged(string? value) => OnPropertyChanged(nameof(CanSearch));

    partial void OnSimilarToAssetNameChanged(string? value)
    {
        if (value == null) _similarToAssetId = null;
        RebuildActiveFilterChips();
    }

    /// <summary>
    /// Runs SearchAssetsAsync with every filter and shows the result. A newer search cancels this
    /// one: its results are dropped at the next check, so a slow search never overwrites a newer
    /// one. Selection and focus carry over to the new tiles by asset id.
    /// </summary>
    private async Task SearchCoreAsync(string? similarToAssetName)
    {
        if (_resettingFilters) return;

        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var ct = cts.Token;

        BeginBusy();
        try
        {
            var query = SearchQuery.Trim();
            int? similarId = similarToAssetName != null ? _similarToAssetId : null;
            // Without a licence or the CLIP models the typed text is searched as plain text.
            bool useAi = similarId == null && AiSearchEnabled && CanUseAiSearch && query.Length > 0;
            var color = ColorFilterRange(SelectedColorFilter);

            // Every filter but the text; AI search runs it once with the text and once without.
            Task<List<Asset>> SearchWith(string? text) => _libraryService.SearchAssetsAsync(
                query: text,
                tagIds: SelectedTags.Select(t => t.Id).ToList(),
                andLogic: UseAndLogic,
                collectionIds: SelectedCollections.Select(c => c.Id).ToList(),
                minRating: MinRating > 0 ? MinRating : null,
                maxRating: MaxRating < 5 ? MaxRating : null,
                blendModeFilter: SelectedBlendModeFilter,
                isFavorited: FilterFavorites ? true : null,
                minHue: color.MinHue,
                maxHue: color.MaxHue,
                maxBrightness: color.MaxBrightness,
                minBrightness: color.MinBrightness,
                grayOnly: color.GrayOnly ? true : null,
                untagged: FilterUntagged ? true : null,
                noCollection: FilterNoCollection ? true : null);
            var results = await SearchWith(useAi || similarId != null ? null : query);
            // Keyword matches still rank on top of the meaning matches (PatchNotes 1.1.0).
            var keywordMatches = useAi ? await SearchWith(query) : new List<Asset>();
            ct.ThrowIfCancellationRequested();

            // The CLIP text encoder runs synchronously inside these calls, so they go to the
            // thread pool to keep the window responsive.
            List<(int AssetId, float Score)>? ranked = null;
            if (similarId != null)
                ranked = await Task.Run(() => _embeddingSearch.FindSimilarAsync(similarId.Value, AiSearchMaxResults), ct);
            else if (useAi)
                ranked = (await Task.Run(() => _embeddingSearch.GetTextScoresAsync(query), ct))
                    .Select(kv => (kv.Key, kv.Value)).ToList();
            ct.ThrowIfCancellationRequested();

            if (ranked != null)
            {
                // Ranked hits keep their score order and still have to pass the other filters.
                var byId = results.ToDictionary(a => a.Id);
                var keywordIds = keywordMatches.Select(a => a.Id).ToHashSet();
                results = keywordMatches.Concat(ranked.Where(r => byId.ContainsKey(r.AssetId) && !keywordIds.Contains(r.AssetId))
                        .OrderByDescending(r => r.Score)
                        .Select(r => byId[r.AssetId]))
                    .Take(AiSearchMaxResults)
                    .ToList();
            }

            // Counted once; imports and deletes keep the count current from then on.
            if (!_licenseService.IsLicensed && !_libraryAssetCountLoaded)
            {
                await CountLibraryAssetsAsync();
                ct.ThrowIfCancellationRequested();
            }

            if (SelectedGroup != null)
            {
                // Inside an open group the grid shows the members that pass the filters, in the
                // group's member order.
                var position = SelectedGroup.MemberIdsInOrder
                    .Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
                results = results.Where(a => position.ContainsKey(a.Id)).OrderBy(a => position[a.Id]).ToList();
                _groupIdsInResults = new();
            }
            else if (ranked == null)
            {
                // Grouped assets are collapsed under their group's tile; a group shows when any
                // member is a hit.
                _groupIdsInResults = results.Where(a => a.GroupId != null).Select(a => a.GroupId!.Value).ToHashSet();
                results = results.Where(a => a.GroupId == null).ToList();
            }
            else
            {
                // A ranking is shown flat, so group members keep their place in it.
                _groupIdsInResults = new();
            }

            var selectedIds = SelectedAssets.Select(a => a.Id).ToHashSet();
            var focusedId = SelectedAsset?.Id;
            Assets.Clear();
            SelectedAssets.Clear();
            foreach (var asset in results)
            {
                var vm = new AssetViewModel(asset);
                if (selectedIds.Contains(vm.Id))
                {
                    vm.IsSelected = true;
                    SelectedAssets.Add(vm);
                }
                Assets.Add(vm);
            }
            SelectedAsset = focusedId.HasValue ? Assets.FirstOrDefault(a => a.Id == focusedId.Value) : null;
            SelectedCount = SelectedAssets.Count;
            UpdateTrialWarning();

            if (similarId != null)
                StatusText = $"{Strings.FindSimilar}: {similarToAssetName}";
            else if (useAi)
                StatusText = Strings.AiSearchResult;
        }
        catch (OperationCanceledException)
        {
            // A newer search replaced this one.
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
        finally
        {
            EndBusy();
            if (_searchCts == cts) _searchCts = null;
            cts.Dispose();
        }
    }

    /// <summary>Searches 300 ms after the last keystroke, so typing a word runs one search.</summary>
    private async Task SearchWithDebounceAsync()
    {
        OnPropertyChanged(nameof(IsActiveSearchOutdated));
        OnPropertyChanged(nameof(CanSearch));
        _refilterDebounce?.Cancel();
        var cts = new CancellationTokenSource();
        _refilterDebounce = cts;
        try
        {
            await Task.Delay(300, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await SearchAsync();
    }

    /// <summary>
    /// The hue bands of LibraryService's colour names (Red wraps around 0); Gray means no dominant
    /// hue, Dark and Light are average brightness up to 0.25 and from 0.75.
    /// </summary>
    private static (int? MinHue, int? MaxHue, float? MinBrightness, float? MaxBrightness, bool GrayOnly) ColorFilterRange(string? name) => name switch
    {
        "Red" => (345, 14, null, null, false),
        "Orange" => (15, 44, null, null, false),
        "Yellow" => (45, 74, null, null, false),
        "Green" => (75, 164, null, null, false),
        "Cyan" => (165, 194, null, null, false),
        "Blue" => (195, 254, null, null, false),
        "Purple" => (255, 284, null, null, false),
        "Pink" => (285, 344, null, null, false),
        // Brightness 0 means "not colour-analysed yet" (as the stats count it), and such an asset
        // has no hues either, so Gray and Dark start just above 0.
        "Gray" => (null, null, float.Epsilon, null, true),
        "Dark" => (null, null, float.Epsilon, 0.25f, false),
        "Light" => (null, null, 0.75f, null, false),
        _ => (null, null, null, null, false)
    };

    /// <summary>One chip per active filter; removing a chip undoes only that filter.</summary>
    private void RebuildActiveFilterChips()
    {
        ActiveFilterChips.Clear();
        foreach (var tag in SelectedTags.ToList())
            ActiveFilterChips.Add(new FilterChipViewModel(tag.Name, () => ToggleTagFilter(tag)));
        foreach (var collection in SelectedCollections.ToList())
            ActiveFilterChips.Add(new FilterChipViewModel(collection.Name, () => ToggleCollection(collection)));
        if (MinRating > 0 || MaxRating < 5)
            ActiveFilterChips.Add(new FilterChipViewModel($"★ {MinRating}–{MaxRating}", () =>
            {
                MinRating = 0;
                MaxRating = 5;
            }));
        if (SelectedBlendModeFilter is { } mode)
            ActiveFilterChips.Add(new FilterChipViewModel(mode.ToString(), () => SelectedBlendModeFilter = null));
        if (FilterFavorites)
            ActiveFilterChips.Add(new FilterChipViewModel(Strings.Favorites, () => FilterFavorites = false));
        if (SelectedColorFilter is { } color)
            ActiveFilterChips.Add(new FilterChipViewModel($"{Strings.ColorFilter}: {LocaleManager.Instance["Color" + color]}",
                () => SelectedColorFilter = null));
        if (FilterUntagged)
            ActiveFilterChips.Add(new FilterChipViewModel(Strings.Untagged, () => FilterUntagged = false));
        if (FilterNoCollection)
            ActiveFilterChips.Add(new FilterChipViewModel(Strings.NoCollection, () => FilterNoCollection = false));
        if (IsSimilarSearch)
            ActiveFilterChips.Add(new FilterChipViewModel($"{Strings.FindSimilar}: {SimilarToAssetName}", () =>
            {
                SimilarToAssetName = null;
                _ = SearchAsync();
            }));
    }

    [RelayCommand]
    private void ToggleTagFilter(TagViewModel tag)
    {
        if (SelectedTags.Contains(tag))
        {
            tag.IsSelected = false;
            SelectedTags.Remove(tag);
        }
        else
        {
            tag.IsSelected = true;
            SelectedTags.Add(tag);
        }
        _ = SearchAsync();
    }

    [RelayCommand]
    private void ToggleColorFilter(string name) =>
        SelectedColorFilter = SelectedColorFilter == name ? null : name;

    [RelayCommand]
    private void RemoveFilterChip(FilterChipViewModel chip) => chip.Remove();

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        _resettingFilters = true;
        try
        {
            foreach (var t in SelectedTags) t.IsSelected = false;
            SelectedTags.Clear();
            foreach (var c in SelectedCollections) c.IsSelected = false;
            SelectedCollections.Clear();
            MinRating = 0;
            MaxRating = 5;
            SelectedBlendModeFilter = null;
            FilterFavorites = false;
            SelectedColorFilter = null;
            FilterUntagged = false;
            FilterNoCollection = false;
            SimilarToAssetName = null;
        }
        finally
        {
            _resettingFilters = false;
        }
        RebuildActiveFilterChips();
        await RefreshLibrariesScopedTagsAsync();
        await SearchAsync();
    }

    /// <summary>Drops the library filter, e.g. so a new group shows in the unfiltered library.</summary>
    private void ClearCollectionFilter()
    {
        foreach (var c in SelectedCollections) c.IsSelected = false;
        SelectedCollections.Clear();
        _ = RefreshLibrariesScopedTagsAsync();
    }

    /// <summary>
    /// Shows the assets that look most like the given one (the focused asset when none is given).
    /// It ranks by CLIP embeddings, so it sits behind the licence and needs the models.
    /// </summary>
    [RelayCommand]
    private async Task FindSimilarAsync(AssetViewModel? asset)
    {
        asset ??= SelectedAsset;
        if (asset == null) return;
        if (!EnsureAiSearchReady("Find visually similar assets with the CLIP model.")) return;
        _similarToAssetId = asset.Id;
        SimilarToAssetName = asset.FileName;
        await SearchAsync();
    }

    /// <summary>
    /// Switches AI search. Turning it on asks for the licence and needs the CLIP models, the same
    /// gate as CanUseAiSearch; the hook re-runs the search for a typed query.
    /// </summary>
    [RelayCommand]
    private void ToggleAiSearch()
    {
        if (!AiSearchEnabled && !EnsureAiSearchReady("Search your library by describing what you want to see."))
            return;
        AiSearchEnabled = !AiSearchEnabled;
    }

    /// <summary>
    /// AI and similar search need the licence and the CLIP models: the upgrade prompt asks for the
    /// first, and a missing model set is offered for download.
    /// </summary>
    private bool EnsureAiSearchReady(string description)
    {
        if (!RequireLicense("AI Search", description)) return false;
        if (!CanUseAiSearch && Dialogs.ConfirmDialog.Ask(System.Windows.Application.Current.MainWindow,
                Strings.DownloadAIModelsQuestion, Strings.DownloadAIModelsMsg, Strings.Download, Strings.Cancel))
            DownloadModels();
        OnPropertyChanged(nameof(CanUseAiSearch));
        return CanUseAiSearch;
    }

    /// <summary>
    /// A group's members in member order: the grid's tile for each member when it is loaded, so
    /// counters move on screen, otherwise the group's own copy of the member.
    /// </summary>
    private List<AssetViewModel> MembersInOrder(AssetGroupViewModel group) =>
        group.Members.Select(m => Assets.FirstOrDefault(a => a.Id == m.Id) ?? m).ToList();

    /// <summary>Leaves the open group and goes back to the library.</summary>
    [RelayCommand]
    private void CloseGroup() => SelectedGroup = null;
}
