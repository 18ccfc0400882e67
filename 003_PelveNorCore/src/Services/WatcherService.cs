using PelveNor.Core.Models;
namespace PelveNor.Core.Services;

public class WatcherService : IDisposable
{
    public event Action<string>? FileDetected;
    private readonly ILibraryService _libraryService;
    private readonly Dictionary<int, FileSystemWatcher> _watchers = new();

    public WatcherService(ILibraryService libraryService)
    {
        _libraryService = libraryService;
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

    public void Dispose()
    {
        foreach (var w in _watchers.Values) w.Dispose();
        _watchers.Clear();
    }
}
