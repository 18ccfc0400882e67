/*
 * Keeps a database library of media assets in step with folders on disk, and offers single-asset
 * edits, removals and read-only queries around it. ScanAsync walks the given roots, loads stored
 * assets and folder collections once, creates a collection for each folder below a root that holds
 * files, then adds or updates assets and queues thumbnails that run at most four at a time on a
 * shared semaphore. Saves are ordered so new collections and assets have database Ids before links
 * and thumbnail paths refer to them; stored assets and folder collections not found in the scan
 * are then deleted. Each public method opens its own context from _dbFactory, so no tracked entity
 * is shared between calls. Tagging reads the media type and dimensions and adds format, aspect and
 * resolution tags, looking their Ids up by name.
 */
using System.Net.Http;
using System.Text.Json;
using PelveNor.Core.Data;
using PelveNor.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelveNor.Core.Services;

/// <summary>
/// Result of a library scan operation.
/// </summary>
public class ScanResult
{
    /// <summary>
    /// Counts files that passed the ignore and extension filters in phase 1, whether or not they
    /// were processed afterwards.
    /// </summary>
    public int FilesScanned { get; set; }
    public int NewAssets { get; set; }
    public int UpdatedAssets { get; set; }
    /// <summary>
    /// Counts stored assets whose paths were not found in this scan and were deleted in the cleanup
    /// phase.
    /// </summary>
    public int RemovedAssets { get; set; }
    public int NewCollections { get; set; }
    /// <summary>
    /// Counts existing assets that got at least one new tag; new assets are not tagged by the scan.
    /// </summary>
    public int AutoTaggedCount { get; set; }
    public int ThumbnailsGenerated { get; set; }
    /// <summary>
    /// Counts root paths that do not exist and thumbnail tasks that failed or could not be awaited;
    /// no other step increments it.
    /// </summary>
    public int Errors { get; set; }
}

/// <summary>
/// Interface for library management.
/// </summary>
public partial interface ILibraryService
{
    Task<ScanResult> ScanAsync(List<string> rootPaths, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
    Task<Asset> ImportFileAsync(string filePath, CancellationToken ct = default);
    Task AddFileToCollectionAsync(int assetId, int collectionId);
    Task RemoveFileFromLibraryAsync(int assetId);
    Task RemoveFileFromCollectionAsync(int assetId, int collectionId);
    Task DeleteFileFromDiskAsync(int assetId);
    Task<LibraryStats> GetStatsAsync();
    Task<List<DetectedSeries>> DetectSeriesAsync(int minEpisodes = 2);
    Task<List<(int AssetId, string FilePath)>> GetMissingThumbnailsAsync(CancellationToken ct = default);
    Task<List<(Collection Collection, int Count)>> GetCollectionsForTagCountingAsync(CancellationToken ct = default);
    Task<List<(Tag Tag, int Count)>> GetTagsForTagCountingAsync(CancellationToken ct = default);
}

public partial class LibraryService : ILibraryService
{
    /// <summary>
    /// Generates and deletes thumbnail files; ScanAsync calls it from background tasks, throttled
    /// by a semaphore.
    /// </summary>
    private readonly ThumbnailAdapter _thumbnails;
    /// <summary>
    /// Supplies dimensions, media type and series name and number read from a file.
    /// </summary>
    private readonly IMetadataService _metadata;

    /// <summary>
    /// Matched case-insensitively against the bare file name, so "THUMBS.DB" in any folder is
    /// skipped as well.
    /// </summary>
    private static readonly HashSet<string> _ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thumbs.db", ".DS_Store", "desktop.ini", ".gitkeep",
    };

