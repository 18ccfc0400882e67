using PelveNor.Core.Models;
using PelveNor.Licensing.Client;
namespace PelveNor.Core.Services;

public class WatcherService : IDisposable
{
    public event Action<string>? FileDetected;
    private readonly ILibraryService _libraryService;
    private readonly Dictionary<int, FileSystemWatcher> _watchers = new();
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
    /// Starts watching every watched folder that has auto-import on. Called once at app start.
    /// </summary>
    public async Task StartAutoImportAsync()
    {
        foreach (var folder in await _libraryService.GetWatchedFoldersAsync())
            if (folder.AutoImport) StartWatching(folder);
    }

    /// <summary>
    /// Each folder Id is watched at most once; a missing path is skipped silently.
    /// </summary>
    public void StartWatching(WatchedFolder folder)
    {
        if (_watchers.ContainsKey(folder.Id)) return;
        if (!Directory.Exists(folder.Path)) return;

        var watcher = new FileSystemWatcher(folder.Path)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        // Raised on a thread-pool thread, possibly before the new file is fully written.
        watcher.Created += (_, e) =>
        {
            FileDetected?.Invoke(e.FullPath);
            if (folder.AutoImport) ScheduleImport(folder.Id);
        };
        // Downloads and some copy tools write under a temporary name and rename at the end.
        watcher.Renamed += (_, e) =>
        {
            if (folder.AutoImport) ScheduleImport(folder.Id);
        };

        _watchers[folder.Id] = watcher;
    }

    public void StopWatching(int folderId)
    {
        if (_watchers.TryGetValue(folderId, out var watcher))
        {
            // Disposing stops events before the entry is removed.
            watcher.Dispose();
            _watchers.Remove(folderId);
        }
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
            if (_disposed) return;
            int? remaining = null;
            // Only a trial library is counted, and it holds a few hundred assets at most.
            if (!_license.IsLicensed)
            {
                remaining = _license.AssetsRemainingInTrial((await _libraryService.GetAllAssetsAsync()).Count);
                if (remaining <= 0) return;
            }
            await _libraryService.ScanFolderAsync(folderId, limit: remaining);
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
        foreach (var w in _watchers.Values) w.Dispose();
        _watchers.Clear();
    }
}
