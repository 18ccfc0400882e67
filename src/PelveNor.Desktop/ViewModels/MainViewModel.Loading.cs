using System.Windows.Threading;
using PelveNor.Core.Models;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.ViewModels;

// Loading the sidebar lists and groups, rebuilding the grid, saving edits and taking in assets
// imported from the browser extension.
public partial class MainViewModel
{
    private bool _collectionsForRemovalScheduled;
    private bool _groupReloadScheduled;

    /// <summary>
    /// Assets in the whole library, for the trial limit; the grid holds only what the filters
    /// let through, so its count can't be used. CountLibraryAssetsAsync sets it; imports and
    /// deletes move it on in between.
    /// </summary>
    private int _libraryAssetCount;
    private bool _libraryAssetCountLoaded;

    /// <summary>Reloads the tag list with counts; ticked tag filters stay ticked.</summary>
    private async Task LoadTagsAsync()
    {
        var tags = await _libraryService.GetAllTagsWithCountsAsync();
        var selectedIds = SelectedTags.Select(t => t.Id).ToHashSet();

        Tags.Clear();
        SelectedTags.Clear();
        foreach (var (tag, count) in tags)
        {
            var vm = new TagViewModel(tag, count) { IsSelected = selectedIds.Contains(tag.Id) };
            Tags.Add(vm);
            if (vm.IsSelected) SelectedTags.Add(vm);
        }
        RefreshFilteredTags();
    }

    /// <summary>Reloads the libraries in their saved order; ticked library filters stay ticked.</summary>
    private async Task LoadCollectionsAsync()
    {
        var collections = await _libraryService.GetAllCollectionsWithCountsAsync();
        var selectedIds = SelectedCollections.Select(c => c.Id).ToHashSet();

        Collections.Clear();
        SelectedCollections.Clear();
        foreach (var (collection, count) in collections)
        {
            var vm = new CollectionViewModel(collection, count) { IsSelected = selectedIds.Contains(collection.Id) };
            Collections.Add(vm);
            if (vm.IsSelected) SelectedCollections.Add(vm);
        }
        RefreshFilteredCollections();
        RefreshCollectionsForRemoval();
    }