    /// <summary>
    /// Scan one or more root folders. Each immediate subfolder becomes a collection.
    /// Files are auto-tagged by updating metadata.
    /// </summary>
    public async Task<ScanResult> ScanAsync(List<string> rootPaths, IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        // Long-lived context for the whole scan; it tracks every loaded asset, so the saves below
        // write back both metadata edits and deletions.
        await using var db = _dbFactory.CreateDbContext();
        var result = new ScanResult();

        // --- Phase 1: Filesystem scan (no DB yet) ---
        progress?.Report(new ScanProgress { Phase = "Scanning folders...", TotalItems = 0 });

        // Collect all files across all root paths
        var allFiles = new List<(string RootPath, string FilePath)>();

        // Paths that are listed more than once are walked more than once, and their files appear
        // more than once in allFiles.
        foreach (var rootPath in rootPaths)
        {
            // A missing root is counted as an error and skipped; the rest of the scan goes on.
            if (!Directory.Exists(rootPath)) { result.Errors++; continue; }

            // Walks every subfolder depth; a folder that cannot be read makes the enumeration
            // throw out of ScanAsync.
            foreach (var filePath in Directory.EnumerateFiles(rootPath, "*.*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileName(filePath);
                if (_ignored.Contains(fileName)) continue;
                // Only pictures the thumbnailer reads become assets here; videos are split into
                // frames by the MOV importer through the watched-folder scan.
                var extension = Path.GetExtension(filePath);
                // A file must have a supported extension and must not be one of the MOV
                // extensions.
                if (!SupportedExtensions.Contains(extension) || MovExtensions.Contains(extension)) continue;

                result.FilesScanned++;
                allFiles.Add((rootPath, filePath));
            }
        }

        // --- Phase 2: Single DB load for all existing assets ---
        var existingAssets = await db.Assets.Include(a => a.AssetTags)
            .ToDictionaryAsync(a => a.FilePath, a => a, StringComparer.OrdinalIgnoreCase);

        // --- Map folders to collections ---
        var existingCollectionsByPath = await db.Collections
            .Where(c => c.IsFolderCollection)
            .ToDictionaryAsync(c => c.RootFolderPath!, c => c, StringComparer.OrdinalIgnoreCase);

        // Folder path to collection, for every folder below a root that directly holds at least
        // one scanned file.
        var collectionMap = new Dictionary<string, Collection>(StringComparer.OrdinalIgnoreCase);

        // Track existing collection asset mappings so we don't re-add on rescans
        var existingCollectionAssets = new HashSet<(int CollectionId, int AssetId)>();
        // Links are loaded only when folder collections already exist; with none stored, no stored
        // link can point at one.
        if (existingCollectionsByPath.Count > 0)
        {
            // Loads every link in the table as (CollectionId, AssetId) pairs so the loop below can
            // test membership in memory.
            existingCollectionAssets = (await db.CollectionAssets.Select(ca => new { ca.CollectionId, ca.AssetId })
                .ToListAsync()).Select(x => (x.CollectionId, x.AssetId)).ToHashSet();
        }

        // Distinct (root, parent folder) pairs; a file in C:\Lib\A\B gives the folder C:\Lib\A\B,
        // so every depth gets its own collection, while files lying directly in the root get none.
        foreach (var (rootPath, folderPath) in allFiles.Where(f => Directory.Exists(f.RootPath))
            .Select(f => (f.RootPath, Path.GetDirectoryName(f.FilePath)!))
            .Distinct()
            .Where(f => !string.Equals(f.Item2, f.RootPath, StringComparison.OrdinalIgnoreCase)))
        {
            // The same folder under two roots is handled once; the first pair seen wins.
            if (!collectionMap.ContainsKey(folderPath))
            {
                // Reuses the stored folder collection for this path; otherwise a new one is named
                // after the last folder segment.
                if (!existingCollectionsByPath.TryGetValue(folderPath, out var collection))
                {
                    collection = new Collection
                    {
                        Name = Path.GetFileName(folderPath),
                        RootFolderPath = folderPath,
                        IsFolderCollection = true,
                    };
                    db.Collections.Add(collection);
                    result.NewCollections++;
                }
                collectionMap[folderPath] = collection;
            }
        }

        // Save collections first so we have IDs for new assets
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync();

        // Links added in this pass are not saved yet, so the saved count alone would give them all
        // the same Order; this counts them per collection on top of it.
        var pendingOrder = new Dictionary<int, int>();

        // Build asset map to collection (only add if not already mapped)
        foreach (var (rootPath, filePath) in allFiles)
        {
            // The parent folder is the key used for collectionMap, matching how the map was built
            // above.
            var folderPath = Path.GetDirectoryName(filePath)!;
            // Files directly in the root belong to no folder collection.
            if (folderPath == rootPath) continue;
            // Reached only if the folder was not mapped above, in which case the file is skipped.
            if (!collectionMap.TryGetValue(folderPath, out var col)) continue;

            // Only assets that were already stored get links here; new assets in this scan get
            // their folder only through Asset.CollectionId below.
            if (!existingAssets.TryGetValue(filePath, out var asset)) continue;
            // col.Id is valid even for new collections, because they were saved just above.
            if (!existingCollectionAssets.Contains((col.Id, asset.Id)))
            {
                // Running count of links added to this collection in this pass: 1 for the first, 2
                // for the second, and so on.
                pendingOrder[col.Id] = pendingOrder.GetValueOrDefault(col.Id) + 1;
                // The Count query runs against the database, which still holds only saved links,
                // so with 3 saved links two new ones get Order 4 and 5.
                db.CollectionAssets.Add(new CollectionAsset
                {
                    CollectionId = col.Id,
                    AssetId = asset.Id,
                    Order = db.CollectionAssets.Count(ca => ca.CollectionId == col.Id) + pendingOrder[col.Id]
                });
            }
        }

        // --- Phase 3: Process files in-memory, batch generate thumbnails ---
        progress?.Report(new ScanProgress { Phase = "Processing files...", TotalItems = allFiles.Count });

        // Process thumbnails in parallel batches
        const int thumbConcurrency = 4;
        // Caps concurrent GenerateThumbnailAsync calls at four across all tasks, independent of
        // the batch loop below.
        var thumbSemaphore = new SemaphoreSlim(thumbConcurrency);
        // thumbTasks and thumbFiles are filled in step, so index t in one matches index t in the
        // other in phase 4.
        var thumbTasks = new List<Task<string?>>();
        var thumbFiles = new List<string>();

        // Steps through allFiles four at a time, but files are processed one after another and no
        // batch waits for its thumbnails; only the semaphore limits concurrency.
        for (int i = 0; i < allFiles.Count; i += thumbConcurrency)
        {
            // Skip(i) starts again from the head of the list on each pass.
            var batch = allFiles.Skip(i).Take(thumbConcurrency).ToList();

            foreach (var (rootPath, filePath) in batch)
            {
                // Cancellation stops this batch; the outer loop keeps stepping but every later
                // batch breaks at once.
                if (ct.IsCancellationRequested) break;
                var folderPath = Path.GetDirectoryName(filePath)!;

                if (existingAssets.TryGetValue(filePath, out var existing))
                {
                    // Check if thumbnail file is missing on disk
                    if (string.IsNullOrEmpty(existing.ThumbnailPath) || !File.Exists(existing.ThumbnailPath))
                    {
                        // The task waits for a free slot inside Task.Run, so queuing never blocks
                        // this loop.
                        thumbTasks.Add(Task.Run(async () =>
                        {
                            await thumbSemaphore.WaitAsync(ct);
                            try { return await _thumbnails.GenerateThumbnailAsync(filePath, ct); }
                            finally { thumbSemaphore.Release(); }
                        }, ct));
                        thumbFiles.Add(filePath);
                        // An asset that needs a thumbnail skips the name, series and tag update
                        // below and the progress report for this file.
                        continue;
                    }

                    {
                        // Update existing asset
                        existing.FileName = Path.GetFileName(filePath);
                        // Every stored asset found on disk is touched and counted as updated, even
                        // if nothing about it changed.
                        existing.UpdatedAt = DateTime.UtcNow;
                        result.UpdatedAssets++;

                        // Series name and number are read only for files lying directly in a root;
                        // files in subfolders keep their stored values.
                        if (folderPath == rootPath)
                        {
                            // Both detections are sequential awaits in the scan loop, so they add
                            // to its run time per file.
                            existing.SeriesName = await _metadata.DetectSeriesNameAsync(filePath, ct);
                            existing.SeriesNumber = await _metadata.DetectEpisodeNumberAsync(filePath, ct);
                        }
                    }

                    // Auto-tag existing
                    var dimensions = await _metadata.GetDimensionsAsync(filePath, ct);
                    // Tags are added to the tracked entity and written by the final save.
                    if (UpdateAssetTagsWithMetadata(existing, filePath, rootPath, dimensions))
                    {
                        result.AutoTaggedCount++;
                    }
                }
                else
                {
                    // New asset
                    var collection = collectionMap.GetValueOrDefault(folderPath);
                    // Dimensions may be null; the asset then stores 0×0 with no aspect ratio.
                    var dimensions = await _metadata.GetDimensionsAsync(filePath, ct);
                    // DisplayName turns underscores and dots into spaces: "My_Intro.v2.png"
                    // becomes "My Intro v2".
                    var asset = new Asset
                    {
                        CollectionId = folderPath != rootPath ? collection?.Id : null,
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        DisplayName = Path.GetFileNameWithoutExtension(filePath).Replace('_', ' ').Replace('.', ' '),
                        FileType = Path.GetExtension(filePath).ToLowerInvariant(),
                        FileSize = new FileInfo(filePath).Length,
                        MediaType = GetMediaType(Path.GetExtension(filePath)),
                        Width = dimensions?.Width ?? 0,
                        Height = dimensions?.Height ?? 0,
                        AspectRatio = dimensions?.AspectRatio
                    };

                    if (folderPath == rootPath)
                    {
                        asset.SeriesName = await _metadata.DetectSeriesNameAsync(filePath, ct);
                        asset.SeriesNumber = await _metadata.DetectEpisodeNumberAsync(filePath, ct);
                    }

                    db.Assets.Add(asset);
                    // Recording the new asset lets phase 4 find its Id by path once the next save
                    // has assigned it.
                    existingAssets[filePath] = asset;
                    result.NewAssets++;

                    // Queue thumbnail generation for new assets
                    thumbTasks.Add(Task.Run(async () =>
                    {
                        // The thumbnail for a new asset is generated from the file path alone and
                        // does not depend on the asset being saved first.
                        await thumbSemaphore.WaitAsync(ct);
                        try { return await _thumbnails.GenerateThumbnailAsync(filePath, ct); }
                        finally { thumbSemaphore.Release(); }
                    }, ct));
                    thumbFiles.Add(filePath);
                }

                // ProcessedItems here is FilesScanned, the total found in phase 1, not a running
                // count.
                progress?.Report(new ScanProgress { Phase = $"Scanning: {Path.GetFileName(filePath)}", TotalItems = allFiles.Count, ProcessedItems = result.FilesScanned });
            }
        }

        // Save immediately after adding assets so they're visible to GetAssetAsync in background tasks
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync();

        // --- Phase 4: Wait for thumbnail tasks and update asset paths ---
        if (thumbTasks.Count > 0)
        {
            // TotalItems switches to the number of thumbnail tasks for this phase.
            progress?.Report(new ScanProgress { Phase = $"Generating thumbnails ({thumbTasks.Count} files)...", TotalItems = thumbTasks.Count });
            // WhenAll rethrows on failure. Every fault is caught here, since each task's error is
            // observed again in the loop below and counted for its own file.
            try { await Task.WhenAll(thumbTasks).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* partial thumbnails are acceptable on cancel */ }
            catch (Exception) { /* counted per file below */ }

            // Awaiting each task again yields its path or rethrows its own error, so failures are
            // counted per file; canceled tasks also land in the catch.
            for (int t = 0; t < thumbTasks.Count; t++)
            {
                // On cancellation the remaining tasks are not awaited and their paths are not
                // written.
                if (ct.IsCancellationRequested) break;
                var filePath = thumbFiles[t];
                try
                {
                    // A null path means the thumbnailer produced nothing; it is neither counted
                    // nor written.
                    var thumbPath = await thumbTasks[t];
                    if (thumbPath != null && existingAssets.TryGetValue(filePath, out var asset))
                    {
                        // Opens a short-lived context per thumbnail and updates one column in
                        // place; the entity tracked by db keeps its old ThumbnailPath in memory.
                        await using var pathDb = await _dbFactory.CreateDbContextAsync(ct);
                        await pathDb.Assets.Where(a => a.Id == asset.Id).ExecuteUpdateAsync(entity =>
                            entity.SetProperty(a => a.ThumbnailPath, thumbPath), ct);
                        // Counts only thumbnail paths that were written to the database.
                        result.ThumbnailsGenerated++;
                    }
                }
                catch (Exception ex)
                {
                    result.Errors++;
                    progress?.Report(new ScanProgress { Phase = $"Thumbnail error: {Path.GetFileName(filePath)}", Detail = ex.Message });
                }
            }
        }

        // Final save for metadata updates
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync();

        // --- Phase 6: Cleanup deleted files ---
        progress?.Report(new ScanProgress { Phase = "Checking for deleted files...", TotalItems = existingAssets.Count });

        // Set of every path seen on disk in this scan, compared case-insensitively like
        // existingAssets.
        var existingPaths = allFiles.Select(f => f.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any stored asset whose path was not found under the roots just scanned is removed,
        // including assets that lie under roots not passed in this call.
        var toRemove = existingAssets.Where(a => !existingPaths.Contains(a.Key)).Select(a => a.Value).ToList();

        foreach (var asset in toRemove)
        {
            // Delete thumbnail file
            if (asset.ThumbnailPath != null && File.Exists(asset.ThumbnailPath))
            {
                // The thumbnail file is deleted at once; the database rows go only at the next
                // save.
                await _thumbnails.DeleteThumbnailAsync(asset.ThumbnailPath);
            }

            // Remove from collections (child folders only — same logic as RemoveFileFromCollectionAsync)
            if (asset.CollectionId.HasValue)
            {
                // For an asset whose folder differs from its collection's root folder, the links
                // to that collection are removed here.
                var collection = await db.Collections.FindAsync(asset.CollectionId.Value);
                if (collection?.RootFolderPath != null)
                {
                    var assetFolder = Path.GetDirectoryName(asset.FilePath);
                    // Folder comparison ignores case, matching the dictionaries above.
                    var isRootFolder = string.Equals(assetFolder, collection.RootFolderPath, StringComparison.OrdinalIgnoreCase);
                    if (!isRootFolder)
                    {
                        // Only remove from disk-backed collections
                        db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => ca.AssetId == asset.Id && ca.CollectionId == asset.CollectionId.Value));
                    }
                }
            }

            // Remove from collection junction
            db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => ca.AssetId == asset.Id));

