using PelveNor.Core.Models;
using PelveNor.Licensing.Client;
namespace PelveNor.Core.Services;

public class WatcherService : IDisposable
{
    public event Action<string>? FileDetected;

    /// <summary>
    /// Raised with the watched folder's Id after a rescan started by its file events imported at
    /// least one asset. Raised on a background thread; a UI handler must marshal to its own.
    /// </summary>
    public event Action<int>? FolderImported;

    private readonly ILibraryService _libraryService;
    // Changed on the caller's (UI) thread and read on the file-event threads, so every access to
    // it and to _folders holds the lock on _watchers.
    private readonly Dictionary<int, FileSystemWatcher> _watchers = new();
    // The latest copy of each watched folder, replaced on every re-sync, so the handlers never
    // act on an AutoImport flag the user has since switched off.
    private readonly Dictionary<int, WatchedFolder> _folders = new();
    private readonly ILicenseService _license;

    // A copy raises several events and a file may still be being written when the first arrives,
    // so a folder is rescanned only once it has been quiet this long.
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(1);
    // Latest event number per folder; a waiting rescan that sees a newer number leaves it to that one.
    private readonly Dictionary<int, long> _eventStamps = new();
    private long _eventCounter;
    // Rescans run one at a time, so two cannot import the same new file twice.
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    private volatile bool _disposed;

    public WatcherService(ILibraryService libraryService, ILicenseService license)
    {
        _libraryService = libraryService;
        _license = license;
    }

    /// <summary>
    /// Watches every watched folder that has auto-import on. Called at app start and again
    /// whenever folders are added, removed or switched: each call re-syncs, starting folders that
    /// are now on and stopping those removed or switched off.
    /// </summary>
    public async Task StartAutoImportAsync()
    {
        var wanted = (await _libraryService.GetWatchedFoldersAsync())
            .Where(f => f.AutoImport)
            .ToDictionary(f => f.Id);
        List<int> gone;
        lock (_watchers)
        {
            gone = _watchers.Keys.Where(id => !wanted.ContainsKey(id)).ToList();
            foreach (var id in _folders.Keys.Where(wanted.ContainsKey).ToList())
                _folders[id] = wanted[id];
        }
        foreach (var id in gone) StopWatching(id);
        foreach (var folder in wanted.Values) StartWatching(folder);
    }

    /// <summary>
    /// Each folder Id is watched at most once; a missing path is skipped silently.
    /// </summary>
    public void StartWatching(WatchedFolder folder)
    {
        lock (_watchers)
        {
            if (_watchers.ContainsKey(folder.Id)) return;
            if (!Directory.Exists(folder.Path)) return;

            var watcher = new FileSystemWatcher(folder.Path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            // A long copy raises Created once, at its start; writes and growth are watched too, so
            // the quiet period runs from the file's last write, not from its creation.
            watcher.NotifyFilter |= NotifyFilters.LastWrite | NotifyFilters.Size;

            // Raised on a thread-pool thread, possibly before the new file is fully written.
            watcher.Created += (_, e) =>
            {
                FileDetected?.Invoke(e.FullPath);
                if (IsAutoImport(folder.Id)) ScheduleImport(folder.Id);
            };
            watcher.Changed += (_, e) =>
            {
                if (IsAutoImport(folder.Id)) ScheduleImport(folder.Id);
            };
            // Downloads and some copy tools write under a temporary name and rename at the end.
            watcher.Renamed += (_, e) =>
            {
                if (IsAutoImport(folder.Id)) ScheduleImport(folder.Id);
            };

            _watchers[folder.Id] = watcher;
            _folders[folder.Id] = folder;
        }
    }

    public void StopWatching(int folderId)
    {
        lock (_watchers)
        {
            if (_watchers.TryGetValue(folderId, out var watcher))
            {
                // Disposing stops events before the entry is removed.
                watcher.Dispose();
                _watchers.Remove(folderId);
                _folders.Remove(folderId);
            }
        }
    }

    /// <summary>Whether the folder is watched now and its latest copy has auto-import on.</summary>
    private bool IsAutoImport(int folderId)
    {
        lock (_watchers)
            return _folders.TryGetValue(folderId, out var folder) && folder.AutoImport;
    }

    private void ScheduleImport(int folderId)
    {
        long stamp;
        lock (_eventStamps)
        {
            stamp = ++_eventCounter;
            _eventStamps[folderId] = stamp;
        }
        _ = ImportWhenQuietAsync(folderId, stamp);
    }

    /// <summary>
    /// Imports the folder's new files through the library's rescan (which skips files already in
    /// the library), within what the trial still allows.
    /// </summary>
    private async Task ImportWhenQuietAsync(int folderId, long stamp)
    {
        await Task.Delay(QuietPeriod);
        lock (_eventStamps)
        {
            if (_eventStamps[folderId] != stamp) return;
        }
        await _scanGate.WaitAsync();
        try
        {
            // The folder may have been removed or switched off during the quiet period.
            if (_disposed || !IsAutoImport(folderId)) return;
            int? remaining = null;
            // Only a trial library is counted, and it holds a few hundred assets at most.
            if (!_license.IsLicensed)
            {
                remaining = _license.AssetsRemainingInTrial((await _libraryService.GetAllAssetsAsync()).Count);
                if (remaining <= 0) return;
            }
            var imported = await _libraryService.ScanFolderAsync(folderId, limit: remaining);
            if (imported.IsSuccess && imported.Value > 0) FolderImported?.Invoke(folderId);
        }
        catch (Exception)
        {
            // Nobody awaits this; a failed scan (folder gone, database busy) is retried by the
            // next file event or the user's rescan.
        }
        finally
        {
            _scanGate.Release();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        lock (_watchers)
        {
            foreach (var w in _watchers.Values) w.Dispose();
            _watchers.Clear();
            _folders.Clear();
        }
    }
}
