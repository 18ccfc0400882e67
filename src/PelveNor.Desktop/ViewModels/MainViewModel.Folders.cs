using CommunityToolkit.Mvvm.Input;
using PelveNor.Core.Models;
using PelveNor.Desktop.Dialogs;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.ViewModels;

// Adding a folder: watch it, import it within the trial limit, then offer to put the new assets
// into libraries.
public partial class MainViewModel
{
    /// <summary>The main Add Folder action imports images only (PatchNotes 1.3.0).</summary>
    [RelayCommand]
    private Task AddFolderAsync() => AddFolderCoreAsync(includeVideos: false);

    /// <summary>The ▼ entry of Add Folder also imports the folder's videos as frame groups.</summary>
    [RelayCommand]
    private Task AddFolderWithVideosAsync() => AddFolderCoreAsync(includeVideos: true);

    private async Task AddFolderCoreAsync(bool includeVideos)
    {
        var owner = System.Windows.Application.Current.MainWindow;
        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = includeVideos ? Strings.AddFolderWithVideos : Strings.AddFolder
        };
        if (picker.ShowDialog(owner) != true) return;

        var added = await _libraryService.AddWatchedFolderAsync(picker.FolderName);
        if (!added.IsSuccess)
        {
            StatusText = added.Error ?? Strings.SomethingWentWrong;
            return;
        }
        var folder = added.Value!;
        // A new folder with auto-import on is watched from now on, not only after a restart.
        await _watcher.StartAutoImportAsync();

        // The trial counts the whole library; the folder stays watched, so a rescan after
        // activation imports the rest.
        int? remaining = null;
        if (!_licenseService.IsLicensed)
        {
            remaining = _licenseService.AssetsRemainingInTrial(await CountLibraryAssetsAsync());
            if (remaining <= 0)
            {
                StatusText = Strings.StatusTrialLimitReached;
                UpdateTrialWarning();
                return;
            }
        }

        var importedIds = new List<int>();
        var movFrameCap = _settings.Get("MovFrameCap", 300);
        var movsSkippedNoFfmpeg = false;
        // Progress<T> posts to the UI thread, so the list and the status are only touched there.
        var progress = new Progress<Asset>(asset =>
        {
            importedIds.Add(asset.Id);
            StatusText = $"{Strings.StatusImporting} +{importedIds.Count}";
        });

        BeginBusy();
        try
        {
            StatusText = string.Format(Strings.StatusScanning, Path.GetFileName(folder.Path), 1, 1);
            var scan = await _libraryService.ScanFolderAsync(
                folder.Id,
                progress: progress,
                limit: remaining,
                movFrameCapOverride: movFrameCap,
                onMovsSkippedNoFfmpeg: _ => movsSkippedNoFfmpeg = true,
                includeVideos: includeVideos);
            if (!scan.IsSuccess)
                StatusText = scan.Error ?? Strings.SomethingWentWrong;

            // Videos met without FFmpeg: offer the download once per session, as the rescan does,
            // and import the skipped videos right after a successful download.
            if (movsSkippedNoFfmpeg && !_skipMovsThisSession)
            {
                var dlg = new FfmpegDownloadDialog(_ffmpegManager) { Owner = owner };
                if (dlg.ShowDialog() == true && dlg.DownloadSucceeded && _ffmpegManager.IsAvailable)
                {
                    if (remaining.HasValue)
                        remaining = _licenseService.AssetsRemainingInTrial(await CountLibraryAssetsAsync());
                    if (remaining is null or > 0)
                        await _libraryService.ScanFolderAsync(
                            folder.Id,
                            progress: progress,
                            limit: remaining,
                            movFrameCapOverride: movFrameCap,
                            includeVideos: true,
                            forceReprocess: true);
                }
                else
                {
                    _skipMovsThisSession = true;
                }
            }
        }
        finally
        {
            EndBusy();
        }

        if (remaining.HasValue) await CountLibraryAssetsAsync();
        UpdateTrialWarning();
        await LoadTagsAsync();
        await RefreshCurrentViewAsync();
        StatusText = importedIds.Count > 0
            ? string.Format(Strings.StatusRescanComplete, importedIds.Count, 1)
            : string.Format(Strings.StatusRescanUpToDate, 1);

        if (importedIds.Count > 0)
            await PromptAssignToCollectionsAsync(importedIds);
    }

    /// <summary>
    /// Offers to put freshly imported assets into libraries, unless the user ticked "Don't ask
    /// again" (kept in the settings). Assigning sits behind the licence like every library action.
    /// </summary>
    private async Task PromptAssignToCollectionsAsync(List<int> assetIds)
    {
        _suppressCollectionPrompt |= _settings.Get("SuppressCollectionPrompt", false);
        if (_suppressCollectionPrompt) return;

        var dialog = new FolderCollectionDialog(Collections.Select(c => c.Name).ToList())
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
        if (dialog.DontAskAgain)
        {
            _suppressCollectionPrompt = true;
            _settings.Set("SuppressCollectionPrompt", true);
            _settings.Save();
        }
        if (!dialog.Assigned) return;
        if (!RequireLicense("Collections", "Organize assets into libraries and mood boards.")) return;

        var targetIds = Collections
            .Where(c => dialog.SelectedCollectionNames.Contains(c.Name))
            .Select(c => c.Id)
            .ToList();
        if (dialog.NewCollectionName != null)
        {
            var created = await _libraryService.CreateCollectionAsync(dialog.NewCollectionName);
            if (created.IsSuccess) targetIds.Add(created.Value!.Id);
            else StatusText = created.Error ?? Strings.SomethingWentWrong;
        }
        if (targetIds.Count == 0) return;

        var result = await _libraryService.AddAssetsToCollectionsAsync(assetIds, targetIds);
        await LoadCollectionsAsync();
        // The tiles read their library names from the store.
        await SearchAsync();
        StatusText = string.Format(Strings.StatusAssignedToCollections, result.IsSuccess ? result.Value : 0, targetIds.Count);
    }
}
