using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// Group calls (delete, rename, cover) and the helpers the other LibraryService parts share.
/// </summary>
public partial class LibraryService
{
    /// <summary>
    /// Files a scan imports: what the thumbnailer decodes (Skia formats, PSD/PSB, EXR, and TGA/TIFF
    /// through Magick.NET) plus videos, which the scan hands to the MOV importer.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
        ".psd", ".psb", ".exr", ".tga", ".tif", ".tiff",
        ".mov",
    };

    private static readonly HashSet<string> MovExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mov" };

    /// <summary>
    /// A watched folder's path ending in a separator, so matching files by prefix takes only what
    /// lies inside it ("…/art/" does not match "…/artwork/x.png").
    /// </summary>
    private static string FolderPrefix(string folderPath)
        => Path.EndsInDirectorySeparator(folderPath) ? folderPath : folderPath + Path.DirectorySeparatorChar;

    /// <summary>
    /// Series stem of a file name: the name without extension and trailing frame number
    /// ("leak_001.png" → "leak"). Null when the name has no trailing number (not part of a run)
    /// or nothing but digits and separators comes before it.
    /// </summary>
    private static string? ExtractStem(string fileName)
    {
        var match = MetadataService.TrailingNumber.Match(Path.GetFileNameWithoutExtension(fileName));
        return match.Success ? match.Groups["name"].Value : null;
    }

    /// <summary>
    /// Deletes those of the given groups that no asset points at any more. It asks the database,
    /// not the change tracker, because callers run it after set-based deletes.
    /// </summary>
    private static async Task PurgeEmptyGroupsAsync(AppDbContext db, List<int> groupIds)
    {
        if (groupIds.Count == 0) return;
        await db.AssetGroups
            .Where(g => groupIds.Contains(g.Id) && !g.Assets.Any())
            .ExecuteDeleteAsync();
    }

    private static MediaType GetMediaType(string extension) => MetadataService.MediaTypeFromExtension(extension);

    /// <summary>
    /// Tag by name, created with the given category and colour when the library has none yet, so
    /// its Id can be written into AssetTag rows.
    /// </summary>
    private Tag FindOrCreateTag(string name, TagCategory category, string? color)
    {
        using var db = _dbFactory.CreateDbContext();
        var tag = db.Tags.FirstOrDefault(t => t.Name == name);
        if (tag != null) return tag;
        tag = new Tag { Name = name, Category = category, Color = color };
        db.Tags.Add(tag);
        db.SaveChanges();
        return tag;
    }

    /// <summary>Saved format tag ("PNG", "Video"...) for a media kind, or null for kinds without one.</summary>
    private Tag? GetTagForMediaType(MediaType type)
    {
        var template = NewTagForMediaType(type);
        return template == null ? null : FindOrCreateTag(template.Name, template.Category, template.Color);
    }

    /// <summary>
    /// Assets whose thumbnail has to be rebuilt: never generated (no path), or generated but the
    /// cached file is gone while the source is still there (a wiped cache folder).
    /// </summary>
    public async Task<List<(int assetId, string sourcePath)>> FindAssetsWithMissingThumbnailsAsync()
    {
        var missing = await FindAssetsWithNullThumbnailAsync();
        missing.AddRange(await GetMissingThumbnailsAsync());
        return missing;
    }

    /// <summary>Frame runs among the ungrouped assets (see FindSeriesCandidatesAsync).</summary>
    public Task<List<DetectedSeries>> DetectSeriesAsync() => FindSeriesCandidatesAsync();

    /// <summary>
    /// Rebuilds the thumbnails of the folder's known files whose thumbnail path is unset or points
    /// at a file that is gone. Video frames are left to the MOV importer.
    /// </summary>
    private async Task RebuildMissingThumbnailsAsync(string folderPath, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Same prefix match as the per-folder counts.
        var prefix = FolderPrefix(folderPath);
        var known = await db.Assets
            .Where(a => a.FilePath.StartsWith(prefix) && a.SourceMovPath == null)
            .Select(a => new { a.Id, a.FilePath, a.ThumbnailPath })
            .ToListAsync(ct);
        foreach (var asset in known)
        {
            if (ct.IsCancellationRequested) break;
            if (asset.ThumbnailPath != null && File.Exists(asset.ThumbnailPath)) continue;
            if (!File.Exists(asset.FilePath)) continue;
            // GetThumbnailPath decodes synchronously, so it runs off the caller's thread.
            var thumbnail = await Task.Run(() => _thumbnailService.GetThumbnailPath(asset.FilePath), ct);
            if (thumbnail == null) continue;
            await db.Assets.Where(a => a.Id == asset.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.ThumbnailPath, thumbnail), ct);
        }
    }

    /// <summary>
    /// Imports the videos one by one while the scan's budget lasts: each video may add at most as
    /// many frames as the budget still allows, so a trial library stops at its limit. Without a
    /// budget the whole list goes through the MOV loop at the full frame cap.
    /// </summary>
    private async Task<int> ImportMovsWithinBudgetAsync(
        List<string> movFiles, int movFrameCap, int? budget,
        IProgress<Asset>? progress, Action<string>? onMovSkippedNoFfmpeg, CancellationToken ct)
    {
        if (budget is null)
            return await ImportMovFilesAsync(movFiles, movFrameCap, progress, onMovSkippedNoFfmpeg, ct);

        var imported = 0;
        foreach (var mov in movFiles)
        {
            var left = budget.Value - imported;
            if (left <= 0) break;
            imported += await ImportMovFilesAsync([mov], Math.Min(movFrameCap, left), progress, onMovSkippedNoFfmpeg, ct);
        }
        return imported;
    }

    // ─── Groups ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Ungroups the members and deletes the group, returning how many assets it held. A MOV
    /// group is sealed and its frames exist only as that group, so they are deleted with it
    /// (rows, thumbnails and the extracted frame files; the video itself stays).
    /// </summary>
    public async Task<Result<int>> DeleteGroupAsync(int groupId)
    {
        await using var db = _dbFactory.CreateDbContext();
        var group = await db.AssetGroups.Include(g => g.Assets).FirstOrDefaultAsync(g => g.Id == groupId);
        if (group is null) return Result<int>.Failure($"Group not found: {groupId}");

        if (!string.IsNullOrEmpty(group.SourceMovPath))
            return await DeleteGroupWithAssetsAsync(groupId, deleteFilesFromDisk: true);

        var detached = group.Assets.Count;
        foreach (var asset in group.Assets)
            asset.GroupId = null;
        db.AssetGroups.Remove(group);
        await db.SaveChangesAsync();
        return Result<int>.Success(detached);
    }

    /// <summary>
    /// Deletes the group's assets (DB rows, thumbnails, and the source files when asked) and the
    /// group itself; returns the number of assets deleted.
    /// </summary>
    public async Task<Result<int>> DeleteGroupWithAssetsAsync(int groupId, bool deleteFilesFromDisk)
    {
        List<int> memberIds;
        await using (var db = _dbFactory.CreateDbContext())
        {
            if (!await db.AssetGroups.AnyAsync(g => g.Id == groupId))
                return Result<int>.Failure($"Group not found: {groupId}");
            memberIds = await db.Assets.Where(a => a.GroupId == groupId).Select(a => a.Id).ToListAsync();
            if (memberIds.Count == 0)
            {
                await db.AssetGroups.Where(g => g.Id == groupId).ExecuteDeleteAsync();
                return Result<int>.Success(0);
            }
        }
        // The bulk delete purges the group once its last member is gone.
        return await DeleteAssetsAsync(memberIds, deleteFilesFromDisk);
    }

    public async Task<Result<AssetGroup>> RenameGroupAsync(int groupId, string newName)
    {
        var trimmed = newName.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return Result<AssetGroup>.Failure("Group name cannot be empty.");

        await using var db = _dbFactory.CreateDbContext();
        var group = await db.AssetGroups.FindAsync(groupId);
        if (group is null) return Result<AssetGroup>.Failure($"Group not found: {groupId}");
        // Group names need not be unique, so there is no conflict check.
        group.Name = trimmed;
        await db.SaveChangesAsync();
        return Result<AssetGroup>.Success(group);
    }

    /// <summary>Every group with its member assets, by name.</summary>
    public async Task<List<AssetGroup>> GetAllGroupsAsync()
    {
        await using var db = _dbFactory.CreateDbContext();
        return await db.AssetGroups
            .Include(g => g.Assets)
            .OrderBy(g => g.Name)
            .ToListAsync();
    }

    public async Task<Result<AssetGroup>> SetGroupCoverAsync(int groupId, int? coverAssetId)
    {
        await using var db = _dbFactory.CreateDbContext();
        var group = await db.AssetGroups.FindAsync(groupId);
        if (group is null) return Result<AssetGroup>.Failure($"Group not found: {groupId}");
        // A cover must be one of the group's own members.
        if (coverAssetId.HasValue
            && !await db.Assets.AnyAsync(a => a.Id == coverAssetId.Value && a.GroupId == groupId))
            return Result<AssetGroup>.Failure($"Asset {coverAssetId} is not in this group.");
        group.CoverAssetId = coverAssetId;
        await db.SaveChangesAsync();
        return Result<AssetGroup>.Success(group);
    }

    /// <summary>
    /// The folder-collection calls use the thumbnailer through this shape: the cached path or null,
    /// and deleting a cached file.
    /// </summary>
    private sealed class ThumbnailAdapter(IThumbnailService thumbnails)
    {
        public async Task<string?> GenerateThumbnailAsync(string sourceFilePath, CancellationToken ct)
        {
            var result = await thumbnails.GenerateThumbnailAsync(sourceFilePath, ct);
            return result.IsSuccess ? result.Value?.ThumbnailPath : null;
        }

        public Task DeleteThumbnailAsync(string thumbnailPath)
        {
            // A locked or already-removed cache file must not stop the library change.
            try { File.Delete(thumbnailPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return Task.CompletedTask;
        }
    }
}