            // Remove AssetTags
            db.AssetTags.RemoveRange(db.AssetTags.Where(at => at.AssetId == asset.Id));

            // Remove the asset itself
            db.Assets.Remove(asset);
            // Counted when queued; the rows are deleted by the save at the end.
            result.RemovedAssets++;
        }

        // --- Phase 7: Collection cleanup ---
        // Every stored folder collection is checked, since collectionMap holds only folders that
        // still have files.
        var emptyRootPaths = existingCollectionsByPath
            .Where(kvp => !allFiles.Any(f => string.Equals(Path.GetDirectoryName(f.FilePath), kvp.Key, StringComparison.OrdinalIgnoreCase)))
            .Select(kvp => kvp.Key)
            .ToList();

        // A folder collection is deleted when no scanned file lies directly in its folder, even if
        // its subfolders still hold files.
        foreach (var folderPath in emptyRootPaths)
        {
            // Remove also takes the path out of the dictionary, so a path listed twice is deleted
            // once.
            if (existingCollectionsByPath.Remove(folderPath, out var col))
                db.Collections.Remove(col);
        }

        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync();

        // The returned counters reflect all phases; an exception from any save or file call
        // propagates and no result is returned.
        return result;
    }

    /// <summary>
    /// Import a single file to the library.
    /// </summary>
    public async Task<Asset> ImportFileAsync(string filePath, CancellationToken ct = default)
    {
        // Unlike the scan, any extension is accepted and the media type comes from the metadata
        // service, not from the extension.
        var ext = Path.GetExtension(filePath);
        var mediaType = await _metadata.DetectMediaTypeAsync(filePath, ct);
        var fileInfo = new FileInfo(filePath);
        var dimensions = await _metadata.GetDimensionsAsync(filePath, ct);

        // The asset gets no collection and no link; callers add it to one with
        // AddFileToCollectionAsync.
        var asset = new Asset
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            DisplayName = Path.GetFileNameWithoutExtension(filePath).Replace('_', ' ').Replace('.', ' '),
            FileType = ext.ToLowerInvariant(),
            FileSize = fileInfo.Length,
            MediaType = mediaType,
            Width = dimensions?.Width ?? 0,
            Height = dimensions?.Height ?? 0,
            AspectRatio = dimensions?.AspectRatio
        };

        // Auto-generate thumbnail
        asset.ThumbnailPath = await _thumbnails.GenerateThumbnailAsync(filePath, ct);

        // Auto-detect series from filename
        asset.SeriesName = await _metadata.DetectSeriesNameAsync(filePath, ct);
        // Series is detected for every imported file, wherever it lies.
        asset.SeriesNumber = await _metadata.DetectEpisodeNumberAsync(filePath, ct);

        // Auto-tag based on metadata
        var imageTag = GetTagForMediaType(mediaType);
        // Types without a format tag are left untagged.
        if (imageTag != null)
        {
            asset.AssetTags.Add(new AssetTag { TagId = imageTag.Id, Source = TagSource.Keyword });
        }

        // The context is opened only after thumbnail and metadata work, so nothing is written if
        // any of them throws.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        db.Assets.Add(asset);
        await db.SaveChangesAsync(ct);

        // The returned asset carries the Id assigned by the save.
        return asset;
    }

    /// <summary>
    /// Add an existing asset to a collection.
    /// </summary>
    public async Task AddFileToCollectionAsync(int assetId, int collectionId)
    {
        // Each call gets a fresh context, so the check and insert below are not atomic across
        // concurrent callers.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Check if already in collection
        var existing = db.CollectionAssets.FirstOrDefault(
            ca => ca.AssetId == assetId && ca.CollectionId == collectionId);
        // A second call for the same pair does nothing.
        if (existing == null)
        {
            // The next Order is the current maximum plus one; an empty collection gives null, then
            // 0, so the first link gets Order 1.
            var maxOrder = db.CollectionAssets
                .Where(ca => ca.CollectionId == collectionId)
                .Max(ca => (int?)ca.Order) ?? 0;
            db.CollectionAssets.Add(new CollectionAsset
            {
                AssetId = assetId,
                CollectionId = collectionId,
                Order = maxOrder + 1
            });
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Remove a file from the entire library (deletes the Asset DB record, doesn't delete the file).
    /// </summary>
    public async Task RemoveFileFromLibraryAsync(int assetId)
    {
        // Only library records and the thumbnail are removed; the source file stays on disk.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // An unknown Id returns without error.
        var asset = await db.Assets.FindAsync(assetId);
        if (asset == null) return;

        // Delete thumbnail file if it exists
        if (asset.ThumbnailPath != null && File.Exists(asset.ThumbnailPath))
        {
            // The thumbnail goes before the database rows; if the save then fails, the row remains
            // with a thumbnail path whose file is gone.
            await _thumbnails.DeleteThumbnailAsync(asset.ThumbnailPath);
        }

        // Remove from collection junction
        db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => ca.AssetId == assetId));

        // Remove AssetTags
        db.AssetTags.RemoveRange(db.AssetTags.Where(at => at.AssetId == assetId));

        // Remove the asset
        db.Assets.Remove(asset);
        // Links, tags and the asset row are deleted in one save.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Remove a file from a specific collection only (doesn't delete the file or remove from other collections).
    /// </summary>
    public async Task RemoveFileFromCollectionAsync(int assetId, int collectionId)
    {
        // A collection counts as folder-backed when it has a RootFolderPath; an unknown collection
        // Id counts as a regular collection.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Check if collection is folder-backed
        var collection = await db.Collections.FindAsync(collectionId);
        var isFolderCollection = collection?.RootFolderPath != null;

        if (isFolderCollection)
        {
            // Check if the asset is in a child folder (not the root) before removing
            var asset = await db.Assets.AsNoTracking().FirstOrDefaultAsync(a => a.Id == assetId);
            var assetFolder = asset != null ? Path.GetDirectoryName(asset.FilePath) : null;
            // The asset is a root asset only if it exists and its parent folder equals the
            // collection's folder, ignoring case.
            var isRootAsset = assetFolder != null && string.Equals(assetFolder, collection!.RootFolderPath!, StringComparison.OrdinalIgnoreCase);

            // For a folder collection, a file lying directly in the collection's folder is deleted
            // from disk and from the library, not just unlinked.
            if (isRootAsset)
            {
                // Uses its own context; this method's context has no pending changes at this
                // point.
                await DeleteFileFromDiskAsync(assetId);
                return;
            }

            // Files in deeper folders, and unknown asset Ids, only lose their link to this
            // collection.
            db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => ca.AssetId == assetId && ca.CollectionId == collectionId));
            await db.SaveChangesAsync();
            return;
        }

        // Regular collections: remove junction only
        db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => ca.AssetId == assetId && ca.CollectionId == collectionId));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Delete a file from disk and remove its Asset record from the library.
    /// </summary>
    public async Task DeleteFileFromDiskAsync(int assetId)
    {
        // Steps run in order file, thumbnail, rows; if File.Delete throws, the thumbnail and
        // database record are left as they were.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // An unknown Id returns without touching disk.
        var asset = await db.Assets.FindAsync(assetId);
        if (asset == null) return;

        // Delete the actual file from disk
        if (File.Exists(asset.FilePath))
        {
            File.Delete(asset.FilePath);
        }

        // Delete thumbnail
        if (asset.ThumbnailPath != null && File.Exists(asset.ThumbnailPath))
        {
            await _thumbnails.DeleteThumbnailAsync(asset.ThumbnailPath);
        }

        // Remove from collections
        db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => ca.AssetId == assetId));

        // Remove AssetTags
        db.AssetTags.RemoveRange(db.AssetTags.Where(at => at.AssetId == assetId));

        // Remove the asset record
        db.Assets.Remove(asset);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Detect assets that appear to belong to a series.
    /// Groups files by folder and filename pattern (Intro - 1, Intro - 2, etc.).
    /// </summary>
    public async Task<List<DetectedSeries>> DetectSeriesAsync(int minEpisodes = 2)
    {
        // Loads every asset row into memory and groups them on the client.
        await using var db = _dbFactory.CreateDbContext();

        var assets = await db.Assets.ToListAsync();
        var groups = new Dictionary<string, List<Asset>>();

        foreach (var asset in assets)
        {
            // Try to extract series name from filename patterns
            var seriesName = ExtractSeriesName(asset.FileName);
            // Names shorter than three characters are ignored, so "AB - 1" forms no series.
            if (string.IsNullOrEmpty(seriesName) || seriesName.Length < 3)
                continue;

            // Group by folder + normalized series name
            var folder = Path.GetDirectoryName(asset.FilePath)!;
            // The folder is part of the key, so files named "Intro - 1" in two folders form two
            // separate series.
            var key = $"{folder}|{seriesName}";

            if (!groups.ContainsKey(key))
                groups[key] = [];
            groups[key].Add(asset);
        }

        var detected = new List<DetectedSeries>();
        foreach (var (key, assetList) in groups)
        {
            // With the default of 2, a lone "Intro - 1" is not reported.
            if (assetList.Count < minEpisodes)
                continue;

            // Sort by episode/number
            var sorted = assetList.OrderBy(a => a.SeriesNumber ?? 0).ThenBy(a => a.FileName).ToList();
            var mediaType = sorted[0].MediaType;
            var paths = sorted.Select(a => a.FilePath).ToList();

            // The name comes from the first sorted file, which shares the group's extracted name
            // since all files in the group do.
            detected.Add(new DetectedSeries(
                SeriesName: ExtractSeriesName(sorted[0].FileName)!,
                MediaType: mediaType,
                FilePaths: paths,
                SuggestedRootPath: Path.GetDirectoryName(sorted[0].FilePath)!,
                AssetIds: sorted.Select(a => a.Id).ToList()
            ));
        }

        return detected;
    }

    /// <summary>
    /// Return all assets that have missing thumbnails, with their file paths.
    /// Used for lazy/background thumbnail generation.
    /// </summary>
    public async Task<List<(int AssetId, string FilePath)>> GetMissingThumbnailsAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext();
        var missing = new List<(int, string)>();

        // Only rows that already store a thumbnail path are checked; assets whose path is null are
        // not returned.
        var assets = await db.Assets
            .Where(a => a.ThumbnailPath != null)
            .Select(a => new { a.Id, a.FilePath, a.ThumbnailPath })
            .ToListAsync(ct);

        foreach (var a in assets)
        {
            // Returned only when the thumbnail file is gone and the source file still exists to
            // regenerate it from.
            if (!File.Exists(a.ThumbnailPath) && File.Exists(a.FilePath))
                missing.Add((a.Id, a.FilePath));
        }

        return missing;
    }

    private async Task<LibraryStats> GetMediaStatsAsync()
    {
        await using var db = _dbFactory.CreateDbContext();

        var totalAssets = await db.Assets.CountAsync();
        var totalCollections = await db.Collections.CountAsync();
        // Summing as long? lets an empty table give null, which becomes 0.
        var totalSize = await db.Assets.SumAsync(a => (long?)a.FileSize) ?? 0;

        var typeRaw = await db.Assets
            .GroupBy(a => a.MediaType)
            .Select(g => new { Type = g.Key, Count = g.Count() })
            .ToListAsync();
        // MediaType is the key, with one entry per type present in the table.
        var assetsByType = typeRaw.ToDictionary(x => x.Type, x => x.Count);

        var extRaw = await db.Assets
            .GroupBy(a => a.FileType)
            .Select(g => new { Ext = g.Key, Count = g.Count() })
            .ToListAsync();
        var assetsByExt = extRaw.ToDictionary(x => x.Ext, x => x.Count);

        var aspectRaw = await db.Assets
            .GroupBy(a => a.AspectRatio)
            .Select(g => new { Ratio = g.Key, Count = g.Count() })
            .ToListAsync();
        // Assets without an aspect ratio are grouped under "unknown".
        var assetsByAspect = aspectRaw.ToDictionary(x => x.Ratio ?? "unknown", x => x.Count);

        // Assets with no stored dimensions fall into one group whose key is "0×0".
        var resRaw = await db.Assets
            .GroupBy(a => new { a.Width, a.Height })
            .Select(g => new { Res = $"{g.Key.Width}×{g.Key.Height}", Count = g.Count() })
            .ToListAsync();
        var assetsByResolution = resRaw.ToDictionary(x => x.Res, x => x.Count);

        return new LibraryStats
        {
            TotalAssets = totalAssets,
            TotalCollections = totalCollections,
            TotalSizeBytes = totalSize,
            AssetsByType = assetsByType,
            AssetsByExtension = assetsByExt,
            AssetsByAspectRatio = assetsByAspect,
            AssetsByResolution = assetsByResolution,
        };
    }

    /// <summary>
    /// Load all collections with their asset counts for tag count display.
    /// </summary>
    public async Task<List<(Collection Collection, int Count)>> GetCollectionsForTagCountingAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Collections are ordered by SortOrder, then name; each count is the number of its links.
        var result = await db.Collections
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .Select(c => new { Collection = c, Count = c.CollectionAssets.Count })
            .ToListAsync(ct);
        return result.Select(r => (r.Collection, r.Count)).ToList();
    }

    public async Task<List<(Tag Tag, int Count)>> GetTagsForTagCountingAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Tags are ordered by category, then name; each count is the number of assets carrying the
        // tag.
        var result = await db.Tags
            .OrderBy(t => t.Category)
            .ThenBy(t => t.Name)
            .Select(t => new { Tag = t, Count = t.AssetTags.Count })
            .ToListAsync(ct);
        return result.Select(r => (r.Tag, r.Count)).ToList();
    }

    // --- Private helpers ---

    private static string? ExtractSeriesName(string fileName)
    {
        // Common patterns: "Intro - 1", "Intro - 1 Pink", "Intro_-_1"
        // Also: "Vacation 2024 - 6", "BoxArt - 5"
        var name = fileName;
        // Only the last extension is removed: "Intro - 1.tar.gz" becomes "Intro - 1.tar".
        if (name.Contains('.'))
            name = name[..name.LastIndexOf('.')];  // strip extension

        // Remove common prefixes like dates/years
        name = System.Text.RegularExpressions.Regex.Replace(name, @"^\d{4}-\d{2}-\d{2}\s*-\s*", "");
        // Removes a leading 2- to 4-digit number followed by a dash: "12 - Intro - 3" becomes
        // "Intro - 3".
        name = System.Text.RegularExpressions.Regex.Replace(name, @"^\d{2,4}\s*-\s*", "");

        // Split by " - " separator
        var dashSplit = name.Split(" - ");
        // Everything before the last " - " is the series name: "Intro - 3" gives "Intro", "A - B -
        // 2" gives "A - B".
        if (dashSplit.Length >= 2)
            return string.Join(" - ", dashSplit[0..^1]).Trim();

        // Names without " - ", such as "Intro_-_1", give null.
        return null;
    }

    private async Task<bool> UpdateAssetTagsAsync(AppDbContext db, Asset asset, string filePath, StreamingOverlayDimensions? dims)
    {
        bool changed = false;

        // Check media type
        var mediaType = await _metadata.DetectMediaTypeAsync(filePath);
        var imageTag = GetTagForMediaType(mediaType);
        if (imageTag != null && !asset.AssetTags.Any(at => at.TagId == imageTag.Id))
        {
            asset.AssetTags.Add(new AssetTag { TagId = imageTag.Id, Source = TagSource.Keyword });
            changed = true;
        }

        // Check resolution/aspect ratio
        if (dims?.AspectRatio == "16-9" && !asset.AssetTags.Any(at => at.Tag.Name == "16:9"))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("16:9"), Source = TagSource.Keyword });
            changed = true;
        }
        if (dims?.Height == 1080 && !asset.AssetTags.Any(at => at.Tag.Name == "1080p"))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("1080p"), Source = TagSource.Keyword });
            changed = true;
        }
        if (dims?.Height >= 1440 && !asset.AssetTags.Any(at => at.Tag.Name == "1440p"))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("1440p"), Source = TagSource.Keyword });
            changed = true;
        }
        if (dims?.Height >= 2160 && !asset.AssetTags.Any(at => at.Tag.Name == "4K"))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("4K"), Source = TagSource.Keyword });
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Update asset tags using pre-loaded metadata (faster — avoids double FFMpeg calls).
    /// </summary>
    private bool UpdateAssetTagsWithMetadata(Asset asset, string filePath, string rootPath, StreamingOverlayDimensions? dims)
    {
        // Returns true if at least one tag was added; tags already present are never duplicated.
        bool changed = false;

        // Tag Ids already on the asset; each added Id goes in too, so a later check in this call
        // sees it.
        var existingTagIds = asset.AssetTags.Select(at => at.TagId).ToHashSet();

        // Media type
        var imageTag = GetTagForMediaType(asset.MediaType);
        // The media type stored on the asset is used, so no file read is needed for this tag.
        if (imageTag != null && !existingTagIds.Contains(imageTag.Id))
        {
            asset.AssetTags.Add(new AssetTag { TagId = imageTag.Id, Source = TagSource.Keyword });
            existingTagIds.Add(imageTag.Id);
            changed = true;
        }

        // Resolution / aspect ratio tags
        if (dims?.AspectRatio == "16-9" && !existingTagIds.Contains(GetTagId("16:9")))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("16:9"), Source = TagSource.Keyword });
            existingTagIds.Add(GetTagId("16:9"));
            changed = true;
        }
        // 1080p requires exactly 1080 pixels of height; 1440p and 4K use thresholds, so a
        // 2160-high file gets 1440p and 4K but not 1080p.
        if (dims?.Height == 1080 && !existingTagIds.Contains(GetTagId("1080p")))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("1080p"), Source = TagSource.Keyword });
            existingTagIds.Add(GetTagId("1080p"));
            changed = true;
        }
        if (dims?.Height >= 1440 && !existingTagIds.Contains(GetTagId("1440p")))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("1440p"), Source = TagSource.Keyword });
            existingTagIds.Add(GetTagId("1440p"));
            changed = true;
        }
        if (dims?.Height >= 2160 && !existingTagIds.Contains(GetTagId("4K")))
        {
            asset.AssetTags.Add(new AssetTag { TagId = GetTagId("4K"), Source = TagSource.Keyword });
            existingTagIds.Add(GetTagId("4K"));
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Each image format gets its own tag; video formats share one "Video" tag and audio formats
    /// one "Audio" tag; any other type yields null.
    /// </summary>
    private static Tag? NewTagForMediaType(MediaType type) => type switch
    {
        MediaType.JPG => new Tag { Name = "JPG", Category = TagCategory.Format, Color = "#b8a99a" },
        MediaType.PNG => new Tag { Name = "PNG", Category = TagCategory.Format, Color = "#b8a99a" },
        MediaType.GIF => new Tag { Name = "GIF", Category = TagCategory.Format, Color = "#b8a99a" },
        MediaType.WebP => new Tag { Name = "WebP", Category = TagCategory.Format, Color = "#b8a99a" },
        MediaType.SVG => new Tag { Name = "SVG", Category = TagCategory.Format, Color = "#b8a99a" },
        MediaType.MP4 or MediaType.WebM or MediaType.MOV or MediaType.AVI => new Tag { Name = "Video", Category = TagCategory.Format, Color = "#c47a20" },
        MediaType.MP3 or MediaType.WAV or MediaType.OGG or MediaType.FLAC => new Tag { Name = "Audio", Category = TagCategory.Format, Color = "#2a7d5e" },
        _ => null
    };

    /// <summary>
    /// Each call opens its own context and queries by name; a missing tag is created first.
    /// </summary>
    private int GetTagId(string name)
    {
        using var db = _dbFactory.CreateDbContext();
        var tag = db.Tags.FirstOrDefault(t => t.Name == name);
        // Returns the first tag with that exact name; when none exists, FindOrCreateTag supplies
        // one in the Format category.
        return tag?.Id ?? FindOrCreateTag(name, TagCategory.Format, null).Id;
    }
}
