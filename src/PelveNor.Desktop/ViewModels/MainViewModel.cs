/*
 * Holds the main window's observable filter, tagging, selection and licensing state, plus four
 * bulk commands that act on the selected assets. Each command returns early when nothing is
 * selected, asks the user through a dialog where needed, and persists the change through the
 * library service. It then mirrors the result onto the in-memory asset view-models and reloads the
 * tag or collection lists, so the tiles update without refetching every asset. Deletion also wraps
 * its work in the busy counter and adjusts the trial asset count.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelveNor.Core.Models;
using PelveNor.Desktop.Locale;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using PelveNor.Licensing.Client;
using PelveNor.Desktop.Dialogs;
using PelveNor.Desktop.Services;

namespace PelveNor.Desktop.ViewModels;

/// <summary>
/// Main window view-model: library management, search/filtering, collections,
/// tagging and the licensing state.
/// </summary>
public partial class MainViewModel : ObservableObject
{

    [ObservableProperty] private AssetViewModel? _selectedAsset;
    private int _busyCount;
    private bool _skipMovsThisSession;

    [ObservableProperty] private int _minRating;
    [ObservableProperty] private BlendMode? _selectedBlendModeFilter;
    [ObservableProperty] private bool _filterFavorites;
    [ObservableProperty] private string? _selectedColorFilter;
    [ObservableProperty] private bool _filterUntagged;
    [ObservableProperty] private bool _filterNoCollection;
    [ObservableProperty] private bool _aiSearchEnabled;
    /// <summary>
    /// Besides its own property, a change raises PropertyChanged for both smart-object labels, so
    /// bindings to those computed texts refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SmartObjectEmbeddedLabel))]
    [NotifyPropertyChangedFor(nameof(SmartObjectLinkedLabel))]
    private bool _photoshopPlaceLinked;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSimilarSearch))]
    private string? _similarToAssetName;
    [ObservableProperty] private bool _isTagging;
    [ObservableProperty] private int _taggingProcessed;
    [ObservableProperty] private int _taggingTotal;
    /// <summary>
    /// Each change also notifies SelectionCountText, keeping the displayed count in step with this
    /// number.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectionCountText))]
    private int _selectedCount;
    /// <summary>
    /// Changing the license state also re-raises CanUseAiSearch, so controls bound to it
    /// re-evaluate.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseAiSearch))]
    private bool _isLicensed;
    [ObservableProperty] private bool _isPhotoshopConnected;
    private bool _suppressCollectionPrompt;
    private Timer? _psCheckTimer;
    private HashSet<int>? _librariesScopedTagIds;
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _loadCts;

    [RelayCommand]
    private async Task BulkAddTagAsync()
    {
        if (SelectedAssets.Count == 0)
            return;

        // The picker receives the library service along with every existing tag, and reports
        // through TagsCreated whether it created any.
        var allTags = (await _libraryService.GetAllTagsAsync()).Select(t => new TagViewModel(t)).ToList();
        var dialog = new TagPickerDialog(allTags, _libraryService) { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        // Newly created tags are loaded into the tag list before the assignment is saved.
        if (dialog.TagsCreated) await LoadTagsAsync();

        var assetIds = SelectedAssets.Select(a => a.Id).ToList();
        var tagIds = dialog.SelectedTags.Select(t => t.Id).ToList();
        await _libraryService.AddTagsToAssetsAsync(assetIds, tagIds);

        // Mirrors the saved assignment locally as manual tags; for example, 3 assets and 2 chosen
        // tags make 6 AddTagLocal calls, each raising a property change so the tiles redraw.
        foreach (var asset in SelectedAssets)
            foreach (var tag in dialog.SelectedTags)
                asset.AddTagLocal(tag.Name, TagSource.Manual, raiseProperty: true);

        await LoadTagsAsync();
        StatusText = string.Format(Strings.StatusTagsUpdated, $"{SelectedAssets.Count} assets");
    }

    [RelayCommand]
    private async Task BulkRemoveTagAsync()
    {
        if (SelectedAssets.Count == 0)
            return;

        // Builds a case-insensitive union of tag names across the selection, so "Sky" and "sky"
        // count once and only tags found on at least one selected asset are offered.
        var presentNames = SelectedAssets.SelectMany(a => a.TagNames)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (presentNames.Count == 0)
        {
            StatusText = Strings.StatusNoTagsToRemove;
            return;
        }

        // The lookup into the case-insensitive set matches library tags whatever the case of their
        // names.
        var candidates = (await _libraryService.GetAllTagsAsync())
            .Where(t => presentNames.Contains(t.Name))
            .Select(t => new TagViewModel(t))
            .ToList();

        var title = string.Format(Strings.BulkRemoveTagTitle, SelectedAssets.Count);
        var dialog = new TagPickerDialog(candidates, null, title, Strings.SelectTagsToRemove, Strings.RemoveSelected) { Owner = System.Windows.Application.Current.MainWindow };
        // Closing the dialog or confirming with no tags chosen changes nothing.
        if (dialog.ShowDialog() != true || dialog.SelectedTags.Count == 0)
            return;

        var assetIds = SelectedAssets.Select(a => a.Id).ToList();
        var tagIds = dialog.SelectedTags.Select(t => t.Id).ToList();
        await _libraryService.RemoveTagsFromAssetsAsync(assetIds, tagIds);

        var removedNames = dialog.SelectedTags.Select(t => t.Name).ToHashSet();
        foreach (var asset in SelectedAssets)
            foreach (var name in removedNames)
                asset.RemoveTagLocal(name);

        await LoadTagsAsync();
        StatusText = string.Format(Strings.StatusTagsRemoved, $"{SelectedAssets.Count} assets");
    }

    [RelayCommand]
    private async Task BulkAddToCollectionAsync(CollectionViewModel collection)
    {
        if (SelectedAssets.Count == 0)
            return;

        // Assignment stops here whenever RequireLicense returns false.
        if (!RequireLicense("Collections", "Organize assets into libraries and mood boards."))
            return;

        var assetIds = SelectedAssets.Select(a => a.Id).ToList();
        // Sends the selected ids with a one-element list holding this collection's id.
        var result = await _libraryService.AddAssetsToCollectionsAsync(assetIds, [collection.Id]);
        // A failed result is reported as zero assets added, and the local collection names below
        // stay as they are.
        var added = result.IsSuccess ? result.Value : 0;

        // Update local state - only add the name if not already present.
        if (result.IsSuccess)
        {
            foreach (var asset in SelectedAssets)
            {
                // The membership check keeps a collection name from appearing twice on an asset
                // that was already in it.
                if (!asset.CollectionNames.Contains(collection.Name))
                    asset.CollectionNames.Add(collection.Name);
            }
        }

        await LoadCollectionsAsync();
        // The trailing 1 fills the collection count in the status message, since a single
        // collection is assigned.
        StatusText = string.Format(Strings.StatusAssignedToCollections, added, 1);
    }

    [RelayCommand]
    private async Task DeleteSelectedAssetsAsync()
    {
        // Prefer the multi-selection; fall back to the focused tile when the
        // user hasn't built one.
        var targets = SelectedAssets.Count > 0
            ? SelectedAssets.ToList()
            : SelectedAsset is not null ? new List<AssetViewModel> { SelectedAsset } : new List<AssetViewModel>();
        if (targets.Count == 0)
            return;

        // 0 = cancel, 1 = delete from app only, 2 = also delete the files.
        int choice = ConfirmDialog.AskChoice(
            System.Windows.Application.Current.MainWindow,
            string.Format(Strings.DeleteAssetsTitle, targets.Count),
            Strings.DeleteAssetsMessage, "⚠",
            (Strings.Cancel, "#313244"),
            (Strings.DeleteFromAppOnly, "#F9E2AF"),
            (Strings.DeleteFromAppAndDisk, "#F38BA8"));
        // Covers cancel (0) and any negative value the dialog may return.
        if (choice <= 0)
            return;
        bool deleteFromDisk = choice == 2;

        var ids = targets.Select(a => a.Id).ToList();
        BeginBusy();
        try
        {
            // Optimistic UI: drop the tiles right away instead of waiting on a
            // full library refetch inside the delete itself.
            foreach (var t in targets)
            {
                // The tiles leave both the selection and the grid, and SelectedCount is then
                // synced by hand because it is a separate property.
                SelectedAssets.Remove(t);
                Assets.Remove(t);
            }
            SelectedCount = SelectedAssets.Count;
            // Clears the focused asset when it is among the deleted ids, so no removed tile stays
            // focused.
            if (SelectedAsset is not null && ids.Contains(SelectedAsset.Id))
                SelectedAsset = null;

            var result = await _libraryService.DeleteAssetsAsync(ids, deleteFromDisk);
            if (!result.IsSuccess)
            {
                // On failure the view is reloaded, so the tiles still in the library come back;
                // the status text reports the error.
                await RefreshCurrentViewAsync();
                StatusText = result.Error ?? "Delete failed.";
                return;
            }
            await LoadTagsAsync();
            await LoadCollectionsAsync();
            // Deleted members leave their group tiles, and the trial count drops.
            await LoadGroupsAsync();
            // result.Value is the number of deleted assets; for example, 120 assets minus 5
            // deleted leaves 115 before the trial warning is recomputed.
            _libraryAssetCount -= result.Value;
            UpdateTrialWarning();
            StatusText = string.Format(
                deleteFromDisk ? Strings.StatusDeletedFromDisk : Strings.StatusDeletedFromApp,
                result.Value);
        }
        finally
        {
            // Runs on the early failure return and on exceptions too, so every BeginBusy is
            // matched by an EndBusy.
            EndBusy();
        }
    }
}
