/*
 * Menu commands for the main window: rescanning watched folders, ffmpeg and CLIP model downloads,
 * browser-extension setup, AI re-tagging, tag and library management, update checks, and the
 * about, analytics and language actions. Most commands open a modal dialog owned by the main
 * window, then refresh view state or StatusText from what the dialog reports. A rescan imports new
 * assets into Assets through progress callbacks, capped by the trial limit when unlicensed. If
 * video files were skipped for lack of ffmpeg, it offers a download and, on success, runs a second
 * pass. The _skipMovsThisSession flag is shared between the rescan and ffmpeg download commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.Services;

namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{

    [RelayCommand]
    private async Task RescanFoldersAsync()
    {
        var folders = await _libraryService.GetWatchedFoldersAsync();
        // With no watched folders the method returns before BeginBusy, so no busy state is entered
        // or left.
        if (folders.Count == 0)
        {
            StatusText = Locale.Strings.StatusNoWatchedFolders;
            return;
        }

        BeginBusy();
        var totalImported = 0;
        // Null means no cap. Each pass subtracts the library's current count from this value
        // before scanning a folder.
        int? maxAssets = _licenseService.IsLicensed ? null : _licenseService.TrialAssetLimit;

        try
        {
            // Falls back to 300 when the setting is absent. The same cap is passed to both scan
            // passes.
            int movFrameCap = _settings.Get("MovFrameCap", 300);
            bool movsSkippedNoFfmpeg = false;
            for (int i = 0; i < folders.Count; i++)
            {
                var f = folders[i];
                var folderName = Path.GetFileName(f.Path);
                StatusText = string.Format(Locale.Strings.StatusScanning, folderName, i + 1, folders.Count);

                // Progress<T> runs its handler on the context captured when it is created. Each
                // reported asset bumps the shared counter, appears in the grid at once, and
                // refreshes the trial warning.
                var progress = new Progress<Asset>(asset =>
                {
                    totalImported++;
                    Assets.Add(new AssetViewModel(asset));
                    StatusText = $"Scanning {folderName}... +{totalImported} new";
                    UpdateTrialWarning();
                });

                // The trial cap counts every asset in the library, not just this rescan's imports, so it
                // is recomputed per folder from the library's own count; a licensed build
                // passes null for no limit.
                var remaining = maxAssets.HasValue ? maxAssets.Value - await CountLibraryAssetsAsync() : (int?)null;
                // Example: a trial limit of 100 with 100 assets already stored gives 0, so this
                // folder and all later ones are skipped.
                if (remaining.HasValue && remaining.Value <= 0) break;

                // forceReprocess is always true here, so existing files are processed again. The
                // callback only records that some video files were skipped for lack of ffmpeg.
                await _libraryService.ScanFolderAsync(
                    f.Id,
                    progress: progress,
                    limit: remaining,
                    movFrameCapOverride: movFrameCap,
                    onMovsSkippedNoFfmpeg: _ => movsSkippedNoFfmpeg = true,
                    forceReprocess: true);
            }

            // Once the offer is declined, the flag set below keeps later rescans in this session
            // from prompting again.
            if (movsSkippedNoFfmpeg && !_skipMovsThisSession)
            {
                var dlg = new Dialogs.FfmpegDownloadDialog(_ffmpegManager)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // The dialog result alone is not enough: a successful download must be reported
                // and ffmpeg must now be available.
                var wantsDownload = dlg.ShowDialog() == true && dlg.DownloadSucceeded && _ffmpegManager.IsAvailable;
                if (wantsDownload)
                {
                    _skipMovsThisSession = false;
                    // The second pass rescans every folder with the same cap logic. It gives no
                    // per-folder status text and no skip callback, and it adds to the same
                    // totalImported.
                    for (int i = 0; i < folders.Count; i++)
                    {
                        var f = folders[i];
                        var folderName = Path.GetFileName(f.Path);
                        var progressWithMov = new Progress<Asset>(asset =>
                        {
                            totalImported++;
                            Assets.Add(new AssetViewModel(asset));
                            UpdateTrialWarning();
                        });
                        var remaining = maxAssets.HasValue ? maxAssets.Value - await CountLibraryAssetsAsync() : (int?)null;
                        if (remaining.HasValue && remaining.Value <= 0) break;
                        await _libraryService.ScanFolderAsync(
                            f.Id,
                            progress: progressWithMov,
                            limit: remaining,
                            movFrameCapOverride: movFrameCap,
                            forceReprocess: true);
                    }
                }
                else
                {
                    // Declining, cancelling, or a failed download all land here.
                    _skipMovsThisSession = true;
                }
            }
        }
        finally
        {
            // Busy ends before the tag reload, so the final status text is set after the UI is no
            // longer marked busy; in finally, so a scan that throws does not leave the UI busy.
            EndBusy();
        }

        // The returned count is discarded; the call is made only when a trial cap applies.
        if (maxAssets.HasValue) await CountLibraryAssetsAsync();
        UpdateTrialWarning();
        await LoadTagsAsync();
        // A fresh search folds new video frames into their group tiles.
        await RefreshCurrentViewAsync();
        // Example: 12 imports across 3 folders reports completion with 12 and 3; 0 imports reports
        // the 3 folders as up to date.
        StatusText = totalImported > 0
            ? string.Format(Locale.Strings.StatusRescanComplete, totalImported, folders.Count)
            : string.Format(Locale.Strings.StatusRescanUpToDate, folders.Count);
    }
    [RelayCommand]
    private void DownloadFfmpeg()
    {
        var dlg = new Dialogs.FfmpegDownloadDialog(_ffmpegManager)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // On success the skip flag is cleared, so the next rescan that meets unprocessed video
        // files can offer the download again.
        if (dlg.ShowDialog() == true && dlg.DownloadSucceeded && _ffmpegManager.IsAvailable)
        {
            _skipMovsThisSession = false;
            StatusText = Locale.Strings.FfmpegDownloadComplete;
        }
    }

    // ─── Browser extension ───────────────────────────────────────────────────

    [RelayCommand]
    private void InstallBrowserExtension()
    {
        var dlg = new Dialogs.ExtensionInstallDialog
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private void SetExtensionSaveFolder()
    {
        // An unset folder reads as the service's default inbox root.
        var current = _settings.Get("ExtensionImport.InboxRoot",
            ExtensionImportService.DefaultInboxRoot);
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Locale.Strings.ExtensionSaveFolderPrompt,
            InitialDirectory = Directory.Exists(current)
                ? current : ExtensionImportService.DefaultInboxRoot,
        };
        // Cancelling leaves the stored folder unchanged and saves nothing.
        if (dlg.ShowDialog(System.Windows.Application.Current.MainWindow) != true) return;

        _settings.Set("ExtensionImport.InboxRoot", dlg.FolderName);
        _settings.Save();
        // The status bar shows the chosen path as confirmation.
        StatusText = dlg.FolderName;
    }

    [RelayCommand]
    private async Task RetagAllAsync()
    {
        // Without a license, the command stops at this check and clears nothing.
        if (!RequireLicense("AI Tagging", "Re-run AI tagging on all assets.")) return;
        var assets = await _libraryService.GetAllAssetsAsync();
        if (assets.Count == 0)
        {
            StatusText = Locale.Strings.StatusNoAssets;
            return;
        }
        // One list of IDs drives the clear, the queue and the reported count, so all three cover
        // the same assets.
        var ids = assets.Select(a => a.Id).ToList();
        // AI tags are cleared before the IDs are queued, so the cleared assets are what the
        // tagging queue receives.
        await _libraryService.ClearAiTagsAsync(ids);
        _taggingQueue.EnqueueMany(ids);
        StatusText = string.Format(Locale.Strings.StatusQueued, ids.Count);
    }

    [RelayCommand]
    private async Task RetagSelectedAsync()
    {
        if (!RequireLicense("AI Tagging", "Re-run AI tagging on selected assets.")) return;
        if (SelectedAssets.Count == 0)
        {
            StatusText = Locale.Strings.StatusNoSelected;
            return;
        }
        // Works on the current selection only, in the same clear-then-queue order as re-tagging
        // everything.
        var ids = SelectedAssets.Select(a => a.Id).ToList();
        await _libraryService.ClearAiTagsAsync(ids);
        _taggingQueue.EnqueueMany(ids);
        StatusText = string.Format(Locale.Strings.StatusQueued, ids.Count);
    }

    [RelayCommand]
    private void DownloadModels()
    {
        if (!RequireLicense("AI Models", "Download CLIP models for AI-powered auto-tagging.")) return;
        var dlg = new Dialogs.ModelDownloadDialog(_clipModelManager)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dlg.ShowDialog();
        // The tagger service is invalidated only on a reported successful download; cancelling
        // leaves it untouched.
        if (dlg.DownloadSucceeded)
        {
            _clipTaggerService.Invalidate();
            StatusText = Locale.Strings.StatusModelsDownloaded;
        }
    }

    [RelayCommand]
    private async Task ManageTagsAsync()
    {
        var dlg = new Dialogs.TagManagerDialog(_libraryService) { Owner = System.Windows.Application.Current.MainWindow };
        dlg.ShowDialog();

        // Tags and search results reload only when the dialog reports a change, so closing it
        // unchanged costs nothing.
        if (dlg.TagsChanged)
        {
            await LoadTagsAsync();
            await SearchAsync();
            // The status format receives an empty string for its argument.
            StatusText = string.Format(Locale.Strings.StatusTagsUpdated, "");
        }
    }

    [RelayCommand]
    private async Task ManageLibrariesAsync()
    {
        var dlg = new Dialogs.LibraryManagerDialog(_libraryService)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dlg.ShowDialog();
        if (dlg.LibrariesChanged)
        {
            // Collections reload first, then library-scoped tags, and the search runs last so it
            // sees both.
            await LoadCollectionsAsync();
            await RefreshLibrariesScopedTagsAsync();
            await SearchAsync();
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        StatusText = Locale.Strings.StatusCheckingUpdates;
        try
        {
            var info = await _updateService.CheckForUpdateAsync();
            // A null result means no newer version; the user then gets an info box showing the
            // current version.
            if (info == null)
            {
                StatusText = Locale.Strings.StatusUpToDate;
                Dialogs.ConfirmDialog.Info(
                    System.Windows.Application.Current.MainWindow,
                    Locale.Strings.CheckForUpdatesTitle,
                    string.Format(Locale.Strings.UpToDateMsg, UpdateService.CurrentVersion));
            }
            else
            {
                ShowUpdateDialog(info);
            }
        }
        catch (Exception ex)
        {
            StatusText = Locale.Strings.StatusUpdateFailed;
            Dialogs.ConfirmDialog.Warn(
                System.Windows.Application.Current.MainWindow,
                Locale.Strings.UpdateError,
                string.Format(Locale.Strings.UpdateErrorMsg, ex.Message));
        }
    }

    [RelayCommand]
    private void ShowAbout()
    {
        var dlg = new Dialogs.AboutDialog { Owner = System.Windows.Application.Current.MainWindow };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private void ShowAnalytics()
    {
        // Unlicensed users stop at this check and the dashboard never opens.
        if (!RequireLicense("Analytics Dashboard", "View library usage statistics, most-used tags, placement history, and color distribution.")) return;
        var dlg = new Dialogs.AnalyticsDashboardDialog(_libraryService)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Persists the code and saves at once; nothing here switches the running UI's language.
    /// </summary>
    public void SaveLanguagePreference(string langCode)
    {
        _settings.Set("Language", langCode);
        _settings.Save();
    }

}
