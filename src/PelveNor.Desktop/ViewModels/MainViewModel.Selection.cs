/*
 * Runs the main window's actions on the current asset selection: placing assets through _psBridge,
 * setting blend modes, editing tags and library memberships, finding and deleting duplicates,
 * regenerating thumbnails and managing watched folders. Both placement commands pass their assets
 * through ResolveExportPathsAsync, which turns each asset into a path on disk and collects a
 * warning for each asset it skips. They raise the place count in the library service and on the
 * view model only after the bridge reports success. SelectAsset, ClearSelection, SelectAll and
 * DeselectAll keep each asset's IsSelected flag in step with SelectedAssets, SelectedAsset and
 * SelectedCount. Most commands report their outcome through StatusText, and the duplicate scan and
 * the thumbnail refresh run between BeginBusy and EndBusy.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelveNor.Core.Models;
using PelveNor.Core.Services;

namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task PlaceInPhotoshopAsync()
    {
        // The connection is checked before anything is resolved, so no MOV frames are extracted
        // when the bridge cannot take them.
        if (!_psBridge.IsConnected)
        {
            Dialogs.ConfirmDialog.Info(System.Windows.Application.Current.MainWindow,
                Locale.Strings.PsNotFound, Locale.Strings.PsNotFoundMsg);
            return;
        }

        // A multi-selection takes priority; otherwise SelectedAsset alone is used. With neither,
        // the list is empty and the command stops with a status message.
        List<AssetViewModel> targets = SelectedAssets.Count > 0
            ? SelectedAssets.ToList()
            : SelectedAsset is null ? new() : new() { SelectedAsset };
        if (targets.Count == 0) { StatusText = Locale.Strings.StatusNoSelected; return; }

        List<string> warnings = new();
        // The status is set before the await, so this message stays visible while the frames are
        // extracted.
        if (targets.Any(a => a.IsMovFrame))
            StatusText = Locale.Strings.StatusExtractingMovFrames;

        // Full-frame extraction is requested, so each MOV-frame asset becomes its own extracted
        // image instead of collapsing onto its shared source video.
        var resolved = await ResolveExportPathsAsync(targets, warnings, extractFullFramesForMov: true);
        if (resolved.Count == 0)
        {
            // The status line shows only the first warning. The generic failure text covers the
            // case where no warning was collected.
            StatusText = warnings.Count > 0 ? warnings[0] : Locale.Strings.StatusFailedPlace;
            return;
        }

        // A single resolved asset goes through PlaceAssetAsync with auto-scaling. Two or more go
        // through one PlaceBatchAsync call, grouped under a fixed name.
        if (resolved.Count == 1)
        {
            var (asset, path) = resolved[0];
            // Linking is turned off for MOV frames whatever the setting, because their path comes
            // from ExtractFullFrameAsync and not from the asset's FilePath.
            bool linked = PhotoshopPlaceLinked && !asset.IsMovFrame;
            var result = await _psBridge.PlaceAssetAsync(path, asset.SuggestedBlendMode, autoScale: true, linked: linked);
            if (result.IsSuccess)
            {
                // The stored count and the in-memory TimesPlaced are raised only on success, so a
                // failed place leaves both unchanged.
                await _libraryService.IncrementTimesPlacedAsync(new[] { asset.Id });
                asset.TimesPlaced++;
                _psBridge.BringToFront();
            }
            StatusText = !result.IsSuccess
                ? result.Error ?? Locale.Strings.StatusFailedPlace
                : string.Format(Locale.Strings.StatusPlaced, asset.FileName, asset.SuggestedBlendMode);
        }
        else
        {
            StatusText = string.Format(Locale.Strings.StatusPlacingBatch, resolved.Count);
            // Each tuple holds the path, the blend mode and the same linked rule as the
            // single-asset branch. The tuples follow the resolved order, which is the selection
            // order minus the skipped assets.
            var batch = resolved.Select(r =>
                (r.ExportPath, r.Asset.SuggestedBlendMode, PhotoshopPlaceLinked && !r.Asset.IsMovFrame)).ToList();
            var result = await _psBridge.PlaceBatchAsync(batch, groupName: "PelveNor");
            if (result.IsSuccess)
            {
                var ids = resolved.Select(r => r.Asset.Id);
                await _libraryService.IncrementTimesPlacedAsync(ids);
                // The status reports result.Value from the bridge, while TimesPlaced rises by one
                // for every resolved asset.
                foreach (var r in resolved) r.Asset.TimesPlaced++;
                _psBridge.BringToFront();
            }
            StatusText = !result.IsSuccess
                ? result.Error ?? Locale.Strings.StatusFailedPlace
                : string.Format(Locale.Strings.StatusPlacedBatch, result.Value);
        }
    }

    [RelayCommand]
    private async Task PlaceGroupInPhotoshopAsync(AssetGroupViewModel? group)
    {
        // A null parameter ends the command at once.
        if (group == null) return;
        if (!_psBridge.IsConnected)
        {
            Dialogs.ConfirmDialog.Info(System.Windows.Application.Current.MainWindow,
                Locale.Strings.PsNotFound, Locale.Strings.PsNotFoundMsg);
            return;
        }

        // Targets follow MemberIdsInOrder, so the layers keep the group's member order, and they
        // come from the group itself, so members filtered out of the grid are placed too.
        var targets = MembersInOrder(group);

        List<string> warnings = new();
        if (targets.Any(a => a.IsMovFrame))
            StatusText = Locale.Strings.StatusExtractingMovFrames;

        var resolved = await ResolveExportPathsAsync(targets, warnings, extractFullFramesForMov: true);
        if (resolved.Count == 0)
        {
            // When nothing resolves, the command falls back to the no-selection text, where the
            // selection command uses the placement-failure text.
            StatusText = warnings.Count > 0 ? warnings[0] : Locale.Strings.StatusNoSelected;
            return;
        }

        var batch = resolved.Select(r =>
            (r.ExportPath, r.Asset.SuggestedBlendMode, PhotoshopPlaceLinked && !r.Asset.IsMovFrame)).ToList();
        StatusText = string.Format(Locale.Strings.StatusPlacingBatch, batch.Count);
        // The group's own Name becomes the batch group name.
        var result = await _psBridge.PlaceBatchAsync(batch, groupName: group.Name);
        if (result.IsSuccess)
        {
            var ids = resolved.Select(r => r.Asset.Id);
            await _libraryService.IncrementTimesPlacedAsync(ids);
            foreach (var r in resolved) r.Asset.TimesPlaced++;
            _psBridge.BringToFront();
        }
        StatusText = !result.IsSuccess
            ? result.Error ?? Locale.Strings.StatusFailedPlace
            : string.Format(Locale.Strings.StatusPlacedBatch, result.Value);
    }

    /// <summary>Materializes the file path to place in Photoshop for each asset.
    /// MOV-frame assets get their exact frame extracted when extractFullFramesForMov
    /// is set; otherwise MOV-frame assets that point at the same video collapse to
    /// the source .mov.</summary>
    public async Task<List<(AssetViewModel Asset, string ExportPath)>> ResolveExportPathsAsync(
        IEnumerable<AssetViewModel> assets, List<string> warnings,
        bool extractFullFramesForMov, CancellationToken ct = default)
    {
        // Entries are added in input order, with skipped assets left out.
        var resolved = new List<(AssetViewModel, string)>();
        // The comparison ignores case, so two frames whose video paths differ only in letter case
        // still collapse to one entry.
        var emittedMovPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var a in assets)
        {
            if (a.IsMovFrame)
            {
                // A MOV frame lacking either its source path or its frame index cannot be resolved
                // in either mode, so it is skipped with a warning.
                if (a.SourceMovPath == null || a.FrameIndex == null)
                {
                    warnings.Add(a.FileName + ": missing source video metadata.");
                    continue;
                }
                if (extractFullFramesForMov)
                {
                    // Every frame is extracted on its own, even when several frames share one
                    // video, and ct is passed on to the extraction.
                    var result = await _movImport.ExtractFullFrameAsync(a.SourceMovPath, a.FrameIndex.Value, ct);
                    if (!result.IsSuccess)
                        warnings.Add(a.FileName + ": " + result.Error);
                    else
                        resolved.Add((a, result.Value!));
                }
                else
                {
                    // Without extraction the video file itself is returned, so this branch checks
                    // that it exists on disk.
                    if (!File.Exists(a.SourceMovPath))
                    {
                        warnings.Add(a.FileName + ": source video missing on disk.");
                        continue;
                    }
                    // HashSet.Add returns false for a path already emitted, so only the first
                    // frame of each video is kept, paired with that asset, and later frames are
                    // dropped without a warning. Example: frames 3 and 9 of a.mov give one entry,
                    // (frame-3 asset, a.mov).
                    if (emittedMovPaths.Add(a.SourceMovPath))
                        resolved.Add((a, a.SourceMovPath));
                }
                continue;
            }

            // Any other asset resolves to its own FilePath, or gives a warning if that file is
            // missing.
            if (File.Exists(a.FilePath)) resolved.Add((a, a.FilePath));
            else warnings.Add(a.FileName + ": file missing on disk.");
        }
        // Warnings go into the caller's list instead of the return value, so the caller can still
        // show them when the result is empty.
        return resolved;
    }

    [RelayCommand]
    private async Task CheckPsConnectionAsync()
    {
        var connected = await _psBridge.IsConnectedAsync();
        // Connected only when the check ran and found the panel, not merely when it ran.
        IsPhotoshopConnected = connected.IsSuccess && connected.Value;
        // The help dialog opens modally whether or not the check succeeded, and it is given the
        // state just computed.
        var helpDialog = new Dialogs.PsIntegrationHelpDialog(IsPhotoshopConnected)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        helpDialog.ShowDialog();
    }

    public void SelectAsset(AssetViewModel asset, bool ctrl, bool shift)
    {
        // Shift with no focused asset falls through to the Ctrl or plain-click branch below.
        if (shift && SelectedAsset != null)
        {
            // Shift+click: range selection from last-selected to clicked
            int startIdx = Assets.IndexOf(SelectedAsset);
            int endIdx = Assets.IndexOf(asset);
            // IndexOf returns -1 for a tile that is not in Assets. In that case the selection
            // stays as it is, but SelectedAsset and SelectedCount are still set below.
            if (startIdx >= 0 && endIdx >= 0)
            {
                // With Ctrl held as well, the existing selection is kept and the range is added to
                // it.
                if (!ctrl) ClearSelection();
                int from = Math.Min(startIdx, endIdx);
                int to = Math.Max(startIdx, endIdx);
                // The range includes both ends and works in either direction: an anchor at 7 and a
                // click at 3 select indices 3 through 7.
                for (int i = from; i <= to; i++)
                {
                    // The Contains check stops a tile from being added twice when the range
                    // overlaps a selection kept by Ctrl.
                    if (!SelectedAssets.Contains(Assets[i]))
                    {
                        Assets[i].IsSelected = true;
                        SelectedAssets.Add(Assets[i]);
                    }
                }
            }
        }
        else if (ctrl)
        {
            // Ctrl+click: toggle individual
            if (SelectedAssets.Contains(asset))
            {
                asset.IsSelected = false;
                SelectedAssets.Remove(asset);
            }
            else
            {
                asset.IsSelected = true;
                SelectedAssets.Add(asset);
            }
        }
        else
        {
            // Plain click: select only this one
            ClearSelection();
            asset.IsSelected = true;
            SelectedAssets.Add(asset);
        }

        // The clicked asset becomes the anchor for the next Shift+click, even when a Ctrl+click
        // has just removed it from the selection.
        SelectedAsset = asset;
        SelectedCount = SelectedAssets.Count;
    }

    private void ClearSelection()
    {
        // The flags are reset before the list is cleared; clearing first would leave the old tiles
        // with IsSelected still true.
        foreach (var a in SelectedAssets)
            a.IsSelected = false;
        SelectedAssets.Clear();
        SelectedCount = 0;
    }

    public void SelectAll()
    {
        ClearSelection();
        foreach (var a in Assets)
        {
            a.IsSelected = true;
            SelectedAssets.Add(a);
        }
        SelectedCount = SelectedAssets.Count;
        // With an empty grid, SelectedAsset keeps whatever value it had before.
        if (SelectedAssets.Count > 0)
            SelectedAsset = SelectedAssets[0];
    }

    public void DeselectAll()
    {
        ClearSelection();
        // Unlike ClearSelection, this also drops the focused asset.
        SelectedAsset = null;
    }

    [RelayCommand]
    private async Task SetBlendModeAsync(BlendMode mode)
    {
        // Only the focused asset is changed, not the whole multi-selection. The view model is
        // updated before the save.
        if (SelectedAsset is null) return;
        SelectedAsset.SuggestedBlendMode = mode;
        await _libraryService.UpdateAssetAsync(SelectedAsset.Id, blendMode: mode);
        StatusText = string.Format(Locale.Strings.StatusBlendModeSet, mode);
    }

    [RelayCommand]
    private async Task CreateTagAsync()
    {
        var dialog = new Dialogs.CreateTagDialog { Owner = System.Windows.Application.Current.MainWindow };
        // ShowDialog returns a nullable bool, so a cancel or a closed window both stop the command
        // here.
        if (dialog.ShowDialog() != true) return;

        var result = await _libraryService.CreateTagAsync(dialog.TagName, dialog.TagCategory, dialog.TagColor);
        if (result.IsSuccess)
        {
            StatusText = $"Tag '{dialog.TagName}' created";
            // The tags are reloaded so that the new tag shows up in the tag list.
            await LoadTagsAsync();
        }
        else
        {
            StatusText = result.Error ?? "Failed to create tag.";
        }
    }

    [RelayCommand]
    private async Task AddTagToSelectedAssetAsync()
    {
        if (SelectedAsset is null) return;
        // Captured once, so a click on another tile while the picker is open or the tags are saved
        // cannot move the remaining tags to that tile.
        var asset = SelectedAsset;

        var allTags = await _libraryService.GetAllTagsAsync();
        var allTagVm = allTags.Select(t => new TagViewModel(t)).ToList();

        var dialog = new Dialogs.TagPickerDialog(allTagVm, _libraryService)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;
        // Tags created inside the picker are loaded before any of them are assigned.
        if (dialog.TagsCreated) await LoadTagsAsync();

        foreach (var tag in dialog.SelectedTags)
        {
            // Each tag is saved on its own call. Only the tags that succeed get a local chip,
            // marked manual and confirmed, so a failure leaves the chips matching the stored tags.
            var result = await _libraryService.AddTagToAssetAsync(asset.Id, tag.Id);
            if (result.IsSuccess)
                asset.AddTagLocal(tag.Name, TagSource.Manual, isConfirmed: true);
        }
        // The tags are reloaded once more after assigning, so the tag list reflects the new
        // assignments.
        await LoadTagsAsync();
        StatusText = string.Format(Locale.Strings.StatusTagsUpdated, asset.FileName);
    }

    [RelayCommand]
    private async Task RemoveTagFromSelectedAssetAsync(string tagName)
    {
        if (SelectedAsset is null) return;
        // Captured once, so a click on another tile while the database is asked cannot move the
        // removal to that tile.
        var asset = SelectedAsset;

        // The name is looked up first in the loaded Tags and then in the service's full tag list.
        // A name found in neither ends the command with no change.
        var tagVm = Tags.FirstOrDefault(t => t.Name == tagName);
        if (tagVm == null)
        {
            // Try to find by name in all tags
            var allTags = await _libraryService.GetAllTagsAsync();
            var entity = allTags.FirstOrDefault(t => t.Name == tagName);
            if (entity == null) return;
            await _libraryService.RemoveTagFromAssetAsync(asset.Id, entity.Id);
        }
        else
        {
            await _libraryService.RemoveTagFromAssetAsync(SelectedAsset.Id, tagVm.Id);
        }

        // The local chip is removed after the stored link, and the tags are then reloaded.
        asset.RemoveTagLocal(tagName);
        await LoadTagsAsync();
        StatusText = $"Removed tag '{tagName}'";
    }

    [RelayCommand]
    private async Task ConfirmTagOnSelectedAssetAsync(TagChipViewModel chip)
    {
        // Only chips that are AI-suggested and still unconfirmed can be confirmed; a null chip or
        // an already confirmed one is ignored.
        if (SelectedAsset is null || chip is null || !chip.IsAiUnconfirmed) return;
        var result = await _libraryService.ConfirmTagAsync(SelectedAsset.Id, chip.Name);
        if (result.IsSuccess)
        {
            chip.IsConfirmed = true;
            StatusText = string.Format(Locale.Strings.StatusTagApproved, chip.Name);
        }
    }

    [RelayCommand]
    private async Task ApproveAiTagsAsync()
    {
        // The same target rule as PlaceInPhotoshopAsync: the multi-selection first, then the
        // focused asset alone.
        var targets = SelectedAssets.Count > 0 ? SelectedAssets.ToList()
            : SelectedAsset is null ? new List<AssetViewModel>() : new List<AssetViewModel> { SelectedAsset };
        if (targets.Count == 0) return;

        // All ids are sent in one call, and the chips change only once it succeeds.
        var result = await _libraryService.ApproveAiTagsAsync(targets.Select(a => a.Id).ToList());
        if (!result.IsSuccess)
        {
            StatusText = result.Error ?? "Failed to approve tags.";
            return;
        }
        foreach (var asset in targets)
            foreach (var chip in asset.TagChips.Where(c => c.IsAiUnconfirmed))
                chip.IsConfirmed = true;

        // result.Value is the number shown, next to the count of target assets.
        StatusText = string.Format(Locale.Strings.StatusAiTagsApproved, result.Value, targets.Count);
    }

    [RelayCommand]
    private async Task AddCollectionToSelectedAssetAsync()
    {
        if (SelectedAsset is null) return;
        // RequireLicense gates this command, and a false result ends it before anything is loaded.
        if (!RequireLicense("Collections", "Organize assets into libraries and mood boards.")) return;
        // Captured once, so a click on another tile while the picker is open cannot add that tile.
        var asset = SelectedAsset;

        var allCollections = await _libraryService.GetAllCollectionsAsync();
        // Libraries the asset already belongs to are filtered out by name, so the picker offers
        // only new ones.
        var available = allCollections
            .Where(c => !asset.CollectionNames.Contains(c.Name))
            .ToList();

        // When the asset is in every library, the picker is never opened.
        if (available.Count == 0)
        {
            StatusText = "Asset is already in all libraries.";
            return;
        }

        var names = available.Select(c => c.Name).ToList();
        var dialog = new Dialogs.InputDialog(
            "Select library:", "Add to Library", names)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        // The chosen text is matched back to a collection by exact name, and text that matches
        // none ends the command.
        var collection = available.FirstOrDefault(c => c.Name == dialog.ResultText);
        if (collection == null) return;

        var result = await _libraryService.AddAssetToCollectionAsync(asset.Id, collection.Id);
        // The Contains check keeps CollectionNames from holding the same name twice.
        if (result.IsSuccess && !asset.CollectionNames.Contains(collection.Name))
            asset.CollectionNames.Add(collection.Name);
        // The sidebar's library counts follow the change.
        await LoadCollectionsAsync();

        StatusText = result.IsSuccess
            ? string.Format(Locale.Strings.StatusAddedToLibrary, collection.Name)
            : result.Error ?? Locale.Strings.SomethingWentWrong;
    }

    [RelayCommand]
    private async Task RemoveCollectionFromSelectedAssetAsync(string collectionName)
    {
        if (SelectedAsset is null) return;
        if (!RequireLicense("Collections", "Organize assets into libraries and mood boards.")) return;
        // Captured once, so a click on another tile meanwhile cannot take that tile out instead.
        var asset = SelectedAsset;

        var allCollections = await _libraryService.GetAllCollectionsAsync();
        var collection = allCollections.FirstOrDefault(c => c.Name == collectionName);
        // An unknown name ends the command before anything is changed.
        if (collection == null) return;

        await _libraryService.RemoveAssetFromCollectionAsync(asset.Id, collection.Id);
        asset.CollectionNames.Remove(collectionName);
        // The sidebar's library counts follow the change.
        await LoadCollectionsAsync();
        StatusText = string.Format(Locale.Strings.StatusRemovedFromLibrary, collectionName);
    }

    [RelayCommand]
    private async Task FindDuplicatesAsync()
    {
        BeginBusy();
        StatusText = Locale.Strings.StatusScanningDuplicates;

        List<DuplicateGroup> groups;
        try
        {
            // Progress captures the synchronization context it is created on, so the callback sets
            // StatusText on the calling thread.
            var progress = new Progress<(int Current, int Total)>(r =>
                StatusText = $"Scanning for duplicates ({r.Current}/{r.Total})...");
            groups = await _duplicateService.FindDuplicatesAsync(progress);
        }
        catch (OperationCanceledException)
        {
            // The finally block still runs EndBusy before this return.
            StatusText = "Duplicate scan cancelled.";
            return;
        }
        finally { EndBusy(); }

        if (groups.Count == 0)
        {
            StatusText = Locale.Strings.StatusNoDuplicates;
            return;
        }

        var dialog = new Dialogs.DuplicateReviewDialog(groups) { Owner = System.Windows.Application.Current.MainWindow };
        // Cancelling the dialog or choosing no assets leaves the library untouched.
        if (dialog.ShowDialog() != true || dialog.AssetIdsToDelete.Count == 0)
        {
            StatusText = $"Found {groups.Count} duplicate group(s) — no changes made";
            return;
        }

        // Busy mode is entered again, because the scan's busy period ended before the dialog was
        // shown.
        BeginBusy();
        try
        {
            StatusText = string.Format(Locale.Strings.StatusDeletingDuplicates, dialog.AssetIdsToDelete.Count);
            var delResult = await _libraryService.DeleteAssetsAsync(dialog.AssetIdsToDelete, dialog.DeleteFromDisk);
            if (delResult.IsSuccess)
            {
                // ToList takes a snapshot of the matches before Assets is changed, since removing
                // items while the query is being enumerated would throw.
                var toRemove = Assets.Where(a => dialog.AssetIdsToDelete.Contains(a.Id)).ToList();
                foreach (var a in toRemove) Assets.Remove(a);
                // Deleted assets leave the selection too, so the count and the focus stay true.
                foreach (var a in toRemove) SelectedAssets.Remove(a);
                if (SelectedAsset is not null && dialog.AssetIdsToDelete.Contains(SelectedAsset.Id))
                    SelectedAsset = null;
                SelectedCount = SelectedAssets.Count;
                await LoadGroupsAsync();
                // Deleted assets leave their libraries, so the library counts follow.
                await LoadCollectionsAsync();
                // delResult.Value is subtracted from the count that UpdateTrialWarning relies on.
                _libraryAssetCount -= delResult.Value;
                UpdateTrialWarning();
                StatusText = string.Format(Locale.Strings.StatusDeletedDuplicates, delResult.Value);
            }
            else
            {
                StatusText = delResult.Error ?? "Delete failed.";
            }
            // The tags are reloaded whether or not the delete succeeded.
            await LoadTagsAsync();
        }
        finally { EndBusy(); }
    }

    [RelayCommand]
    private async Task RefreshThumbnailsAsync()
    {
        BeginBusy();
        var assets = await _libraryService.GetAllAssetsAsync();
        var done = 0;
        var total = assets.Count;
        // This allows between 1 and 6 workers: 4 cores give 4, and 12 cores give 6.
        var degree = Math.Max(1, Math.Min(Environment.ProcessorCount, 6));

        await Parallel.ForEachAsync(assets, new ParallelOptions { MaxDegreeOfParallelism = degree },
            async (asset, ct) =>
        {
            var r = await _thumbnailService.RegenerateThumbnailAsync(asset.FilePath, default);
            // Interlocked keeps the shared counter exact across workers, and n is this worker's
            // own number for the status.
            var n = Interlocked.Increment(ref done);
            if (r.IsSuccess)
            {
                // Dispatcher.Invoke runs the update on the UI thread and blocks this worker until
                // it has finished.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Stored assets are matched to grid tiles by Id, and an asset with no tile in
                    // the grid is only counted.
                    var vm = Assets.FirstOrDefault(a => a.Id == asset.Id);
                    if (vm != null) vm.ThumbnailPath = r.Value!.ThumbnailPath;
                    StatusText = string.Format(Locale.Strings.StatusRegenerating, n, total);
                });
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    StatusText = string.Format(Locale.Strings.StatusRegenerating, n, total));
            }
        });

        // done counts every attempt, whether it succeeded or failed.
        StatusText = string.Format(Locale.Strings.StatusRegenerated, done);
        EndBusy();
    }

    [RelayCommand]
    private async Task ManageWatchedFoldersAsync()
    {
        var dialog = new Dialogs.WatchedFoldersDialog(_libraryService)
        {
            // With the licence service the dialog imports a folder it adds, within the trial.
            License = _licenseService,
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
        // Folders added or removed change the library itself, so the tags, the groups and the
        // trial count follow before the grid does.
        if (dialog.FoldersChanged)
        {
            // The flag is cleared so that the trial count is no longer treated as loaded.
            _libraryAssetCountLoaded = false;
            await LoadTagsAsync();
            // A removed folder's assets leave their libraries too.
            await LoadCollectionsAsync();
            await LoadGroupsAsync();
            // Folders added, removed or switched to or from auto-import are watched accordingly.
            await _watcher.StartAutoImportAsync();
        }
        // The grid search runs last, after the sidebar data and the watcher have been refreshed.
        if (dialog.FoldersChanged)
            await SearchAsync();
    }
}
