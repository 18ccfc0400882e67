using Microsoft.EntityFrameworkCore;
using System.Threading.Channels;
using PelveNor.Core.Models;
using PelveNor.Core.Data;

namespace PelveNor.Core.Services;

/// <summary>
/// Central service for all library operations — scanning, querying, tagging, and collection management.
/// </summary>
public partial class LibraryService : ILibraryService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IThumbnailService _thumbnailService;
    private readonly PelveNor.Core.Tagging.TaggingQueue? _taggingQueue;
    private readonly MovImportService? _movImport;
    private readonly PelveNor.Core.Tagging.ExemplarTagger? _exemplarTagger;

    public LibraryService(
        IDbContextFactory<AppDbContext> dbFactory,
        IThumbnailService thumbnailService,
        PelveNor.Core.Tagging.TaggingQueue? taggingQueue = null,
        MovImportService? movImport = null,
        PelveNor.Core.Tagging.ExemplarTagger? exemplarTagger = null,
        IMetadataService? metadata = null)
    {
        _dbFactory = dbFactory;
        _thumbnailService = thumbnailService;
        _taggingQueue = taggingQueue;
        _movImport = movImport;
        _exemplarTagger = exemplarTagger;
        // The folder-collection calls (ScanAsync, ImportFileAsync…) read files through these two; the
        // metadata reader has no state, so one is made when DI has none registered.
        _thumbnails = new ThumbnailAdapter(thumbnailService);
        _metadata = metadata ?? new MetadataService();
    }

    // ─── Watched Folders & Scanning ────────────────────────────────────────

    /// <summary>Mark a tag as user-confirmed so re-tag runs skip it.</summary>
    public async Task<Result<bool>> ConfirmTagAsync(int assetId, string tagName)
    {
        await using var db = _dbFactory.CreateDbContext();
        var link = await db.AssetTags.Include(at => at.Tag)
            .FirstOrDefaultAsync(at => at.AssetId == assetId && at.Tag.Name == tagName);
        if (link == null) return Result<bool>.Failure($"Tag '{tagName}' not found on asset {assetId}");
        // A user click of any non-manual tag marks it as confirmed so future
        // tagging runs can't undo the decision.
        if (link.Source != TagSource.Manual && !link.IsConfirmedByUser)
        {
            link.IsConfirmedByUser = true;
            await db.SaveChangesAsync();
            // Confirmed tags change the exemplar set, so the cached tagger must be rebuilt after
            // the save.
            _exemplarTagger?.Invalidate();
        }
        return Result<bool>.Success(true);
    }

    /// <summary>Bulk-confirm every AI / Derived / ContentDerived tag on a set
    /// of assets as user-approved Manual ground truth. Returns the number of
    /// AssetTag rows that were promoted (already-confirmed / already-manual
    /// rows are skipped).</summary>
    public async Task<Result<int>> ApproveAiTagsAsync(IReadOnlyCollection<int> assetIds)
    {
        // An empty id list returns early, so the query never sends an empty IN list to the
        // database.
        if (assetIds.Count == 0) return Result<int>.Success(0);
        await using var db = _dbFactory.CreateDbContext();
        var links = await db.AssetTags
            .Where(at => assetIds.Contains(at.AssetId)
                         && at.Source != TagSource.Manual
                         && !at.IsConfirmedByUser)
            .ToListAsync();
        foreach (var link in links)
            link.IsConfirmedByUser = true;
        await db.SaveChangesAsync();
        // The exemplar cache is invalidated only when at least one row actually changed. This
        // avoids rebuilds when a re-approval finds nothing to update.
        if (links.Count > 0) _exemplarTagger?.Invalidate();
        return Result<int>.Success(links.Count);
    }

    public async Task<Result<WatchedFolder>> AddWatchedFolderAsync(string path, bool autoImport = true)
    {
        if (!Directory.Exists(path))
            return Result<WatchedFolder>.Failure($"Directory does not exist: {path}");

        await using var db = _dbFactory.CreateDbContext();

        // The duplicate check compares the path exactly, so the same folder given with different
        // casing or a trailing separator can be added twice.
        if (await db.WatchedFolders.FirstOrDefaultAsync(wf => wf.Path == path) is not null)
            return Result<WatchedFolder>.Failure($"Folder already watched: {path}");

        var folder = new WatchedFolder { Path = path, AutoImport = autoImport };
        db.WatchedFolders.Add(folder);
        await db.SaveChangesAsync();
        return Result<WatchedFolder>.Success(folder);
    }

    // The user's rescan and a watcher's rescan may start together, and both would insert the same
    // new files; scans run one at a time across every LibraryService instance (the service is
    // scoped), so the second sees what the first imported.
    private static readonly SemaphoreSlim ScanGate = new(1, 1);

    public async Task<Result<int>> ScanFolderAsync(
        int watchedFolderId,
        CancellationToken ct = default,
        IProgress<Asset>? progress = null,
        int? maxAssets = null,
        int movFrameCap = 300,
        Action<string>? onMovSkippedNoFfmpeg = null,
        bool includeVideos = true,
        bool forceReprocess = false)
    {
        await ScanGate.WaitAsync(ct);
        // Cancelled however the scan leaves, so a producer still waiting on the full channel after
        // the consumer's save threw is released instead of hanging on.
        using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            return await ScanFolderBodyAsync(watchedFolderId, scanCts.Token, progress, maxAssets,
                movFrameCap, onMovSkippedNoFfmpeg, includeVideos, forceReprocess);
        }
        finally
        {
            scanCts.Cancel();
            ScanGate.Release();
        }
    }

    private async Task<Result<int>> ScanFolderBodyAsync(
        int watchedFolderId,
        CancellationToken ct,
        IProgress<Asset>? progress,
        int? maxAssets,
        int movFrameCap,
        Action<string>? onMovSkippedNoFfmpeg,
        bool includeVideos,
        bool forceReprocess)
    {
        await using var db = _dbFactory.CreateDbContext();
        var folder = await db.WatchedFolders.FindAsync(new object[] { watchedFolderId }, ct);
        if (folder is null) return Result<int>.Failure("Watched folder not found.");
        if (!Directory.Exists(folder.Path))
            return Result<int>.Failure($"Directory no longer exists: {folder.Path}");

        // Recursive scan — the library root typically has per-character
        // subfolders, which a top-only enumerate would miss.
        var files = Directory.EnumerateFiles(folder.Path, "*.*", SearchOption.AllDirectories)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f)));

        // Dedup against existing assets by FilePath (case-insensitive). Tolerates
        // legacy paths imported with drive-letter variations across runs.
        var existingPaths = await db.Assets.Select(a => a.FilePath).ToListAsync(ct);
        var existingSet   = new HashSet<string>(existingPaths, StringComparer.OrdinalIgnoreCase);

        // Dedup videos already imported, using AssetGroup.SourceMovPath.
        var importedMovPaths = await db.AssetGroups
            .Where(g => g.SourceMovPath != null)
            .Select(g => g.SourceMovPath!)
            .ToListAsync(ct);
        var importedMovs = new HashSet<string>(importedMovPaths, StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        // The skip test is an exact, case-insensitive comparison of path strings. A file reached
        // through a differently spelled but equivalent path is not matched and gets imported
        // again.
        var newFiles = files.Where(f => !existingSet.Contains(f) && !importedMovs.Contains(f)).ToList();

        // Videos go through the MOV importer (which owns its own ffmpeg frame
        // pipeline). Peel them off so the static-image pipeline doesn't try.
        var movFiles = includeVideos
            ? newFiles.Where(f => MovExtensions.Contains(Path.GetExtension(f))).ToList()
            : new List<string>();
        // Videos are always removed from the image list, even when includeVideos is false. In that
        // case they are dropped from this pass entirely rather than imported as images.
        newFiles = newFiles.Where(f => !MovExtensions.Contains(Path.GetExtension(f))).ToList();

        // Cap: if maxAssets set, import at most maxAssets new pictures this pass. The caller passes
        // what the trial leaves of its library-wide limit, so the library size is not subtracted
        // again here. The cap applies after the videos are split off, so a video that then
        // imports nothing holds no place; the videos get what the pictures leave, frame by frame.
        if (maxAssets.HasValue)
            newFiles = newFiles.Take(maxAssets.Value).ToList();

        // Pipeline: producer = file walk → channel; consumer = EF insert in batches.
        // Worker count: use all cores up to a sensible cap so the disk/decoder is the
        // limiting factor rather than DB latency.
        var parallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 6));
        // The bound of parallelism * 2 makes the producer wait once the consumer falls behind, so
        // memory use stays flat on large folders. With 6 cores that means at most 12 built assets
        // are queued at a time.
        var channel = Channel.CreateBounded<Asset>(new BoundedChannelOptions(parallelism * 2)
        {
            FullMode = BoundedChannelFullMode.Wait
        });

        // Producer: walk file system, decide ThumbnailPath, send to channel.
        // The thumbnail path is computed inline; tagging happens later.
        var producerTask = Task.Run(async () =>
        {
            var channelWriter = channel.Writer;
            try
            {
                foreach (var file in newFiles)
                {
                    if (ct.IsCancellationRequested) break;
                    var asset  = AssetImportHelper.BuildAsset(file);
                    asset.ThumbnailPath = _thumbnailService.GetThumbnailPath(file);
                    await channelWriter.WriteAsync(asset, ct);
                }
            }
            finally
            {
                // Complete is what ends ReadAllAsync below. A cancelled loop, or one that threw
                // while building an asset, still reaches this line, so the consumer never waits
                // on; the exception surfaces where the producer is awaited.
                channelWriter.Complete();
            }
        }, ct);

        // Consumer: read from the channel and insert in batches.
        var batch = new List<Asset>();
        await foreach (var asset in channel.Reader.ReadAllAsync(ct))
        {
            db.Assets.Add(asset);
            batch.Add(asset);
            imported++;

            if (batch.Count >= 10)
            {
                // Ids are assigned only by SaveChangesAsync, so the tagging queue must be filled
                // after the save, not before. Saving every 10 assets keeps each transaction short
                // and lets progress appear during the scan.
                await db.SaveChangesAsync(ct);
                foreach (var a in batch) progress?.Report(a);
                // Queue freshly-imported assets for background tagging.
                // Skipped silently if no TaggingQueue was wired (tests, debug harnesses).
                _taggingQueue?.EnqueueMany(batch.Select(a => a.Id));
                batch.Clear();
            }
        }

        if (batch.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            foreach (var a in batch) progress?.Report(a);
            _taggingQueue?.EnqueueMany(batch.Select(a => a.Id));
        }

        // The producer is awaited after the reader finishes so that any exception it raised is
        // surfaced here instead of being lost.
        await producerTask;

        // Now walk the video files and import each one via MovImportService,
        // which handles ffmpeg frame sampling + AssetGroup aggregation +
        // dedup via SourceMovPath.
        if (movFiles.Count > 0)
        {
            // Videos are imported only after every still image is saved, so a slow ffmpeg run does
            // not hold up the image batches.
            var movImported = await ImportMovsWithinBudgetAsync(
                movFiles, movFrameCap, maxAssets - imported, progress, onMovSkippedNoFfmpeg, ct);
            imported += movImported;
        }

        // A forced rescan also re-checks what the folder already held: a thumbnail whose cache
        // file was wiped is rebuilt for files still on disk.
        if (forceReprocess)
            await RebuildMissingThumbnailsAsync(folder.Path, ct);

        // LastScanned is updated only when the scan finishes without an exception. A cancelled
        // scan that breaks out of its loops still reaches this line.
        folder.LastScanned = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);

        return Result<int>.Success(imported);
    }

    // ─── Bulk MOV import ────────────────────────────────────────────────────

    /// <summary>
    /// Walk a list of .mov files, run each through the per-file MOV importer,
    /// and return the total number of new Asset rows inserted. Files that
    /// fail import (ffmpeg missing, 0-byte, etc.) are skipped silently — the
    /// folder scan keeps going.
    /// </summary>
    private async Task<int> ProcessMovsAsync(
        List<string> movFiles, int movFrameCap,
        IProgress<Asset>? progress, Action<string>? onMovSkippedNoFfmpeg, CancellationToken ct)
    {
        if (_movImport == null)
        {
            // No MovImportService wired in (e.g. unit tests) — walk left ignored.
            return 0;
        }

        // When ffmpeg is missing, the whole video list is reported once through the callback and
        // counted as zero, instead of failing for each file.
        if (!_movImport.IsFfmpegAvailable)
        {
            // Surface the skip so the console can emit
            // "Skipped N .MOV files (ffmpeg unavailable)".
            onMovSkippedNoFfmpeg?.Invoke(
                $"Skipping {movFiles.Count} .MOV file(s): FFmpeg is not on PATH. " +
                "Install FFmpeg to enable MOV ingestion.");
            return 0;
        }

        var total = 0;
        foreach (var mov in movFiles)
        {
            if (ct.IsCancellationRequested) break;
            var result = await _movImport.ImportMovAsync(mov, movFrameCap, progress, ct);
            // A failed import is left out of the total and the loop keeps going; the result's
            // error is not reported here.
            if (result.IsSuccess) total += result.Value!.Assets.Count;
        }
        return total;
    }

    // ─── Asset Querying ────────────────────────────────────────────────────

    public async Task<List<Asset>> SearchAssetsAsync(
        string? query = null,
        List<int>? tagIds = null,
        bool andLogic = true,
        List<int>? collectionIds = null,
        int? minRating = null,
        int? maxRating = null,
        BlendMode? blendModeFilter = null,
        bool? isFavorited = null,
        int? minHue = null,
        int? maxHue = null,
        float? maxBrightness = null,
        float? minBrightness = null,
        bool? grayOnly = null,
        bool? untagged = null,
        bool? noCollection = null)
    {
        await using var db = _dbFactory.CreateDbContext();
        var q = db.Assets
            .Include(a => a.AssetTags).ThenInclude(at => at.Tag)
            .Include(a => a.CollectionAssets).ThenInclude(ca => ca.Collection)
            .AsQueryable();


        if (collectionIds != null && collectionIds.Count > 0)
            q = q.Where(a => a.CollectionAssets.Any(ca => collectionIds.Contains(ca.CollectionId)));

        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.ToLowerInvariant();
            q = q.Where(a =>
                a.FileName.ToLower().Contains(term) ||
                a.FilePath.ToLower().Contains(term) ||
                (a.Notes != null && a.Notes.ToLower().Contains(term)) ||
                a.AssetTags.Any(at => at.Tag.Name.ToLower().Contains(term)));
        }

        if (tagIds != null && tagIds.Count > 0)
        {
            if (andLogic)
            {
                // Chaining one Where per tag gives AND semantics, meaning an asset must carry
                // every requested tag. The copy into tagId gives each lambda its own captured
                // value.
                foreach (var id in tagIds)
                {
                    var tagId = id;
                    q = q.Where(a => a.AssetTags.Any(at => at.TagId == tagId));
                }
            }
            else
            {
                q = q.Where(a => a.AssetTags.Any(at => tagIds.Contains(at.TagId)));
            }
        }

        if (blendModeFilter.HasValue)
            q = q.Where(a => a.SuggestedBlendMode == blendModeFilter.Value);

        if (minRating.HasValue) q = q.Where(a => a.Rating >= minRating.Value);
        if (maxRating.HasValue) q = q.Where(a => a.Rating <= maxRating.Value);

        if (isFavorited.HasValue) q = q.Where(a => a.IsFavorited == isFavorited.Value);

        // Hue filter on useful (non-near-grayscale) assets.
        if (minHue.HasValue && maxHue.HasValue && minHue.Value <= maxHue.Value)
        {
            var lo = minHue.Value; var hi = maxHue.Value;
            q = q.Where(a =>
                (a.DominantHue  != null && a.DominantHue  >= lo && a.DominantHue  <= hi) ||
                (a.DominantHue2 != null && a.DominantHue2 >= lo && a.DominantHue2 <= hi) ||
                (a.DominantHue3 != null && a.DominantHue3 >= lo && a.DominantHue3 <= hi));
        }
        else if (minHue.HasValue && maxHue.HasValue)
        {
            // Wrap-around range (e.g., 350..10 for red neighborhood).
            var lo = minHue.Value; var hi = maxHue.Value;
            q = q.Where(a =>
                (a.DominantHue  != null && (a.DominantHue  >= lo || a.DominantHue  <= hi)) ||
                (a.DominantHue2 != null && (a.DominantHue2 >= lo || a.DominantHue2 <= hi)) ||
                (a.DominantHue3 != null && (a.DominantHue3 >= lo || a.DominantHue3 <= hi)));
        }

        if (minBrightness.HasValue) q = q.Where(a => a.AvgBrightness >= minBrightness.Value);
        if (maxBrightness.HasValue) q = q.Where(a => a.AvgBrightness <= maxBrightness.Value);

        // Assets with no dominant hues are the ones treated as grayscale, matching the null checks
        // used by the hue filters.
        if (grayOnly == true)
            q = q.Where(a => a.DominantHue == null && a.DominantHue2 == null && a.DominantHue3 == null);

        if (untagged == true)
            q = q.Where(a => !a.AssetTags.Any());

        if (noCollection == true)
            q = q.Where(a => !a.CollectionAssets.Any());

        // Distinct guards against duplicate rows from the joins. Newest assets come first.
        return await q.Distinct().OrderByDescending(a => a.DateAdded).ToListAsync();
    }

    public async Task<Result<Asset>> GetAssetByIdAsync(int id)
    {
        await using var db = _dbFactory.CreateDbContext();
        var asset = await db.Assets
            .Include(a => a.AssetTags).ThenInclude(at => at.Tag)
            .FirstOrDefaultAsync(a => a.Id == id);

        return asset is not null ? Result<Asset>.Success(asset) : Result<Asset>.Failure($"Asset not found: {id}");
    }

    public async Task<List<Tag>> GetAllTagsAsync()
    {
        await using var db = _dbFactory.CreateDbContext();
        return await db.Tags
            .Include(t => t.AssetTags)
            .OrderBy(t => t.Category).ThenBy(t => t.Name)
            .ToListAsync();
    }

    public async Task<List<(Tag tag, int count)>> GetAllTagsWithCountsAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Count AssetTag rows per tag, so unused tags are still represented
        // with Count=0 rather than vanishing.
        var tags = await db.Tags
            .ToListAsync();

        var counts = await db.AssetTags
            .GroupBy(at => at.TagId)
            .Select(g => new { TagId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TagId, x => x.Count);

        return tags
            .Select(t => (t, counts.TryGetValue(t.Id, out var c) ? c : 0))
            .OrderBy(x => x.t.Category)
            .ThenBy(x => x.t.Name)
            .ToList();
    }

    private async Task<List<(int AssetId, string FilePath)>> FindAssetsWithNullThumbnailAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Only assets whose ThumbnailPath is null are returned. A path that is set but points to a
        // missing file is not detected here.
        return await db.Assets
            .Where(a => a.ThumbnailPath == null)
            .Select(a => new { a.Id, a.FilePath })
            .ToListAsync()
            .ContinueWith(t => t.Result.Select(a => (a.Id, a.FilePath)).ToList());
    }

    public async Task<Result<bool>> SetAssetThumbnailPathAsync(int assetId, string thumbnailPath)
    {
        await using var db = _dbFactory.CreateDbContext();
        var asset = await db.Assets.FindAsync(assetId);
        if (asset is null) return Result<bool>.Failure($"Asset not found: {assetId}");
        asset.ThumbnailPath = thumbnailPath;
        await db.SaveChangesAsync();
        return Result<bool>.Success(true);
    }

}
