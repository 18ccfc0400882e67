using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Threading;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Database;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.Dialogs;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Services;
using PelveNor.Desktop.Views;
using PelveNor.Licensing.Client;
using PelveNor.Licensing.Shared;

namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private Task BulkCreateGroupAsync()
    {
        // Bulk grouping needs at least two selected assets and a writable catalog; with fewer than
        // two the command returns without opening the dialog.
        if (SelectedAssetsForBulk.Count < 2 || !CanWriteCatalog)
            return Task.CompletedTask;

        // The proposed name is the current search text when there is one, otherwise the first
        // selected asset's file name, otherwise an empty string.
        var dialog = new NameDialog(Strings.BulkCreateGroupDialogTitle, Strings.BulkCreateGroupDialogText,
            SearchText ?? SelectedAssetsForBulk.FirstOrDefault()?.FileName ?? "");
        if (dialog.ShowDialog() != true)
            return Task.CompletedTask;

        // Ids and the first path are copied out before the filter and search are cleared, so the
        // background work does not depend on the selection changing afterwards.
        var ids = SelectedAssetsForBulk.Select(a => a.Id).ToList();
        var firstPath = SelectedAssetsForBulk.First().FilePath;
        // Clearing the folder filter and the search text means the new group can be seen in an
        // unfiltered view once the operation finishes.
        IsFolderFilterActive = false;
        SearchText = string.Empty;

        return RunLongOperationAsync(async _ =>
        {
            var groupService = new AssetGroupService(_dbFactory);
            var group = await groupService.CreateGroupAsync(dialog.ResultName, ids);
            // The cover is only copied when a group came back and the first asset's file still
            // exists on disk; otherwise the group is kept without a cover.
            if (group != null && File.Exists(firstPath))
            {
                try
                {
                    var cacheDir = ThumbnailService.GetThumbnailCacheDir();
                    Directory.CreateDirectory(cacheDir);
                    // Covers for the same group id with any other extension are deleted first, so
                    // that switching from one extension to another does not leave a stale cover
                    // file next to the new one.
                    var existing = Directory.GetFiles(cacheDir, $"group_cover_{group.Id}.*");
                    foreach (var t in existing)
                        File.Delete(t);

                    // The cover file is named group_cover_{id} plus the source extension, e.g.
                    // group 12 from "a.png" gives group_cover_12.png in the thumbnail cache.
                    var destPath = Path.Combine(cacheDir, $"group_cover_{group.Id}{Path.GetExtension(firstPath)}");
                    File.Copy(firstPath, destPath, true);
                    await groupService.SetGroupThumbnailAsync(group.Id, destPath);
                    // The view-model path is set only after the database write succeeds, so a
                    // failed save leaves the old cover on screen.
                    group.ThumbnailPath = destPath;
                }
                catch { /* ignore thumbnail error */ }
            }
        });
    }

    [RelayCommand]
    private Task BulkAddToGroupAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return Task.CompletedTask;
        // The ids are taken before the view switches to the target group, because changing the
        // view can change what is selected.
        var ids = SelectedAssetsForBulk.Select(a => a.Id).ToList();
        if (ids.Count == 0)
            return Task.CompletedTask;

        IsFolderFilterActive = false;
        SearchText = string.Empty;
        ViewMode = ContentViewMode.AssetsInGroup;
        SelectedGroup = group;

        return RunLongOperationAsync(async _ =>
        {
            var groupService = new AssetGroupService(_dbFactory);
            // Assets are moved one at a time, each in its own service call, so a failure partway
            // through leaves the earlier assets already moved.
            foreach (var assetId in ids)
            {
                await groupService.MoveAssetToGroupAsync(assetId, group.Id);
            }
        });
    }

    [RelayCommand]
    private Task DetectSeriesAsync()
    {
        return RunLongOperationAsync(async ct =>
        {
            var service = new Core.Services.SeriesDetectionService(_dbFactory);
            // An empty string is passed as the argument for detection; when nothing is found the
            // view mode and suggestions are left as they were.
            var detected = await service.DetectPotentialSeriesAsync("");

            if (detected.Count == 0)
            {
                return;
            }

            // Switch to Series View
            ViewMode = ContentViewMode.Series;

            // Pass suggestions to Series View
            if (StackSeriesViewModel != null)
            {
                // The old suggestions are cleared before the new ones are added, so results from
                // earlier runs are not mixed in.
                StackSeriesViewModel.SuggestedSeries.Clear();
                foreach (var item in detected)
                {
                    StackSeriesViewModel.SuggestedSeries.Add(item);
                }
            }

            // Refresh Series listing only
            await LoadSeriesAsync();

            // The group selection is cleared after the series list reloads, so the Series view
            // does not stay scoped to a collection.
            SelectedGroup = null;
        }, indeterminate: true, showProgress: true);
    }

    [RelayCommand]
    private void OpenGroup(AssetGroupViewModel? group)
    {
        if (group == null)
            return;
        IsPostMode = false;
        // Opening a group is done by selecting its tree node, whose key is the prefix followed by
        // "g:" and the group id.
        V5SelectedTreeNode = OllamaV5Config.Prefix + "g:" + group.Id;
    }

    [RelayCommand]
    private async Task RenameGroupAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return;
        var dialog = new NameDialog(Strings.RenameCollection, Strings.CollectionName, group.Name);
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            var service = new AssetGroupService(_dbFactory);
            await service.RenameGroupAsync(group.Id, dialog.ResultName);
            // The displayed name changes only after the database rename has succeeded; on failure
            // the error message goes to the status bar.
            group.Name = dialog.ResultName;
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return;
        // The count read here is the view model's cached AssetCount, which may differ from the
        // database at the moment of deletion.
        var count = group.AssetCount;
        var confirm = MessageBox.Show(string.Format(Strings.DeleteCollectionConfirm, group.Name, count), Strings.DeleteCollectionTitle,
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;
        try
        {
            var service = new AssetGroupService(_dbFactory);
            await service.DeleteGroupAsync(group.Id);
            // The whole current view is refreshed after the deletion instead of removing just this
            // group from the list.
            await RefreshCurrentViewAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SetGroupCoverAsync(AssetViewModel? asset)
    {
        if (!CanWriteCatalog)
            return;
        // In group view the cover is applied to the open group; in any other view it goes to
        // whatever group the asset belongs to in the database.
        if (IsGroupViewMode)
        {
            var targetGroup = SelectedGroup;
            if (targetGroup == null || asset == null)
                return;
            try
            {
                var service = new AssetGroupService(_dbFactory);
                // This path is written over in place and older covers with other extensions are
                // not removed, unlike in bulk group creation.
                var destPath = Path.Combine(ThumbnailService.GetThumbnailCacheDir(), $"group_cover_{targetGroup.Id}{Path.GetExtension(asset.FilePath)}");
                File.Copy(asset.FilePath, destPath, true);
                await service.SetGroupThumbnailAsync(targetGroup.Id, destPath);
                targetGroup.ThumbnailPath = destPath;
            }
            catch (Exception ex)
            {
                StatusText = ex.Message;
            }
        }
        else if (asset != null)
        {
            using var db = _dbFactory.CreateDbContext();
            var assetEntity = await db.Assets.FindAsync(asset.Id);
            // An asset that is not in any group gets no cover change and shows no message.
            if (assetEntity != null && assetEntity.GroupId.HasValue)
            {
                var groupService = new AssetGroupService(_dbFactory);
                var destPath = Path.Combine(ThumbnailService.GetThumbnailCacheDir(), $"group_cover_{assetEntity.GroupId.Value}{Path.GetExtension(asset.FilePath)}");
                File.Copy(asset.FilePath, destPath, true);
                await groupService.SetGroupThumbnailAsync(assetEntity.GroupId.Value, destPath);

                // Only a group that is already loaded in AssetGroups gets its thumbnail updated on
                // screen.
                var groupVm = AssetGroups.FirstOrDefault(g => g.Id == assetEntity.GroupId.Value);
                if (groupVm != null)
                    groupVm.ThumbnailPath = destPath;
            }
        }
    }

    [RelayCommand]
    private Task BulkRemoveFromGroupAsync()
    {
        // Removal only applies while a group is open; outside group view the command does nothing.
        if (!IsGroupViewMode || SelectedGroup == null)
            return Task.CompletedTask;
        var selected = SelectedAssetsForBulk.ToList();
        if (selected.Count == 0)
            return Task.CompletedTask;

        return RunLongOperationAsync(async _ =>
        {
            var groupService = new AssetGroupService(_dbFactory);
            foreach (var asset in selected)
            {
                // Moving an asset to a null group takes it out of its group without deleting the
                // asset.
                await groupService.MoveAssetToGroupAsync(asset.Id, null);
            }
        });
    }


    [RelayCommand]
    private void ActivateLicense()
    {
        if (LicenseService == null)
        {
            return;
        }
        // The dialog factory is passed in so the licence window can open NameDialog with its
        // challenge, title, content, submit and copy-tip arguments.
        LicenseWindow.ShowDialogInstance(LicenseService, _offlineCertStore, _offlineCertVerifier,
            (ch, title, content, submit, copyTip) => new NameDialog(ch, title, content, submit, copyTip));
    }

    [RelayCommand]
    private void DeactivateLicense()
    {
        var res = MessageBox.Show(Strings.LicenseDeactivateConfirm, Strings.LicenseModalTitle,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (res != MessageBoxResult.Yes)
            return;

        // The clear runs without being awaited, so the status text says deactivated before the
        // clear has finished and any error is not shown here.
        _ = LicenseService.ClearAsync();
        StatusText = Strings.LicenseDeactivated;
    }

    [RelayCommand]
    private Task PlaceInPhotoshopAsync() => OpenAssetsInPhotoshopAsync(SelectedAssetsForBulk.ToList());

    [RelayCommand]
    private Task PlaceGroupInPhotoshopAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return Task.CompletedTask;

        return RunLongOperationAsync(async ct =>
        {
            using var db = _dbFactory.CreateDbContext();
            var assets = await db.Assets
                .Where(a => a.GroupId == group.Id)
                .OrderBy(a => a.GroupOrder)
                .ToListAsync(ct);

            // The thumbnail delegate captures each entity and ignores its own argument.
            var vms = assets.Select(a => new AssetViewModel(a, i => ThumbnailService.GenerateThumbnailAsync(a.Id, a.FilePath))).ToList();
            await OpenAssetsInPhotoshopAsync(vms);
        });
    }

    private async Task OpenAssetsInPhotoshopAsync(List<AssetViewModel> selected)
    {
        if (selected.Count == 0)
            return;

        // Files missing from disk are reported with a count and then skipped; placing stops only
        // when none of them exist.
        var existing = selected.Where(a => File.Exists(a.FilePath)).ToList();
        if (existing.Count < selected.Count)
        {
            var missing = selected.Count - existing.Count;
            MessageBox.Show(string.Format(Strings.PhotoshopFilesNotFoundMessage, missing), Strings.PhotoshopFilesNotFoundTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        if (existing.Count == 0)
            return;

        StatusText = Strings.PhotoshopPlacing;

        bool? isTransparent = null;

        try
        {
            // The connection check comes first; its result is the transparency flag passed to
            // every placement, and a non-null result is what counts as connected further down.
            isTransparent = await _psAutomation.CheckConnectionAsync();
            // This context is not disposed, and usage counts are saved only once after the whole
            // loop, so an exception partway through leaves those increments unsaved in the
            // database while the view models keep them.
            var db = _dbFactory.CreateDbContext();
            foreach (var asset in existing)
            {
                await _psAutomation.PlaceAssetFileAsync(asset.FilePath, asset.FileName, isTransparent.Value, asset.BlendMode);
                // The in-memory counter goes up before the entity is looked up, so the view model
                // and the database get the same value.
                asset.UsageCount++;
                var entity = await db.Assets.FindAsync(asset.Id);
                if (entity != null) entity.UsageCount = asset.UsageCount;
            }
            await db.SaveChangesAsync();
        }
        catch (Exception ex) 
        {
            LogService.Instance.Error("Photoshop", "Failed to place assets", ex);
            StatusText = ex.Message;
        }

        // When the check succeeded only the transparency flag is updated here; the connected flag
        // is set to false only when the check failed.
        if (isTransparent != null)
        {
            IsPhotoshopTransparent = isTransparent.Value;
        }
        else
        {
            IsPhotoshopConnected = false;
            IsPhotoshopTransparent = false;
        }
        // The status timer is stopped and started again, so its next tick is counted from this
        // placement.
        _psStatusTimer.Stop();
        _psStatusTimer.Start();
    }

    private async Task UpdatePhotoshopStatusAsync()
    {
        bool? isTransparent;

        try
        {
            isTransparent = await _psAutomation.CheckConnectionAsync();
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning("Photoshop", "Connection check failed", ex);
            isTransparent = null;
        }

        if (isTransparent != null)
        {
            IsPhotoshopConnected = true;
            IsPhotoshopTransparent = isTransparent.Value;
        }
        else
        {
            IsPhotoshopConnected = false;
            IsPhotoshopTransparent = false;
        }
    }

    [RelayCommand]
    private Task CheckPsConnectionAsync()
    {
        return RunLongOperationAsync(async ct =>
        {
            bool? isTransparent = null;
            try
            {
                isTransparent = await _psAutomation.CheckConnectionAsync();
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("Photoshop", "Connection check failed", ex);
                isTransparent = null;
            }

            // The flags are set through the dispatcher because this delegate runs inside the long
            // operation, possibly off the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (isTransparent != null)
                {
                    IsPhotoshopConnected = true;
                    IsPhotoshopTransparent = isTransparent.Value;
                }
                else
                {
                    IsPhotoshopConnected = false;
                    IsPhotoshopTransparent = false;
                }
            });
        });
    }

    [RelayCommand]
    private async Task SetBlendModeAsync(BlendMode mode)
    {
        if (SelectedAsset == null) return;
        // The view model is updated before the save, so a failed save is logged but the on-screen
        // blend mode keeps the new value.
        SelectedAsset.BlendMode = mode;
        
        using var db = _dbFactory.CreateDbContext();
        var asset = await db.Assets.FindAsync(SelectedAsset.Id);
        if (asset != null)
        {
            try 
            {
                asset.BlendMode = mode;
                await db.SaveChangesAsync();
            }
            catch (Exception ex) { LogService.Instance.Error("BlendMode", "Save failed", ex); }
        }
    }

    [RelayCommand]
    private async Task CreateTagAsync()
    {
        var dialog = new NameDialog(Strings.CreateTag, Strings.TagName);
        if (dialog.ShowDialog() != true)
            return;

        using var db = _dbFactory.CreateDbContext();
        // Names are compared exactly; a tag that already exists is left alone without any message.
        var existing = await db.Tags.FirstOrDefaultAsync(t => t.Name == dialog.ResultName);
        if (existing == null)
        {
            var tag = new Tag { Name = dialog.ResultName };
            db.Tags.Add(tag);
            await db.SaveChangesAsync();
            AllTags.Add(new TagViewModel(tag));
        }
    }

    [RelayCommand]
    private Task AddTagToSelectedAssetAsync()
    {
        if (SelectedAsset == null)
            return Task.CompletedTask;

        // The selected tag wins; when none is selected the free text typed in the tag search is
        // used as the name.
        return ApplyTagToSelectedAssetAsync(SelectedTag?.Name ?? TagSearchText);
    }

    [RelayCommand]
    private Task RemoveTagFromSelectedAssetAsync(string? name)
    {
        if (SelectedAsset == null || string.IsNullOrWhiteSpace(name))
            return Task.CompletedTask;

        return RunLongOperationAsync(async ct =>
        {
            using var db = _dbFactory.CreateDbContext();
            var asset = await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag)
                .FirstOrDefaultAsync(a => a.Id == SelectedAsset.Id, ct);
            var tag = await db.Tags.FirstOrDefaultAsync(t => t.Name == name, ct);
            if (asset != null && tag != null)
            {
                var assetId = asset.Id;
                // Only the link between the asset and the tag is removed; the Tag row itself
                // stays.
                asset.AssetTags.RemoveAll(at => at.TagId == tag.Id);
                await db.SaveChangesAsync(ct);

                // The asset is reloaded with its tags after saving so the view model reflects what
                // is actually stored.
                var refreshed = await ReloadAssetWithTagsAsync(db, assetId, ct);
                SelectedAsset?.UpdateFrom(refreshed);
            }
        });
    }

    [RelayCommand]
    private Task ConfirmTagOnSelectedAssetAsync(TagChipViewModel? tagChip)
    {
        if (SelectedAsset == null || tagChip == null)
            return Task.CompletedTask;

        return RunLongOperationAsync(async ct =>
        {
            using var db = _dbFactory.CreateDbContext();
            var asset = await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag)
                .FirstOrDefaultAsync(a => a.Id == SelectedAsset.Id, ct);
            if (asset != null)
            {
                var assetId = asset.Id;
                // Tag chips are matched by name, so if the asset has two tags with the same name
                // only the first one is confirmed.
                var assetTag = asset.AssetTags.FirstOrDefault(at => at.Tag.Name == tagChip.Name);
                if (assetTag != null)
                {
                    assetTag.IsConfirmed = true;
                    await db.SaveChangesAsync(ct);

                    var refreshed = await ReloadAssetWithTagsAsync(db, assetId, ct);
                    SelectedAsset?.UpdateFrom(refreshed);
                    
                    // The chip is set to confirmed after UpdateFrom as well, in case the refreshed
                    // data does not carry the flag onto the existing chip.
                    var vm = SelectedAsset?.Tags.FirstOrDefault(t => t.Name == tagChip.Name);
                    if (vm != null) vm.IsConfirmed = true;
                }
            }
        });
    }

    [RelayCommand]
    private Task ApproveAiTagsAsync()
    {
        if (SelectedAsset == null || !SelectedAsset.HasUnconfirmedAiTags)
            return Task.CompletedTask;

        return RunLongOperationAsync(async ct =>
        {
            using var db = _dbFactory.CreateDbContext();
            var asset = await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag)
                .FirstOrDefaultAsync(a => a.Id == SelectedAsset.Id, ct);
            if (asset != null)
            {
                var assetId = asset.Id;
                // Only tags that are not manual and not yet confirmed are changed; manual tags are
                // left as they are.
                foreach (var at in asset.AssetTags.Where(at => at.Source != TagSource.Manual && !at.IsConfirmed))
                {
                    at.IsConfirmed = true;
                }
                await db.SaveChangesAsync(ct);

                var refreshed = await ReloadAssetWithTagsAsync(db, assetId, ct);
                SelectedAsset?.UpdateFrom(refreshed);
                
                // Update chips
                foreach(var chip in SelectedAsset?.Tags) chip.IsConfirmed = true;
            }
        });
    }

    [RelayCommand]
    private Task AddCollectionToSelectedAssetAsync()
    {
        if (SelectedAsset == null)
            return Task.CompletedTask;

        // The collection name comes from the selected collection, or from the search text when no
        // collection is selected.
        return ApplyCollectionToSelectedAssetAsync(SelectedCollection?.Name ?? CollectionSearchText);
    }

    [RelayCommand]
    private Task RemoveCollectionFromSelectedAssetAsync(string? name)
    {
        if (SelectedAsset == null || string.IsNullOrWhiteSpace(name))
            return Task.CompletedTask;

        return RunLongOperationAsync(async ct =>
        {
            using var db = _dbFactory.CreateDbContext();
            var asset = await db.Assets.Include(a => a.AssetCollections).ThenInclude(ac => ac.Collection)
                .FirstOrDefaultAsync(a => a.Id == SelectedAsset.Id, ct);
            var collection = await db.Collections.FirstOrDefaultAsync(c => c.Name == name, ct);
            if (asset != null && collection != null)
            {
                var assetId = asset.Id;
                // Only the membership is removed; the collection itself stays.
                asset.AssetCollections.RemoveAll(ac => ac.CollectionId == collection.Id);
                await db.SaveChangesAsync(ct);
                var refreshed = await ReloadAssetWithTagsAsync(db, assetId, ct);
                SelectedAsset?.UpdateFrom(refreshed);
            }
        });
    }

    [RelayCommand]
    private Task FindDuplicatesAsync()
    {
        if (!CanWriteCatalog)
            return Task.CompletedTask;

        // This operation owns its token source directly instead of going through
        // RunLongOperationAsync, so the progress state is set here by hand.
        var cts = new CancellationTokenSource();
        _runningOperationCts = cts;
        IsLongRunning = true;
        IsCancellable = true;
        IsIndeterminate = false;
        ProgressValue = 0;
        StatusText = Strings.StatusHashingAssets;
        return FindDuplicatesCoreAsync(cts);
    }

    private async Task FindDuplicatesCoreAsync(CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            var folders = await CatalogWatchService.GetWatchedFolderCatalogPathsAsync();
            if (folders.Length == 0)
            {
                System.Windows.MessageBox.Show(
                    PelveNor.Desktop.Locale.Strings.DuplicatesNeedWatchedFolder,
                    PelveNor.Desktop.Locale.Strings.MenuToolsFindDuplicates,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Phase 1: Hashing
            Action<(int done, int total)> onHashProgress = p => System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                StatusText = string.Format(PelveNor.Desktop.Locale.Strings.StatusHashingAssets, p.done, p.total);
            });

            await _duplicateReviewService.SyncAndHashCatalogAsync(folders, onHashProgress, ct);

            // Phase 2: Grouping
            var groups = await _duplicateReviewService.FindDuplicateGroupsAsync(ct);
            // Cancellation is checked again after grouping, so a cancelled run never opens the
            // review dialog.
            if (ct.IsCancellationRequested) return;

            if (groups.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    PelveNor.Desktop.Locale.Strings.DuplicatesNone,
                    PelveNor.Desktop.Locale.Strings.MenuToolsFindDuplicates,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Phase 3: UI Review
            var dialog = new PelveNor.Desktop.Dialogs.DuplicateReviewDialog(
                groups,
                path => new System.Windows.Media.Imaging.BitmapImage(new Uri(path))
            )
            {
                Owner = Owner
            };

            if (dialog.ShowDialog() == true && dialog.AssetIdsToDelete.Count > 0)
            {
                // Only the in-memory list is trimmed here; the dialog's list of ids decides which
                // assets are affected.
                var idMap = AllAssets
                    .Where(a => dialog.AssetIdsToDelete.Contains(a.Id))
                    .ToList();
                
                foreach (var asset in idMap)
                {
                    AllAssets.Remove(asset);
                }
                StatusText = string.Format(PelveNor.Desktop.Locale.Strings.DuplicatesDeletedStatus, dialog.AssetIdsToDelete.Count);
            }

            // Stats reload without being awaited, and this also happens when the dialog was
            // cancelled.
            _ = LoadStatsAsync();
        }
        catch (OperationCanceledException) { /* Cancelled */ }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            LogService.Instance.Error("Duplicates", "FindDuplicates failed", ex);
        }
        finally
        {
            // The busy state is reset only when this operation is still the current one, so a
            // newer operation that replaced the token source is not cleared by this one.
            cts.Dispose();
            if (_runningOperationCts == cts)
            {
                _runningOperationCts = null;
                IsLongRunning = false;
                IsCancellable = false;
                IsIndeterminate = false;
                ProgressValue = 0;
            }
        }
    }

    [RelayCommand]
    private Task RefreshThumbnailsAsync()
    {
        if (!CanWriteCatalog)
            return Task.CompletedTask;

        return RunLongOperationAsync(_ => LoadAllAssetsAsync());
    }

    [RelayCommand]
    private async Task ManageWatchedFoldersAsync()
    {
        var dialog = new WatchedFoldersDialog(_dbFactory)
        {
            Owner = Owner
        };

        if (dialog.ShowDialog() == true && dialog.FoldersChanged)
        {
            await LoadAllCategoriesAndTagsAsync();
            await RefreshCurrentViewAsync();
        }
    }

    [RelayCommand]
    private Task RescanFoldersAsync()
    {
        if (!CanWriteCatalog)
            return Task.CompletedTask;

        return RunLongOperationAsync(async ct =>
        {
            var folders = await CatalogWatchService.GetWatchedFolderCatalogPathsAsync();
            if (folders.Length == 0)
            {
                System.Windows.MessageBox.Show(
                    PelveNor.Desktop.Locale.Strings.RescanNeedsWatchedFolders,
                    PelveNor.Desktop.Locale.Strings.MenuToolsRescan,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            Action<(int done, int total)> onProgress = p => System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // A total of zero shows 0 percent instead of dividing by zero; e.g. 30 of 120
                // gives 25.
                ProgressValue = p.total == 0 ? 0 : p.done * 100.0 / p.total;
                StatusText = string.Format(PelveNor.Desktop.Locale.Strings.RescanProgress, p.done, p.total);
            });

            int found = await FolderScanService.ScanMultipleFoldersAsync(folders, onProgress, ct);
            StatusText = string.Format(PelveNor.Desktop.Locale.Strings.RescanDone, found);
            await LoadAllCategoriesAndTagsAsync();
            await RefreshCurrentViewAsync();
        });
    }

    [RelayCommand]
    private void DownloadFfmpeg()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = PelveNor.Desktop.Services.FfmpegInstaller.GetReleasesPageUrl(),
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
    }

    [RelayCommand]
    private void InstallBrowserExtension()
    {
        if (!BrowserExtensionInstallService.TryOpenTarget())
        {
            StatusText = Strings.BrowserExtensionInstallFailed;
            return;
        }
        StatusText = Strings.BrowserExtensionInstallNotify;
    }

    [RelayCommand]
    private void SetExtensionSaveFolder()
    {
        // The context created here is not disposed after the read.
        var setting = _dbFactory.CreateDbContext().Settings.FirstOrDefault(s => s.Key == ImageBoardQuickSaveSettingsHelper.KeyPath);
        var defaultPath = ImageBoardQuickSaveSettingsHelper.ResolveEffectiveRoot(setting?.Value);

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Strings.ExtensionQuickSaveFolderTitle,
            InitialDirectory = defaultPath
        };

        if (dialog.ShowDialog() == true)
        {
            var selectedPath = dialog.FolderName;
            SaveSetting(ImageBoardQuickSaveSettingsHelper.KeyPath, selectedPath);
            // The folder is written both to the database setting and to the file-based settings
            // read by the extension.
            ImageBoardQuickSaveSettingsHelper.MergeIntoFileSettings(selectedPath);
            StatusText = string.Format(Strings.StatusExtensionFolderUpdated, selectedPath);
        }
    }

    [RelayCommand]
    private Task RetagAllAsync()
    {
        var cts = new CancellationTokenSource();
        RunningOperationCts = cts;
        IsLongRunning = true;
        IsCancellable = true;
        IsIndeterminate = true;
        ProgressValue = 0;
        StatusText = Strings.AutoTagAllRunningStatus;

        var ct = cts.Token;

        // The work runs on a thread-pool thread, so the dialogs and status updates inside it run
        // off the UI thread.
        return Task.Run(async () =>
        {
            try
            {
                var timeout = TimeSpan.FromSeconds(_settingsService.GetOllamaTimeout());
                using var db = _dbFactory.CreateDbContext();
                var autoTagEnabled = _settingsService.GetAutoTagEnabled();
                List<Asset> assets = await db.Assets
                    .Include(a => a.AssetTags)
                    .ThenInclude(at => at.Tag)
                    .ToListAsync(ct);

                // The write check comes after the assets have been loaded, so a read-only catalog
                // still costs the full query before returning.
                if (!CanWriteCatalog)
                    return;

                StatusText = string.Format(Strings.AutoTagAllCountStatus, assets.Count);

                var ollama = _settingsService.Current.Ollama;
                // When Ollama is enabled, the import service handles every asset in one call and
                // the local scoring loop below is skipped.
                if (ollama.Enabled)
                {
                    await Core.Services.Ollama.OllamaV5TagImportService.ApplyOllamaTagsAfterScanAsync(
                        _dbFactory, assets.Select(a => a.Id), ollama, autoTagEnabled, cancellationToken: ct);

                    StatusText = Strings.AutoTagAllCompleted;
                    await LoadAllCategoriesAndTagsAsync();
                    await RefreshCurrentViewAsync();
                    return;
                }

                if (!autoTagEnabled)
                {
                    System.Windows.MessageBox.Show(Strings.AutoTagAllOllamaUnavailable, Strings.SettingsTitle,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Category tags are left out of the candidates; only plain tags can be suggested.
                var tagCandidates = await db.Tags.Where(t => !t.IsCategory).Select(t => t.Name).ToListAsync(ct);
                var allKeywords = await db.Keywords.Select(k => new { k.MainLanguage, k.Language, k.Term }).ToListAsync(ct);
                var keywordMap = allKeywords
                    .GroupBy(k => k.MainLanguage)
                    .ToDictionary(g => g.Key, g => g.Select(x => new { x.Language, x.Term }).ToList());
                var categories = await db.Categories.Include(c => c.Translations).ToListAsync(ct);
                // Category names are lower-cased for the UI language so they can be matched
                // without regard to case.
                var currentCategoryNamesLower = categories.SelectMany(c => c.Translations)
                    .Where(t => t.Language == osService.DetectUILanguage())
                    .Select(t => t.Name.ToLowerInvariant())
                    .ToHashSet();

                var textScorer = new TextTagScoringService();
                var imageScorer = new ImageTagScoringService();
                var uiLang = osService.DetectUILanguage();
                int totalTagsApplied = 0;
                int totalMovedToCat = 0;
                var classificationService = new ClassificationService(osService, textScorer, imageScorer);
                var predictionJson = _settingsService.Current.Classification.PredictionClassesJson;
                var topN = _settingsService.Current.Classification.TopNTagsPerAsset;
                var ollamaEnabled = _settingsService.Current.Ollama.Enabled;

                int count = 0;
                foreach (var asset in assets)
                {
                    if (ct.IsCancellationRequested) break;
                    count++;
                    StatusText = string.Format(Strings.AutoTagAllFileStatus, count, assets.Count, asset.FileName);
                    
                    try
                    {
                        var aTags = await classificationService.GetSuggestedTagsAsync(asset.FilePath, asset.FileName, ollamaEnabled, timeout, ollamaModel, t => PushOllamaDebug(t), tagCandidates, ct);
                        
                        // Extract language keywords
                        if (keywordMap.TryGetValue(uiLang, out var localizedKeywords))
                        {
                            foreach (var kw in localizedKeywords)
                            {
                                // Keywords of two characters or fewer are ignored, so very short
                                // terms do not match inside unrelated file names.
                                if (kw.Term.Length > 2 && asset.FileName.Contains(kw.Term, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Matching on the term adds the keyword's Language value as
                                    // the tag, and only when it is not already suggested.
                                    if (!aTags.Contains(kw.Language))
                                        aTags.Add(kw.Language);
                                }
                            }
                        }
                        
                        // Suggestions are cut down to the top N configured per asset before they
                        // are stored.
                        var scored = TagSuggestionThresholdHelper.FilterScoredTagsForStorage(aTags, topN);
                        var (catMovedCount, tagsAdded) = await AutoTagService.TagAssetAsync(db, asset.Id, scored, currentCategoryNamesLower, autoTagEnabled);
                        totalTagsApplied += tagsAdded;
                        totalMovedToCat += catMovedCount;

                        // Ollama inference to refine standard tags + extract precise prediction class
                        if (ollamaEnabled && File.Exists(asset.FilePath))
                        {
                            var dbAsset = await db.Assets
                                .Include(a => a.AssetTags)
                                .ThenInclude(at => at.Tag)
                                .FirstOrDefaultAsync(a => a.Id == asset.Id, ct);
                            if (dbAsset != null)
                            {
                                await classificationService.RefinePrecisionAndPredictionAsync(
                                    db, dbAsset, tagCandidates, ollamaModel, ollamaTimeout, _settingsService.Current.Ollama.UseOptimizedImageSize, PelveNor.Core.Services.ServiceProviders.Language,
                                    predictionJson, ct);
                            }
                        }
                    }
                    catch { /* skip failed assets */ }
                    
                    // Progress is a percentage of the loaded list, e.g. 5 of 20 gives 25.
                    ProgressValue = count * 100.0 / assets.Count;
                }

                StatusText = string.Format(Strings.AutoTagAllDetailedCompleted, count, totalTagsApplied, totalMovedToCat);

                await LoadAllCategoriesAndTagsAsync();
                await RefreshCurrentViewAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                StatusText = ex.Message;
                LogService.Instance.Error("AutoTag", "RetagAll failed", ex);
            }
            finally
            {
                // The reset runs through the dispatcher because the finally block runs on the
                // background thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    RunningOperationCts = null;
                    IsLongRunning = false;
                    IsCancellable = false;
                    IsIndeterminate = false;
                    ProgressValue = 0;
                    CancelLongOperationCommand.NotifyCanExecuteChanged();
                });
            }
        });
    }

    [RelayCommand]
    private Task RetagSelectedAsync()
    {
        if (SelectedAssetsForBulk.Count == 0)
            return Task.CompletedTask;

        var cts = new CancellationTokenSource();
        RunningOperationCts = cts;
        IsLongRunning = true;
        IsCancellable = true;
        ProgressValue = 0;
        StatusText = Strings.TestAutoTagRunning;

        var ct = cts.Token;
        var selected = SelectedAssetsForBulk.ToList();

        return Task.Run(async () =>
        {
            try
            {
                var timeout = TimeSpan.FromSeconds(_settingsService.GetOllamaTimeout());
                using var db = _dbFactory.CreateDbContext();
                var ollamaEnabled = _settingsService.Current.Ollama.Enabled;
                var autoTagEnabled = _settingsService.GetAutoTagEnabled();

                // The selection is never empty at this point, so the branch that loads every asset
                // is not reached from this command.
                List<Asset> assets = selected.Count > 0
                    ? await db.Assets.Where(a => selected.Select(s => s.Id).Contains(a.Id))
                        .Include(a => a.AssetTags).ThenInclude(at => at.Tag).ToListAsync(ct)
                    : await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag).ToListAsync(ct);

                if (!CanWriteCatalog)
                    return;

                var ollama = _settingsService.Current.Ollama;
                if (ollama.Enabled)
                {
                    await Core.Services.Ollama.OllamaV5TagImportService.ApplyOllamaTagsAfterScanAsync(
                        _dbFactory, assets.Select(a => a.Id), ollama, autoTagEnabled, cancellationToken: ct);

                    StatusText = Strings.TestAutoTagCompleted;
                    await LoadAllCategoriesAndTagsAsync();
                    await RefreshCurrentViewAsync();
                    return;
                }

                if (!autoTagEnabled)
                {
                    System.Windows.MessageBox.Show(Strings.AutoTagAllOllamaUnavailable, Strings.SettingsTitle,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                StatusText = Strings.TestAutoTagAssetLoading;

                var categories = await db.Categories.Include(c => c.Translations).ToListAsync(ct);
                var currentCategoryNamesLower = categories.SelectMany(c => c.Translations)
                    .Where(t => t.Language == osService.DetectUILanguage())
                    .Select(t => t.Name.ToLowerInvariant())
                    .ToHashSet();

                var textScorer = new TextTagScoringService();
                var imageScorer = new ImageTagScoringService();
                var uiLang = osService.DetectUILanguage();
                var allKeywords = await db.Keywords.Select(k => new { k.MainLanguage, k.Language, k.Term }).ToListAsync(ct);
                var keywordMap = allKeywords
                    .GroupBy(k => k.MainLanguage)
                    .ToDictionary(g => g.Key, g => g.Select(x => new { x.Language, x.Term }).ToList());
                var allTagCandidates = await db.Tags.Where(t => !t.IsCategory).Select(t => t.Name).ToListAsync(ct);

                var classificationService = new ClassificationService(osService, textScorer, imageScorer);
                var predictionJson = _settingsService.Current.Classification.PredictionClassesJson;
                var topN = _settingsService.Current.Classification.TopNTagsPerAsset;

                int processingCount = 0;
                int totalTagsApplied = 0;
                int totalMovedToCat = 0;

                foreach (var asset in assets)
                {
                    if (ct.IsCancellationRequested) break;

                    processingCount++;
                    StatusText = string.Format(Strings.TestAutoTagAssetProcessing, processingCount, assets.Count, asset.FileName);
                    // Unlike RetagAll, there is no per-asset try around this call, so one failing
                    // asset ends the whole run and goes to the outer error handler.
                    var result = await classificationService.ClassifyAssetAsync(
                        asset.FilePath, asset.FileName, ollamaEnabled, timeout, ollamaModel, t => PushOllamaDebug(t), allTagCandidates, ct);

                    // Extrai tags conhecidas dos nomes de ficheiros
                    if (keywordMap.TryGetValue(uiLang, out var localizedKeywords))
                    {
                        foreach (var kw in localizedKeywords)
                        {
                            if (kw.Term.Length > 2 && asset.FileName.Contains(kw.Term, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!result.Tags.Contains(kw.Language))
                                    result.Tags.Add(kw.Language);
                            }
                        }
                    }

                    var scored = TagSuggestionThresholdHelper.FilterScoredTagsForStorage(result.Tags, topN);
                    var (catMovedCount, tagsAdded) = await AutoTagService.TagAssetAsync(db, asset.Id, scored, currentCategoryNamesLower, autoTagEnabled);
                    totalTagsApplied += tagsAdded;
                    totalMovedToCat += catMovedCount;

                    // Ollama inference to refine Tags and extract prediction class
                    if (ollamaEnabled && File.Exists(asset.FilePath))
                    {
                        var dbAsset = await db.Assets
                            .Include(a => a.AssetTags)
                            .ThenInclude(at => at.Tag)
                            .FirstOrDefaultAsync(a => a.Id == asset.Id, ct);
                        if (dbAsset != null)
                        {
                            await classificationService.RefinePrecisionAndPredictionAsync(
                                db, dbAsset, allTagCandidates, ollamaModel, ollamaTimeout, _settingsService.Current.Ollama.UseOptimizedImageSize, PelveNor.Core.Services.ServiceProviders.Language,
                                predictionJson, ct);
                        }
                    }

                    ProgressValue = processingCount * 100.0 / assets.Count;
                }

                StatusText = string.Format(Strings.TestAutoTagCompleted, totalTagsApplied, totalMovedToCat);

                await LoadAllCategoriesAndTagsAsync();
                await RefreshCurrentViewAsync();
            }
            catch (OperationCanceledException) { /* cancelado */ }
            catch (Exception ex)
            {
                StatusText = ex.Message;
                LogService.Instance.Error("AutoTag", "RetagSelected failed", ex);
            }
            finally
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    RunningOperationCts = null;
                    IsLongRunning = false;
                    IsCancellable = false;
                    ProgressValue = 0;
                    CancelLongOperationCommand.NotifyCanExecuteChanged();
                });
            }
        });
    }

    [RelayCommand]
    private void DownloadModels()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://huggingface.co/models",
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
    }

    [RelayCommand]
    private async Task ManageTagsAsync()
    {
        var dialog = new TagManagementDialog(_dbFactory, osService.DetectUILanguage())
        {
            Owner = Owner
        };
        if (dialog.ShowDialog() == true)
        {
            await LoadAllCategoriesAndTagsAsync();
            await RefreshCurrentViewAsync();
        }
    }

    [RelayCommand]
    private async Task ManageLibrariesAsync()
    {
        var dialog = new ManageCategoriesDialog(_dbFactory, osService)
        {
            Owner = Owner,
            LicenseService = LicenseService
        };
        if (dialog.ShowDialog() == true)
        {
            await LoadAllCategoriesAndTagsAsync();
            await RefreshCurrentViewAsync();
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        var manifestUrl = PelveNor.Desktop.Services.UpdateService.ResolveManifestUrl();
        // When no manifest URL can be resolved, the check ends with a message and no network call
        // is made.
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            MessageBox.Show(
                PelveNor.Desktop.Locale.Strings.UpdateUrlMissingMessage,
                PelveNor.Desktop.Locale.Strings.ModalInformation,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        UpdateCheckRunning = true;
        UpdateCheckParityMessage = null;
        try
        {
            var cur = PelveNor.Desktop.Services.UpdateMeta.DisplayVersion;
            // ConfigureAwait(false) means the code after this await may run off the UI thread,
            // which is why the failure dialog goes through the dispatcher.
            var r = await _updateClient.GetLatestAsync(cur, ProductIds.PelveNor3)
                .ConfigureAwait(false);

            if (!r.Success)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        string.Format(PelveNor.Desktop.Locale.Strings.UpdateCheckFailedMessage, r.Error ?? ""),
                        PelveNor.Desktop.Locale.Strings.ModalInformation,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
                return;
            }

            UpdateRetryMinutes = r.RetryAfterMinutes;
            UpdateManifestTtl = r.ManifestCacheTtlMinutes;
            UpdateMinVersionPinned = r.MinVersionForAccess;
            UpdateCriticalRequiredAboveClient = r.CriticalUpdateRequired;

            // The message is only "available" or "force" when an update is flagged and a non-empty
            // latest version came back; otherwise it is "uptodate".
            if (r.UpdateAvailable && r.LatestVersion is { Length: > 0 })
                UpdateCheckParityMessage = r.ForceUpdate ? "force" : "available";
            else
                UpdateCheckParityMessage = "uptodate";
        }
        finally
        {
            // The running flag is cleared in finally, so it also goes back to false after a
            // failure or an exception.
            UpdateCheckRunning = false;
        }
    }

    [RelayCommand]
    private void ShowAbout()
    {
        var dlg = new AboutWindow(UpdateCheckRunning, _updateClient)
        {
            Owner = Owner
        };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private void ShowAnalytics()
    {
        var dlg = new PelveNor.Desktop.Dialogs.AnalyticsDialog(_dbFactory, osService.DetectUILanguage())
        {
            Owner = Owner
        };
        dlg.ShowDialog();
    }
}

public partial class TagChipViewModel : ObservableObject
{
    public string Name { get; }
    public TagSource Source { get; }
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiUnconfirmed), nameof(DisplayName))]
    private bool _isConfirmed;

    public TagChipViewModel(string name, TagSource source, bool isConfirmed)
    {
        Name = name;
        Source = source;
        _isConfirmed = isConfirmed;
    }

    /// <summary>
    /// Any tag that is not manual and not yet confirmed counts as an unconfirmed AI tag.
    /// </summary>
    public bool IsAiUnconfirmed => Source != TagSource.Manual && !IsConfirmed;
    /// <summary>
    /// Unconfirmed AI tags are shown with a ✦ in front; confirming one changes the display name
    /// through the change notification.
    /// </summary>
    public string DisplayName => IsAiUnconfirmed ? "✦ " + Name : Name;
}