    private async Task LoadGroupsAsync()
    {
        var groups = await _libraryService.GetAllGroupsAsync();
        // The open group is looked up again by id, so a rename or a member change shows in it.
        var openedId = SelectedGroup?.Id;

        BeginBusy();
        try
        {
            Groups.Clear();
            foreach (var g in groups)
                Groups.Add(new AssetGroupViewModel(g));
            if (openedId.HasValue)
                SelectedGroup = Groups.FirstOrDefault(g => g.Id == openedId.Value);
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>Reloads the groups and runs the search again, after groups or members changed.</summary>
    private async Task RefreshCurrentViewAsync()
    {
        await LoadGroupsAsync();
        await SearchAsync();
    }

    /// <summary>
    /// Runs a library operation inside the busy state; a failure is shown in the status bar
    /// rather than escaping the command.
    /// </summary>
    private async Task RunLongOperationAsync(Func<Task> work)
    {
        BeginBusy();
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// GridItems is the open group's members, or the groups that hold a search hit followed by the
    /// loose assets. Rebuilds asked for while busy are dropped; EndBusy asks again once idle.
    /// </summary>
    private void RebuildGridItems()
    {
        if (_busyCount > 0) return;

        GridItems.Clear();
        if (SelectedGroup == null)
        {
            foreach (var g in Groups)
                if (_groupIdsInResults.Contains(g.Id))
                    GridItems.Add(g);
        }
        foreach (var a in Assets)
            GridItems.Add(a);
    }

    /// <summary>
    /// The libraries any selected asset is in, for "Remove from library". Selecting many tiles
    /// adds them one by one, so the refresh runs once after the burst instead of per tile.
    /// </summary>
    private void RefreshCollectionsForRemoval()
    {
        if (_collectionsForRemovalScheduled) return;
        _collectionsForRemovalScheduled = true;
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _collectionsForRemovalScheduled = false;
            var names = SelectedAssets.SelectMany(a => a.CollectionNames).ToHashSet(StringComparer.Ordinal);
            CollectionsForRemoval.Clear();
            foreach (var c in Collections)
                if (names.Contains(c.Name))
                    CollectionsForRemoval.Add(c);
        });
    }

    /// <summary>
    /// Saves the focused asset's edits half a second after the last change, one pending save per
    /// asset: a new edit cancels the waiting save of the same asset, so typing a note writes once.
    /// </summary>
    private async Task SaveAssetWithDebounceAsync(AssetViewModel vm)
    {
        CancellationTokenSource cts;
        lock (_pendingAssetSavesLock)
        {
            if (_pendingAssetSaves.TryGetValue(vm.Id, out var previous))
                previous.Cancel();
            cts = new CancellationTokenSource();
            _pendingAssetSaves[vm.Id] = cts;
        }

        try
        {
            await Task.Delay(500, cts.Token);
            // Every field is passed, since null means "leave unchanged" to UpdateAssetAsync; an
            // emptied note is saved as "" so it really clears.
            var result = await _libraryService.UpdateAssetAsync(
                vm.Id, vm.SuggestedBlendMode, vm.Rating, vm.Notes ?? string.Empty, vm.IsFavorited);
            StatusText = result.IsSuccess ? Strings.StatusSaved : result.Error ?? Strings.SomethingWentWrong;
        }
        catch (OperationCanceledException)
        {
            // A newer edit of the same asset took over and saves the latest values.
        }
        finally
        {
            lock (_pendingAssetSavesLock)
            {
                if (_pendingAssetSaves.TryGetValue(vm.Id, out var current) && current == cts)
                    _pendingAssetSaves.Remove(vm.Id);
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// The browser extension imported an asset (on a server thread): it joins the grid at the top,
    /// as the newest asset, unless a group is open, and the trial count moves on.
    /// </summary>
    private void OnExtensionAssetImported(Asset asset)
    {
        _dispatcher.BeginInvoke(() =>
        {
            _libraryAssetCount++;
            // Video frames arrive as members of their new group, which LoadGroupsAsync brings in.
            if (asset.GroupId != null)
            {
                _groupIdsInResults.Add(asset.GroupId.Value);
                // A video sends one event per frame; one reload after the burst covers them all.
                if (!_groupReloadScheduled)
                {
                    _groupReloadScheduled = true;
                    _dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
                    {
                        _groupReloadScheduled = false;
                        await LoadGroupsAsync();
                    });
                }
            }
            else if (SelectedGroup == null && Assets.All(a => a.Id != asset.Id))
                Assets.Insert(0, new AssetViewModel(asset));
            StatusText = $"{Strings.StatusExtensionSaved}: {asset.FileName}";
            UpdateTrialWarning();
        });
    }

    /// <summary>
    /// A watched folder's auto-import brought in new files (on a watcher thread): tags, library
    /// counts, the trial count and the grid are reloaded, as after a rescan.
    /// </summary>
    private void OnFolderImported(int folderId)
    {
        _dispatcher.BeginInvoke(async () =>
        {
            try
            {
                if (!_licenseService.IsLicensed) await CountLibraryAssetsAsync();
                UpdateTrialWarning();
                await LoadTagsAsync();
                await LoadCollectionsAsync();
                await RefreshCurrentViewAsync();
            }
            catch (Exception ex)
            {
                // Nothing awaits this handler; a failed reload shows in the status bar and the next
                // search or import brings the view up to date.
                StatusText = ex.Message;
            }
        });
    }

    /// <summary>
    /// Counts the whole library's assets, for the trial limit. It loads every asset, so it runs only
    /// unlicensed, where the library stays near the trial's size.
    /// </summary>
    private async Task<int> CountLibraryAssetsAsync()
    {
        _libraryAssetCount = (await _libraryService.GetAllAssetsAsync()).Count;
        _libraryAssetCountLoaded = true;
        return _libraryAssetCount;
    }
}
