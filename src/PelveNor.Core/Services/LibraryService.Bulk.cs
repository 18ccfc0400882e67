using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

public partial class LibraryService : ILibraryService
{
    public async Task<Result<int>> DeleteAssetsAsync(IEnumerable<int> assetIds, bool deleteFilesFromDisk = false)
    {
        try
        {
            // Duplicate IDs are removed so the count and the delete filters see each asset once.
            // An empty input returns zero without opening a context.
            var ids = assetIds.Distinct().ToList();
            if (ids.Count == 0)
                return Result<int>.Success(0);

            await using var db = await _dbFactory.CreateDbContextAsync();

            // Grab assets before deleting so we can optionally remove files
            var assetInfo = await db.Assets
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.FilePath, a.ThumbnailPath })
                .ToListAsync();

            // Collect group IDs before deletion so we can purge empty groups afterward
            var affectedGroupIds = await db.Assets
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id) && a.GroupId != null)
                .Select(a => a.GroupId!.Value)
                .Distinct()
                .ToListAsync();

            // Bulk delete in a single round-trip per child table.
            await db.AssetTags
                .Where(at => ids.Contains(at.AssetId))
                .ExecuteDeleteAsync();

            // Link rows go before the asset rows so no collection or tag row is left pointing at a
            // deleted asset. Each ExecuteDeleteAsync runs at once, outside any SaveChanges, so a
            // failure part-way leaves the earlier deletes in place.
            await db.CollectionAssets
                .Where(ca => ids.Contains(ca.AssetId))
                .ExecuteDeleteAsync();

            await db.Assets
                .Where(a => ids.Contains(a.Id))
                .ExecuteDeleteAsync();

            // Delete thumbnail files, once their rows are gone, so a failed delete leaves no row
            // pointing at a missing thumbnail.
            foreach (var asset in assetInfo)
            {
                if (!string.IsNullOrEmpty(asset.ThumbnailPath))
                {
                    // A locked or missing file must not stop the batch, so errors here are
                    // dropped.
                    try { if (File.Exists(asset.ThumbnailPath)) File.Delete(asset.ThumbnailPath); }
                    catch { /* non-fatal */ }
                }
            }

            // This uses group IDs read before the delete, since the asset rows that named them no
            // longer exist.
            await PurgeEmptyGroupsAsync(db, affectedGroupIds);

            // Tags left without any asset link are purged with the assets, except CC0 markers.
            // This runs after the link delete above, so "no links" covers the batch's own.
            await db.Tags
                .Where(t => !t.AssetTags.Any() && t.Category != TagCategory.Cc0)
                .ExecuteDeleteAsync();

            // Remove the source files only when the caller asked for it
            if (deleteFilesFromDisk)
            {
                // Source files are deleted only after every database delete has succeeded, so a
                // failure never leaves a row whose file is gone.
                foreach (var asset in assetInfo)
                {
                    try { if (File.Exists(asset.FilePath)) File.Delete(asset.FilePath); }
                    catch { /* non-fatal */ }
                }
            }

            // The count is the assets that were found, not the IDs passed in: IDs with no matching
            // row are not counted.
            return Result<int>.Success(assetInfo.Count);
        }
        catch (Exception ex)
        {
            return Result<int>.Failure($"Failed to bulk delete assets: {ex.Message}", ex);
        }
    }

    public async Task<Result<int>> BulkAddAssetsToCollectionAsync(
        IEnumerable<int> assetIds, IEnumerable<int> collectionIds)
    {
        try
        {
            var assetList = assetIds.Distinct().ToList();
            var colList = collectionIds.Distinct().ToList();
            if (assetList.Count == 0 || colList.Count == 0)
                return Result<int>.Success(0);

            await using var db = _dbFactory.CreateDbContext();

            // Exclude pairs that already exist to avoid unique-constraint violations.
            var existingRows = await db.CollectionAssets
                .Where(ca => assetList.Contains(ca.AssetId) && colList.Contains(ca.CollectionId))
                .Select(ca => new { ca.AssetId, ca.CollectionId })
                .ToListAsync();
            var existingSet = existingRows
                .Select(r => (r.AssetId, r.CollectionId))
                .ToHashSet();

            var newRows = new List<CollectionAsset>();
            // Every asset is paired with every collection, so 3 assets and 2 collections give up
            // to 6 rows, minus those already linked.
            foreach (var aid in assetList)
                foreach (var cid in colList)
                    if (!existingSet.Contains((aid, cid)))
                        newRows.Add(new CollectionAsset { AssetId = aid, CollectionId = cid });

            // When every pair already exists, this returns before SaveChanges.
            if (newRows.Count == 0)
                return Result<int>.Success(0);

            db.CollectionAssets.AddRange(newRows);
            await db.SaveChangesAsync();

            return Result<int>.Success(newRows.Count);
        }
        catch (Exception ex)
        {
            return Result<int>.Failure($"Failed to bulk add assets to collections: {ex.Message}", ex);
        }
    }
}
