/*
 * Holds the main window's state: bound collections, settings-backed options, busy tracking,
 * licence text and the startup sequence. The constructor stores the injected services, reads saved
 * settings straight into backing fields, and wires events from the tagging queue, licence service,
 * locale, Photoshop bridge, watcher and extension import. Handlers that may be raised off the UI
 * thread post their work to the captured dispatcher. InitializeAsync loads collections, tags,
 * groups and search results inside a busy scope, then shows the what's-new dialog and starts the
 * update check and thumbnail repair. Changes to Assets or Groups rebuild GridItems, and selection
 * changes rebuild the filter chips or the removal list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using PelveNor.Desktop.Dialogs;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Services;
using PelveNor.Licensing.Client;
using PelveNor.Licensing.Shared;

namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public ObservableCollection<AssetViewModel> Assets { get; } = new();
    /// <summary>
    /// Multi-selection read by the bulk commands; every change to it refreshes
    /// CollectionsForRemoval through the handler wired in the constructor.
    /// </summary>
    public ObservableCollection<AssetViewModel> SelectedAssets { get; } = new();
    public ObservableCollection<TagViewModel> Tags { get; } = new();
    public ObservableCollection<TagViewModel> SelectedTags { get; } = new();
    /// <summary>
    /// A subset of Tags rebuilt by RefreshFilteredTags from the tag search text and the library
    /// scope; it is cleared and refilled, never edited in place.
    /// </summary>
    public ObservableCollection<TagViewModel> FilteredTags { get; } = new();
    public ObservableCollection<CollectionViewModel> Collections { get; } = new();
    public ObservableCollection<CollectionViewModel> SelectedCollections { get; } = new();
    /// <summary>
    /// Rebuilt from Collections by RefreshFilteredCollections, so it keeps the same order as
    /// Collections.
    /// </summary>
    public ObservableCollection<CollectionViewModel> FilteredCollections { get; } = new();
    public ObservableCollection<CollectionViewModel> CollectionsForRemoval { get; } = new();
    public ObservableCollection<AssetGroupViewModel> Groups { get; } = new();
    /// <summary>
    /// Rebuilt whenever Assets or Groups change and again when the last busy scope ends.
    /// </summary>
    public ObservableCollection<IGridItem> GridItems { get; } = new();
    public ObservableCollection<FilterChipViewModel> ActiveFilterChips { get; } = new();

    /// <summary>
    /// Ids of assets whose tags the tagging queue changed. Events may arrive on any thread and are
    /// drained on the dispatcher, hence a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<int> _pendingTagUpdates = new();
    private readonly Dictionary<int, CancellationTokenSource> _pendingAssetSaves = new();
    private readonly object _pendingAssetSavesLock = new();

    /// <summary>
    /// Every BlendMode value, listed once for binding.
    /// </summary>
    public IReadOnlyList<BlendMode> BlendModes { get; } = Enum.GetValues<BlendMode>();

    private CancellationTokenSource? _refilterDebounce;

    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _statusText = Strings.StatusReady;
    [ObservableProperty] private bool _useAndLogic = true;
    [ObservableProperty] private int _gridColumns = 4;
    [ObservableProperty] private string _tagSearch = string.Empty;
    [ObservableProperty] private string _librarySearch = string.Empty;
    [ObservableProperty] private int _maxRating = 5;

    /// <summary>
    /// Changing the model id also raises change notices for both model labels, whose filled or
    /// empty mark depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClipModelB32Label))]
    [NotifyPropertyChangedFor(nameof(ClipModelB16Label))]
    private string _clipModelId = "vit-b-32";

    /// <summary>
    /// The brush is computed on read, so it needs a change notice whenever the mode changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThumbnailBackgroundBrush))]
    private string _thumbnailBackgroundMode = "Checker";

    [ObservableProperty] private string _taggingProgressText = string.Empty;
    [ObservableProperty] private string _licenseTierText = Strings.Trial;
    [ObservableProperty] private string _trialWarningText = "";

    /// <summary>
    /// True while at least one BeginBusy call is still unmatched by EndBusy.
    /// </summary>
    public bool IsLoading => _busyCount > 0;

    /// <summary>
    /// A counter lets overlapping operations nest; IsLoading is notified only on the move from idle
    /// to busy. Example: two begins raise the count to 2, one end brings it to 1 and IsLoading
    /// stays true.
    /// </summary>
    private void BeginBusy()
    {
        var wasIdle = _busyCount == 0;
        _busyCount++;
        if (wasIdle) OnPropertyChanged(nameof(IsLoading));
    }

    private void EndBusy()
    {
        // Extra EndBusy calls are ignored, so the count never drops below zero.
        if (_busyCount <= 0) return;
        _busyCount--;
        // Only the last EndBusy notifies and rebuilds the grid, once, after all loading has ended.
        if (_busyCount == 0)
        {
            OnPropertyChanged(nameof(IsLoading));
            RebuildGridItems();
        }
    }

    private readonly ILibraryService _libraryService;
    private readonly ILicenseService _licenseService;
    private readonly SettingsService _settings;
    private readonly TaggingQueue _taggingQueue;
    private readonly IThumbnailService _thumbnailService;
    private readonly IDuplicateDetectionService _duplicateService;
    private readonly ClipModelManager _clipModelManager;
    private readonly ClipTaggerService _clipTaggerService;
    private readonly PhotoshopBridgeService _psBridge;
    private readonly EmbeddingSearchService _embeddingSearch;
    private readonly UpdateService _updateService;
    private readonly FfmpegManager _ffmpegManager;
    private readonly MovImportService _movImport;
    private readonly ExtensionImportService _extensionImport;
    private readonly WatcherService _watcher;
    /// <summary>
    /// Assigned in the constructor to the dispatcher of the thread that builds this view model;
    /// every later Invoke or BeginInvoke goes through it.
    /// </summary>
    private System.Windows.Threading.Dispatcher _dispatcher = null!;

    /// <summary>
    /// AI search needs both a licence and the model files on disk.
    /// </summary>
    public bool CanUseAiSearch => _licenseService.IsLicensed && _clipModelManager.ModelsExist;

    // Labels are built from the current locale at binding time, so they update
    // when the language changes (via the PropertyChanged handler below).
    public string SmartObjectEmbeddedLabel =>
        (PhotoshopPlaceLinked ? "○  " : "●  ") + Strings.SmartObjectEmbedded;

    public string SmartObjectLinkedLabel =>
        (PhotoshopPlaceLinked ? "●  " : "○  ") + Strings.SmartObjectLinked;

    [RelayCommand]
    private void SetPhotoshopEmbedded() => PhotoshopPlaceLinked = false;

    [RelayCommand]
    private void SetPhotoshopLinked() => PhotoshopPlaceLinked = true;

    /// <summary>
    /// The fast label is filled unless the id is exactly "vit-b-16", so any other saved id shows
    /// the fast option as chosen.
    /// </summary>
    public string ClipModelB32Label =>
        (ClipModelId == "vit-b-16" ? "○  " : "●  ") + Strings.ClipModelFastLabel;

    public string ClipModelB16Label =>
        (ClipModelId == "vit-b-16" ? "●  " : "○  ") + Strings.ClipModelAccurateLabel;

    [RelayCommand]
    private void SetClipModelB32() => ClipModelId = "vit-b-32";

    [RelayCommand]
    private void SetClipModelB16() => ClipModelId = "vit-b-16";

    /// <summary>
    /// Each mode looks up an application resource and falls back to a fixed brush when it is not
    /// found; any unknown mode uses the "ThumbAppBrush" resource or black.
    /// </summary>
    public System.Windows.Media.Brush ThumbnailBackgroundBrush => ThumbnailBackgroundMode switch
    {
        "Black" => (System.Windows.Media.Brush?)System.Windows.Application.Current.TryFindResource("ThumbBlackBrush") ?? System.Windows.Media.Brushes.Black,
        "White" => (System.Windows.Media.Brush?)System.Windows.Application.Current.TryFindResource("ThumbWhiteBrush") ?? System.Windows.Media.Brushes.White,
        "Checker" => (System.Windows.Media.Brush?)System.Windows.Application.Current.TryFindResource("CheckerBrush") ?? System.Windows.Media.Brushes.Transparent,
        _ => (System.Windows.Media.Brush?)System.Windows.Application.Current.TryFindResource("ThumbAppBrush") ?? System.Windows.Media.Brushes.Black
    };

    /// <summary>
    /// A similar-image search is active while SimilarToAssetName is non-empty.
    /// </summary>
    public bool IsSimilarSearch => !string.IsNullOrEmpty(SimilarToAssetName);

    /// <summary>
    /// Empty for zero or one selected asset; the count text appears from two on.
    /// </summary>
    public string SelectionCountText => SelectedCount > 1 ? string.Format(Strings.StatusSelected, SelectedCount) : "";
    public string LibrarySummaryText => string.Format(Strings.StatusAssets, Assets.Count);

    [RelayCommand]
    private async Task BulkRemoveFromCollectionAsync(CollectionViewModel collection)
    {
        // Nothing happens with no selection or no collection.
        if (SelectedAssets.Count == 0 || collection == null) return;
        var ids = SelectedAssets.Select(a => a.Id).ToList();
        var removed = await _libraryService.RemoveAssetsFromCollectionsAsync(ids, [collection.Id]);
        // A failed removal shows 0 in the status; the tiles below are updated either way.
        var removedCount = removed.IsSuccess ? removed.Value : 0;
        foreach (var asset in SelectedAssets)
            asset.CollectionNames.Remove(collection.Name);
        // Reloading collections refreshes their member counts in the sidebar.
        await LoadCollectionsAsync();
        StatusText = string.Format(Strings.StatusRemovedAssetsFromLibrary, removedCount, collection.Name);
    }

    [RelayCommand]
    private async Task BulkSetBlendModeAsync(BlendMode mode)
    {
        if (SelectedAssets.Count == 0) return;
        // Each asset is saved one after another. The view model is updated before the store write.
        // A copy of the selection is walked, since the user may change it during the awaits.
        foreach (var asset in SelectedAssets.ToList())
        {
            asset.SuggestedBlendMode = mode;
            await _libraryService.UpdateAssetAsync(asset.Id, mode);
        }
        StatusText = string.Format(Strings.StatusBlendModeSet, mode);
    }

    public MainViewModel(
        ILibraryService libraryService,
        ILicenseService licenseService,
        SettingsService settings,
        TaggingQueue taggingQueue,
        IThumbnailService thumbnailService,
        IDuplicateDetectionService duplicateService,
        ClipModelManager clipModelManager,
        ClipTaggerService clipTaggerService,
        PhotoshopBridgeService psBridge,
        UpdateService updateService,
        EmbeddingSearchService embeddingSearch,
        FfmpegManager ffmpegManager,
        MovImportService movImport,
        WatcherService watcher,
        ExtensionImportService extensionImport)
    {
        _libraryService = libraryService;
        _licenseService = licenseService;
        _settings = settings;
        _taggingQueue = taggingQueue;
        _thumbnailService = thumbnailService;
        _duplicateService = duplicateService;
        _clipModelManager = clipModelManager;
        _clipTaggerService = clipTaggerService;
        _psBridge = psBridge;
        _embeddingSearch = embeddingSearch;
        _updateService = updateService;
        _ffmpegManager = ffmpegManager;
        _movImport = movImport;
        _extensionImport = extensionImport;
        _watcher = watcher;


        // Captured from the constructor's thread, so the view model has to be built on the UI
        // thread for the posted handlers to touch bound properties.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Subscribed after the capture: the local API and the watcher already run, and their
        // handlers marshal through the dispatcher.
        _extensionImport.AssetImported += OnExtensionAssetImported;
        _watcher.FolderImported += OnFolderImported;
        // Settings go into backing fields rather than properties, so no change notices or
        // generated change hooks run during construction.
        _gridColumns = _settings.Get("GridColumns", 4);
        _thumbnailBackgroundMode = _settings.Get("ThumbnailBackground", "Checker");
        _photoshopPlaceLinked = _settings.Get("PhotoshopPlaceLinked", false);
        _clipModelId = _settings.Get("ClipModel", "vit-b-32");

        UpdateLicenseState();
        // UpdateLicenseState runs directly in the handler; only the revoked-status messages are
        // posted to the dispatcher.
        _licenseService.LicenseStatusChanged += (_, status) =>
        {
            UpdateLicenseState();
            if (status == PelveNor.Licensing.Shared.LicenseStatus.Revoked)
            {
                _dispatcher.BeginInvoke(() =>
                {
                    StatusText = Strings.StatusLicenseRevoked;
                    TrialWarningText = Strings.StatusLicenseRevoked;
                });
            }
        };

        // Refresh UI-language-dependent strings when the user changes language.
        Locale.LocaleManager.Instance.PropertyChanged += (_, _) =>
        {
            // Tier and trial texts are rebuilt because they hold localised strings.
            UpdateLicenseState();
            UpdateTrialWarning();
            OnPropertyChanged(nameof(SmartObjectEmbeddedLabel));
            OnPropertyChanged(nameof(SmartObjectLinkedLabel));
            OnPropertyChanged(nameof(ClipModelB32Label));
            OnPropertyChanged(nameof(ClipModelB16Label));
        };

        _taggingQueue.ProgressChanged += OnTaggingProgressChanged;
        _taggingQueue.TagsUpdated += OnTagsUpdatedByQueue;

        // Fires once per add, remove or reset, each time refreshing the summary and rebuilding the
        // grid.
        Assets.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(LibrarySummaryText));
            RebuildGridItems();
        };
        Groups.CollectionChanged += (_, _) => RebuildGridItems();
        SelectedAssets.CollectionChanged += (_, _) => RefreshCollectionsForRemoval();
        SelectedTags.CollectionChanged += (_, _) => RebuildActiveFilterChips();
        SelectedCollections.CollectionChanged += (_, _) => RebuildActiveFilterChips();

        _psBridge.ConnectionChanged += OnPsConnectionChanged;
        // The callback first runs after 100 ms and then every 5000 ms on a thread-pool thread; the
        // result comes back through ConnectionChanged, which OnPsConnectionChanged posts to the
        // dispatcher.
        _psCheckTimer = new System.Threading.Timer(
            _ => _psBridge.RefreshConnectionStatus(),
            null, 100, 5000);
    }

    /// <summary>
    /// All four progress properties are set in one posted action, and the text is cleared once
    /// tagging stops.
    /// </summary>
    private void OnTaggingProgressChanged(int processed, int total, bool isRunning)
    {
        _dispatcher.BeginInvoke(() =>
        {
            IsTagging = isRunning;
            TaggingProcessed = processed;
            TaggingTotal = total;
            TaggingProgressText = isRunning
                ? string.Format(Strings.StatusTaggingProgress, processed, total)
                : string.Empty;
        });
    }

    /// <summary>
    /// 0 means no refresh pass is pending and 1 means one is scheduled; it is changed only through
    /// Interlocked calls.
    /// </summary>
    private int _tagRefreshScheduled;

    /// <summary>
    /// Coalesces bursts: the first event in a window schedules one pass and later ones only
    /// enqueue. Example: three assets tagged within 200 ms give one pass that refetches three
    /// assets and reloads tags once.
    /// </summary>
    private void OnTagsUpdatedByQueue(int assetId)
    {
        _pendingTagUpdates.Enqueue(assetId);
        // Only the caller that flips the flag from 0 to 1 posts a pass.
        if (Interlocked.CompareExchange(ref _tagRefreshScheduled, 1, 0) == 0)
        {
            _dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(200);
                // The flag is cleared before the queue is drained. An id enqueued from here on
                // is either drained below or schedules a new pass, so no update is lost. The same
                // id may appear twice in the list, which only costs an extra fetch.
                Interlocked.Exchange(ref _tagRefreshScheduled, 0);
                var idsToRefresh = new List<int>();
                while (_pendingTagUpdates.TryDequeue(out var id))
                    idsToRefresh.Add(id);

                foreach (var id in idsToRefresh)
                {
                    // Ids for assets not in the current list are skipped without a fetch.
                    var assetVm = Assets.FirstOrDefault(a => a.Id == id);
                    if (assetVm == null) continue;
                    var fullResult = await _libraryService.GetAssetByIdAsync(id);
                    if (!fullResult.IsSuccess) continue;
                    var asset = fullResult.Value;
                    // Tags are replaced from the stored asset, and the blend mode is set only when
                    // it differs, which avoids a needless change notice.
                    assetVm.ResetTagsLocal(asset.AssetTags);
                    if (asset.SuggestedBlendMode != assetVm.SuggestedBlendMode)
                        assetVm.SuggestedBlendMode = asset.SuggestedBlendMode;
                }

                // Tags are reloaded once per pass, after all assets in it have been refreshed.
                await LoadTagsAsync();
            });
        }
    }

    private void OnPsConnectionChanged(bool connected)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // Both the flag and the status text change together on the UI thread.
            IsPhotoshopConnected = connected;
            StatusText = connected ? Strings.StatusPsConnected : Strings.StatusPsDisconnected;
        });
    }

    /// <summary>
    /// Called from the constructor, the licence event, the locale handler and RequireLicense.
    /// </summary>
    private void UpdateLicenseState()
    {
        IsLicensed = _licenseService.IsLicensed;
        // A licensed user sees the tier name; otherwise the localised trial text.
        LicenseTierText = _licenseService.IsLicensed ? _licenseService.CurrentTier.ToString() : Strings.Trial;
    }

    /// <summary>
    /// Thresholds, traced: 0 or fewer assets left shows the limit text, 1 to 10 shows the count,
    /// more than 10 clears the warning. Licensed users never see one.
    /// </summary>
    private void UpdateTrialWarning()
    {
        if (_licenseService.IsLicensed)
        {
            TrialWarningText = "";
            return;
        }

        var remaining = _licenseService.AssetsRemainingInTrial(_libraryAssetCount);
        if (remaining <= 0)
            TrialWarningText = Strings.StatusTrialLimitReached;
        else if (remaining <= 10)
            TrialWarningText = string.Format(Strings.StatusAssetsRemaining, remaining);
        else
            TrialWarningText = "";
    }

    /// <summary>
    /// Returns true at once when licensed; otherwise shows the modal upgrade dialog and asks the
    /// service again afterwards, so a key entered in the dialog unlocks the feature in the same
    /// call.
    /// </summary>
    private bool RequireLicense(string featureName, string description)
    {
        if (_licenseService.IsLicensed) return true;

        var dialog = new UpgradePromptDialog(featureName, description, _licenseService)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
        if (dialog.KeyEntered) UpdateLicenseState();
        return _licenseService.IsLicensed;
    }

    /// <summary>
    /// The backfill and the four loads run one after another inside a single busy scope.
    /// </summary>
    public async Task InitializeAsync()
    {
        BeginBusy();
        StatusText = Strings.StatusLoadingLibrary;
        try
        {
            var recoloredTags = await _libraryService.BackfillTagColorsAsync();
            if (recoloredTags > 0) StatusText = string.Format(Strings.StatusAssignedColors, recoloredTags);
            await LoadCollectionsAsync();
            await LoadTagsAsync();
            await LoadGroupsAsync();
            await SearchAsync();
        }
        finally
        {
            // In finally so IsLoading clears and the grid is rebuilt even if a load throws.
            EndBusy();
        }
        // Runs after the busy scope; the two calls after it are started without awaiting, so
        // InitializeAsync returns while they run, and each catches its own exceptions.
        ShowWhatsNewIfUpdated();
        CheckForUpdateOnStartupAsync();
        RepairMissingThumbnailsAsync();
    }

    private async Task RepairMissingThumbnailsAsync()
    {
        try
        {
            var missing = await _libraryService.FindAssetsWithMissingThumbnailsAsync();
            if (missing.Count == 0) return;

            int done = 0, total = missing.Count;
            const int RepairConcurrency = 3;
            // Half the processor count, capped at 3 and at least 1. Example: 8 cores gives 3, 4
            // cores gives 2, 1 core gives 1.
            var degreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount / 2, RepairConcurrency));

            await Parallel.ForEachAsync(missing,
                new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism },
                async (item, ct) =>
                {
                    var result = await _thumbnailService.RegenerateThumbnailAsync(item.sourcePath, ct);
                    // Failed regenerations are skipped and not counted, so the final number counts
                    // only successes.
                    if (!result.IsSuccess) return;
                    await _libraryService.SetAssetThumbnailPathAsync(item.assetId, result.Value.ThumbnailPath);
                    // Workers run in parallel, so the counter is raised atomically; the local copy
                    // keeps each posted status at its own count.
                    var current = Interlocked.Increment(ref done);
                    _dispatcher.BeginInvoke(() =>
                    {
                        var vm = Assets.FirstOrDefault(a => a.Id == item.assetId);
                        if (vm != null) vm.ThumbnailPath = result.Value.ThumbnailPath;
                        StatusText = string.Format(Strings.StatusRegenerating, current, total);
                    });
                });

            // Reached only after every worker has finished, so done holds the final count.
            _dispatcher.BeginInvoke(() => StatusText = string.Format(Strings.StatusRegenerated, done));
        }
        catch { /* non-critical startup task */ }
    }

    /// <summary>
    /// The version is saved before the dialog opens, so it shows at most once per version; a
    /// version with no patch notes entry is recorded but shows nothing.
    /// </summary>
    private void ShowWhatsNewIfUpdated()
    {
        var current = AppInfo.Version;
        var last = _settings.Get<string>("LastSeenVersion", string.Empty);

        if (last == current) return;

        _settings.Set("LastSeenVersion", current);
        _settings.Save();

        if (!PatchNotes.Entries.TryGetValue(current, out var entry)) return;

        var dialog = new WhatsNewDialog(current, entry) { Owner = System.Windows.Application.Current.MainWindow };
        dialog.ShowDialog();
    }

    private async Task CheckForUpdateOnStartupAsync()
    {
        try
        {
            // A skipped version is ignored unless the update is marked required.
            var skippedVersion = _settings.Get<string>("SkippedUpdateVersion", "");
            var update = await _updateService.CheckOnStartupAsync();

            if (update == null) return;

            // Auto-show dialog if user hasn't skipped this version
            if (update.Version == skippedVersion && !update.IsRequired) return;

            // Show dialog on UI thread
            _dispatcher.Invoke(() => ShowUpdateDialog(update));
        }
        catch { }
    }

    private void ShowUpdateDialog(UpdateInfo update)
    {
        var dialog = new UpdateAvailableDialog(_updateService, update)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();

        // Remembered so the startup check stays quiet for this version next time.
        if (dialog.SkippedVersion)
        {
            _settings.Set("SkippedUpdateVersion", update.Version);
            _settings.Save();
        }
    }

    /// <summary>
    /// Matching is a case-insensitive substring test; a null scope means no library filter, and an
    /// empty search keeps every tag in scope.
    /// </summary>
    private void RefreshFilteredTags()
    {
        FilteredTags.Clear();
        var search = TagSearch.ToLowerInvariant();
        foreach (var tag in Tags)
        {
            if (_librariesScopedTagIds != null && !_librariesScopedTagIds.Contains(tag.Id)) continue;
            if (string.IsNullOrEmpty(search) || tag.Name.ToLowerInvariant().Contains(search))
                FilteredTags.Add(tag);
        }
    }

    /// <summary>
    /// With no library selected the scope is null, which shows all tags; otherwise it holds the tag
    /// ids found in the selected libraries.
    /// </summary>
    private async Task RefreshLibrariesScopedTagsAsync()
    {
        if (SelectedCollections.Count == 0)
            _librariesScopedTagIds = null;
        else
        {
            var ids = SelectedCollections.Select(c => c.Id).ToList();
            _librariesScopedTagIds = await _libraryService.GetTagIdsInCollectionsAsync(ids);
        }
        RefreshFilteredTags();
    }
    private void RefreshFilteredCollections()
    {
        FilteredCollections.Clear();
        var search = LibrarySearch.ToLowerInvariant();
        foreach (var col in Collections)
        {
            if (string.IsNullOrEmpty(search) || col.Name.ToLowerInvariant().Contains(search))
                FilteredCollections.Add(col);
        }
    }

    [RelayCommand]
    private async Task CreateCollectionAsync()
    {
        // The licence gate runs before the name dialog opens.
        if (!RequireLicense("Collections", "Organize assets into libraries and mood boards.")) return;

        var dialog = new InputDialog("Library name:", Strings.CreateLibrary) { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        var result = await _libraryService.CreateCollectionAsync(dialog.ResultText);
        if (result.IsSuccess)
        {
            StatusText = string.Format(Strings.StatusLibraryCreated, dialog.ResultText);
            await LoadCollectionsAsync();
        }
        else
        {
            // Falls back to a fixed message when the result carries no error text.
            StatusText = result.Error ?? "Failed to create library.";
        }
    }

    /// <summary>
    /// The dragged item is removed first and the target's index is taken from the shortened list,
    /// so it lands before the target. Example: [A,B,C,D], drag A onto C gives [B,A,C,D]; drag D
    /// onto B gives [A,D,B,C]. A null or missing target appends.
    /// </summary>
    public async Task ReorderLibraryAsync(CollectionViewModel dragged, CollectionViewModel? target)
    {
        if (ReferenceEquals(dragged, target)) return;

        var fromIndex = Collections.IndexOf(dragged);
        if (fromIndex < 0) return;

        Collections.RemoveAt(fromIndex);
        if (target is null)
        {
            Collections.Add(dragged);
        }
        else
        {
            var toIndex = Collections.IndexOf(target);
            if (toIndex < 0) Collections.Add(dragged);
            else Collections.Insert(toIndex, dragged);
        }

        // The filtered list copies Collections' order, so it is rebuilt before the new order is
        // saved.
        RefreshFilteredCollections();
        var ids = Collections.Select(c => c.Id).ToList();
        await _libraryService.UpdateCollectionOrderAsync(ids);
    }

    [RelayCommand]
    private void ToggleCollection(CollectionViewModel collection)
    {
        // IsSelected is kept in step with membership in SelectedCollections.
        if (SelectedCollections.Contains(collection))
        {
            collection.IsSelected = false;
            SelectedCollections.Remove(collection);
        }
        else
        {
            collection.IsSelected = true;
            SelectedCollections.Add(collection);
        }
        // Both refreshes are started without awaiting and run independently.
        _ = RefreshLibrariesScopedTagsAsync();
        _ = SearchAsync();
    }

    [RelayCommand]
    private async Task AddSelectedAssetToCollectionAsync(CollectionViewModel collection)
    {
        // Targets are the multi-selection if any, else the single selected asset, else nothing.
        var targets = SelectedAssets.Count > 0
            ? SelectedAssets.ToList()
            : SelectedAsset != null ? new List<AssetViewModel> { SelectedAsset } : null;
        if (targets == null || targets.Count == 0) return;
        // Libraries sit behind the licence here as on every other way into them.
        if (!RequireLicense("Collections", "Organize assets into libraries and mood boards.")) return;

        var added = 0;
        foreach (var t in targets)
        {
            var result = await _libraryService.AddAssetToCollectionAsync(t.Id, collection.Id);
            if (result.IsSuccess) added++;
            // The tile's library names follow the store, as in BulkAddToCollection.
            if (result.IsSuccess && !t.CollectionNames.Contains(collection.Name))
                t.CollectionNames.Add(collection.Name);
        }
        // Library counts in the sidebar follow the new members.
        await LoadCollectionsAsync();
        // One target gives the named message; several give the added count against one library.
        StatusText = targets.Count == 1
            ? string.Format(Strings.StatusAddedToLibrary, collection.Name)
            : string.Format(Strings.StatusAssignedToCollections, added, 1);
    }

    [RelayCommand]
    private void OpenFileLocation()
    {
        if (SelectedAsset == null) return;
        // Explorer opens the containing folder with the file highlighted; the path is quoted so
        // spaces survive.
        Process.Start("explorer.exe", $"/select,\"{SelectedAsset.FilePath}\"");
    }

    [RelayCommand]
    private void CopyFilePath()
    {
        if (SelectedAsset == null) return;
        System.Windows.Clipboard.SetText(SelectedAsset.FilePath);
        StatusText = Strings.StatusPathCopied;
    }

    private void OnAssetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AssetViewModel vm) return;

        // Only these four properties trigger a save; the save is started without awaiting.
        switch (e.PropertyName)
        {
            case nameof(AssetViewModel.SuggestedBlendMode):
            case nameof(AssetViewModel.Rating):
            case nameof(AssetViewModel.Notes):
            case nameof(AssetViewModel.IsFavorited):
                SaveAssetWithDebounceAsync(vm);
                break;
        }
    }
}
