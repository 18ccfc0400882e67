/*
 * Tag, watched-folder and asset maintenance on the library database, with every public method
 * opening its own short-lived context from _dbFactory, so no tracked state carries over between
 * calls. Lookups by id come first; a missing row ends the call with a Result failure and writes
 * nothing. Changes are staged on the context and committed by one SaveChangesAsync at the end, so
 * a call's database edits land together. The asset deletes also remove files on disk before that
 * save, and removing a watched folder can hand its assets to the bulk delete before dropping the
 * folder row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services
{
    public partial class LibraryService : ILibraryService
    {
        /// <summary>
        /// Returns the set of tag ids that appear on at least one asset contained in the given collections.
        /// </summary>
        public async Task<HashSet<int>> GetTagIdsInCollectionsAsync(IEnumerable<int> collectionIds)
        {
            // Duplicate ids are dropped, and an empty input returns an empty set without opening a
            // database context.
            var ids = collectionIds.Distinct().ToList();
            if (ids.Count == 0) return [];

            await using var db = _dbFactory.CreateDbContext();
            // A link counts when its asset belongs to any of the collections; the Distinct runs in
            // the query, so a tag on assets in collections 1 and 2 comes back once.
            var result = await db.AssetTags
                .Where(at => at.Asset.CollectionAssets.Any(ca => ids.Contains(ca.CollectionId)))
                .Select(at => at.TagId)
                .Distinct()
                .ToListAsync();
            return result.ToHashSet();
        }

        /// <summary>
        /// Backfill: assigns TagColorMap colors to any existing tags still missing a color.
        /// Returns the number of tags updated.
        /// </summary>
        public async Task<int> BackfillTagColorsAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            // Only tags whose Color is null are loaded, so a tag that already has a colour is
            // never overwritten.
            var missing = await db.Tags.Where(t => t.Color == null).ToListAsync();
            int updated = 0;
            foreach (var tag in missing)
            {
                var color = Tagging.TagColorMap.GetColor(tag.Name, tag.Category);
                // The map may have no colour for a name and category; such tags stay null, are not
                // counted, and are picked up again on a later run.
                if (color is null) continue;
                tag.Color = color;
                updated++;
            }
            // Nothing is saved when no tag changed.
            if (updated > 0) await db.SaveChangesAsync();
            return updated;
        }

        public async Task<Result<Tag>> CreateTagAsync(string name, TagCategory category, string? color = null)
        {
            await using var db = _dbFactory.CreateDbContext();

            // A second tag with the same name is refused, not created. The name is checked as
            // given, without the trimming RenameTagAsync applies.
            var existing = await db.Tags.FirstOrDefaultAsync(t => t.Name == name);
            if (existing is not null)
                return Result<Tag>.Failure($"Tag already exists: {name}");

            var tag = new Tag { Name = name, Category = category, Color = color };
            db.Tags.Add(tag);
            await db.SaveChangesAsync();
            return Result<Tag>.Success(tag);
        }

        public async Task<Result<bool>> AddTagToAssetAsync(int assetId, int tagId)
        {
            await using var db = _dbFactory.CreateDbContext();

            // Adding a link that already exists is a success with no insert, so repeated calls are
            // harmless; the new link sets only the two ids.
            var exists = await db.AssetTags.AnyAsync(at => at.AssetId == assetId && at.TagId == tagId);
            if (exists) return Result<bool>.Success(true);

            db.AssetTags.Add(new AssetTag { AssetId = assetId, TagId = tagId });
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }

        public async Task<Result<bool>> RemoveTagFromAssetAsync(int assetId, int tagId)
        {
            await using var db = _dbFactory.CreateDbContext();

            var link = await db.AssetTags.FirstOrDefaultAsync(at => at.AssetId == assetId && at.TagId == tagId);
            // Removing a link that is not there is a failure here, unlike the bulk
            // RemoveTagsFromAssetsAsync, which skips it.
            if (link is null) return Result<bool>.Failure("Tag not assigned to this asset.");

            db.AssetTags.Remove(link);
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }

        /// <summary>
        /// Removes every (asset, tag) combination that exists, in a single query + one batch
        /// delete. Pairs that aren't currently linked are silently skipped.
        /// </summary>
        public async Task<Result<int>> RemoveTagsFromAssetsAsync(IEnumerable<int> assetIds, IEnumerable<int> tagIds)
        {
            var assetList = assetIds.Distinct().ToList();
            var tagList = tagIds.Distinct().ToList();
            // With either list empty no pair can match, so the database is not touched.
            if (assetList.Count == 0 || tagList.Count == 0) return Result<int>.Success(0);

            await using var db = _dbFactory.CreateDbContext();

            // Every listed asset is paired with every listed tag: assets {1, 2} and tags {7}
            // remove (1,7) and (2,7) where they exist.
            var links = await db.AssetTags
                .Where(at => assetList.Contains(at.AssetId) && tagList.Contains(at.TagId))
                .ToListAsync();

            if (links.Count == 0) return Result<int>.Success(0);

            db.AssetTags.RemoveRange(links);
            await db.SaveChangesAsync();
            // The count is the number of links found and removed, not the number of pairs asked
            // for.
            return Result<int>.Success(links.Count);
        }

        public async Task<List<WatchedFolder>> GetWatchedFoldersAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            // Folders come back sorted by path.
            return await db.WatchedFolders.OrderBy(wf => wf.Path).ToListAsync();
        }

        public async Task<Result<bool>> RemoveWatchedFolderAsync(int folderId, bool deleteAssets = false)
        {
            await using var db = _dbFactory.CreateDbContext();

            var folder = await db.WatchedFolders.FindAsync(folderId);
            if (folder is null) return Result<bool>.Failure("Watched folder not found.");

            if (deleteAssets)
            {
                // The prefix ends in a separator, so a folder at C:\Art leaves C:\Artwork alone.
                // Video frames are extracted into the app's data folder, so they are found by the
                // video they came from.
                var prefix = FolderPrefix(folder.Path);
                var assets = await db.Assets
                    .Where(a => a.FilePath.StartsWith(prefix)
                                || (a.SourceMovPath != null && a.SourceMovPath.StartsWith(prefix)))
                    .ToListAsync();

                if (assets.Count > 0)
                {
                    // Rows with a SourceMovPath are video frames and go through a second delete
                    // call; the rest go through the first.
                    var assetIds = assets.Where(a => a.SourceMovPath == null).Select(a => a.Id).ToList();
                    var frameIds = assets.Where(a => a.SourceMovPath != null).Select(a => a.Id).ToList();
                    // The bulk delete also takes their thumbnails, the groups left empty and the tags
                    // no asset uses any more; the user's files on disk stay, while the frame images
                    // the app extracted go with their rows. It runs before the folder goes, so a
                    // failure leaves the folder to remove again.
                    var deleted = await DeleteAssetsAsync(assetIds, false);
                    // The frame delete runs only if the first delete succeeded, and either failure
                    // returns before the folder row is touched.
                    if (deleted.IsSuccess && frameIds.Count > 0) deleted = await DeleteAssetsAsync(frameIds, true);
                    if (!deleted.IsSuccess) return Result<bool>.Failure(deleted.Error!, deleted.Exception!);
                }
            }

            // When deleteAssets is false the folder row alone is removed and its assets stay in
            // the library.
            db.WatchedFolders.Remove(folder);
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }

        public async Task<Result<bool>> UpdateWatchedFolderAsync(int folderId, bool autoImport)
        {
            await using var db = _dbFactory.CreateDbContext();

            var folder = await db.WatchedFolders.FindAsync(folderId);
            if (folder is null) return Result<bool>.Failure("Watched folder not found.");

            // Only the AutoImport flag changes; the path is left as it is.
            folder.AutoImport = autoImport;
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }

        public async Task<Result<Asset>> UpdateAssetAsync(
            int assetId,
            BlendMode? blendMode = null,
            int? rating = null,
            string? notes = null,
            bool? isFavorited = null,
            int? dominantHue = null,
            float? avgBrightness = null,
            float? avgSaturation = null)
        {
            await using var db = _dbFactory.CreateDbContext();
            var asset = await db.Assets.FindAsync(assetId);
            if (asset is null)
                return Result<Asset>.Failure($"Asset not found: {assetId}");

            // A null argument means "leave unchanged", so this method can set fields but never
            // clear one back to null. Any non-null notes string, empty included, replaces the old
            // notes.
            if (blendMode.HasValue) asset.SuggestedBlendMode = blendMode.Value;
            if (rating.HasValue) asset.Rating = rating.Value;
            if (notes is not null) asset.Notes = notes;
            if (isFavorited.HasValue) asset.IsFavorited = isFavorited.Value;
            if (dominantHue.HasValue) asset.DominantHue = dominantHue.Value;
            if (avgBrightness.HasValue) asset.AvgBrightness = avgBrightness.Value;
            if (avgSaturation.HasValue) asset.AvgSaturation = avgSaturation.Value;

            await db.SaveChangesAsync();
            return Result<Asset>.Success(asset);
        }

        public async Task<Result<bool>> DeleteTagAsync(int tagId)
        {
            await using var db = _dbFactory.CreateDbContext();

            var tag = await db.Tags.FindAsync(tagId);
            if (tag is null)
                return Result<bool>.Failure($"Tag not found: {tagId}");

            // Remove all AssetTag links first
            var links = await db.AssetTags.Where(at => at.TagId == tagId).ToListAsync();
            // The tag's links are staged for removal in the same save as the tag, so both go
            // together.
            db.AssetTags.RemoveRange(links);

            db.Tags.Remove(tag);
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }

        public async Task<Result<Tag>> RenameTagAsync(int tagId, string newName)
        {
            // The name is trimmed before the empty check, so "  " is rejected and " Sky " is
            // stored as "Sky".
            newName = newName.Trim();
            if (string.IsNullOrWhiteSpace(newName))
                return Result<Tag>.Failure("Tag name cannot be empty.");

            await using var db = _dbFactory.CreateDbContext();

            var tag = await db.Tags.FindAsync(tagId);
            if (tag is null)
                return Result<Tag>.Failure($"Tag not found: {tagId}");

            // The tag itself is left out of the clash check, so renaming a tag to its own current
            // name succeeds.
            var conflict = await db.Tags.AnyAsync(t => t.Id != tagId && t.Name == newName);
            if (conflict)
                return Result<Tag>.Failure($"A tag named '{newName}' already exists.");

            tag.Name = newName;
            await db.SaveChangesAsync();
            return Result<Tag>.Success(tag);
        }

        public async Task<Result<Tag>> UpdateTagColorAsync(int tagId, string? newColor)
        {
            await using var db = _dbFactory.CreateDbContext();

            var tag = await db.Tags.FindAsync(tagId);
            if (tag is null)
                return Result<Tag>.Failure($"Tag not found: {tagId}");

            // Null clears the colour; the value is stored without any format check.
            tag.Color = newColor;
            await db.SaveChangesAsync();
            return Result<Tag>.Success(tag);
        }

        public async Task<Result<Tag>> UpdateTagCategoryAsync(int tagId, TagCategory newCategory)
        {
            await using var db = _dbFactory.CreateDbContext();

            var tag = await db.Tags.FindAsync(tagId);
            if (tag is null)
                return Result<Tag>.Failure($"Tag not found: {tagId}");

            tag.Category = newCategory;
            await db.SaveChangesAsync();
            return Result<Tag>.Success(tag);
        }

        public async Task<Result<int>> MergeTagsAsync(int targetTagId, IEnumerable<int> sourceTagIds)
        {
            await using var db = _dbFactory.CreateDbContext();

            var target = await db.Tags.FindAsync(targetTagId);
            if (target is null)
                return Result<int>.Failure($"Target tag not found: {targetTagId}");

            int merged = 0;
            // AnyAsync below sees only saved rows, not links added earlier in this loop. This set
            // stops two sources on the same asset from both adding a target link: if sources 3 and
            // 4 both tag asset 10 and target 9 does not, only the first adds (10,9).
            var addedAssetIds = new HashSet<int>();
            foreach (var sourceId in sourceTagIds)
            {
                if (sourceId == targetTagId) continue;

                // Move AssetTag links from source to target (skip duplicates)
                var sourceLinks = await db.AssetTags.Where(at => at.TagId == sourceId).ToListAsync();
                foreach (var link in sourceLinks)
                {
                    var alreadyHasTarget = await db.AssetTags
                        .AnyAsync(at => at.AssetId == link.AssetId && at.TagId == targetTagId);
                    if (!alreadyHasTarget && addedAssetIds.Add(link.AssetId))
                    {
                        db.AssetTags.Add(new AssetTag
                        {
                            AssetId = link.AssetId,
                            TagId = targetTagId,
                            Source = link.Source,
                            Confidence = link.Confidence,
                            IsConfirmedByUser = link.IsConfirmedByUser,
                        });
                    }
                }

                // Every source link is removed, whether or not it was copied to the target.
                db.AssetTags.RemoveRange(sourceLinks);

                var sourceTag = await db.Tags.FindAsync(sourceId);
                if (sourceTag is not null) db.Tags.Remove(sourceTag);

                // The count goes up for each id other than the target, even when no source tag
                // with that id was found.
                merged++;
            }

            // All moves and removals for every source are committed in one save.
            await db.SaveChangesAsync();
            return Result<int>.Success(merged);
        }

        public async Task<List<Asset>> GetAllAssetsAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            // The whole asset table is loaded, ordered by id.
            return await db.Assets.OrderBy(a => a.Id).ToListAsync();
        }

        public async Task<Result<bool>> DeleteAssetAsync(int assetId, bool deleteFileFromDisk = false)
        {
            await using var db = _dbFactory.CreateDbContext();
            // The join rows are loaded with the asset so they can be removed with it.
            var asset = await db.Assets
                .Include(a => a.AssetTags)
                .Include(a => a.CollectionAssets)
                .FirstOrDefaultAsync(a => a.Id == assetId);

            if (asset is null)
                return Result<bool>.Failure($"Asset not found: {assetId}");

            // Remove join records first
            db.AssetTags.RemoveRange(asset.AssetTags);
            db.CollectionAssets.RemoveRange(asset.CollectionAssets);

            // Delete thumbnail from disk if it exists
            if (!string.IsNullOrEmpty(asset.ThumbnailPath))
            {
                // File errors are swallowed, so a locked or missing thumbnail does not stop the
                // database delete.
                try { if (File.Exists(asset.ThumbnailPath)) File.Delete(asset.ThumbnailPath); }
                catch { }
            }

            // Optionally delete the source file
            if (deleteFileFromDisk)
            {
                try { if (File.Exists(asset.FilePath)) File.Delete(asset.FilePath); }
                catch { }
            }

            db.Assets.Remove(asset);
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }

        private async Task<Result<int>> DeleteAssetsTrackedAsync(IEnumerable<int> assetIds, bool deleteFilesFromDisk = false)
        {
            // Duplicate ids are kept but do no harm, since they only feed a Contains filter.
            var ids = assetIds.ToList();
            if (ids.Count == 0) return Result<int>.Success(0);

            // The work, including the synchronous file deletes, runs on a thread-pool thread.
            return await Task.Run(async () =>
            {
                await using var db = _dbFactory.CreateDbContext();
                var assets = await db.Assets
                    .Where(a => ids.Contains(a.Id))
                    .Include(a => a.AssetTags)
                    .Include(a => a.CollectionAssets)
                    .ToListAsync();

                // Ids that match no asset are ignored; when none match, nothing is changed and 0
                // is returned.
                if (assets.Count == 0) return Result<int>.Success(0);

                foreach (var asset in assets)
                {
                    db.AssetTags.RemoveRange(asset.AssetTags);
                    db.CollectionAssets.RemoveRange(asset.CollectionAssets);

                    if (!string.IsNullOrEmpty(asset.ThumbnailPath))
                        try { if (File.Exists(asset.ThumbnailPath)) File.Delete(asset.ThumbnailPath); }
                        catch { }

                    if (deleteFilesFromDisk)
                        try { if (File.Exists(asset.FilePath)) File.Delete(asset.FilePath); }
                        catch { }
                }

                db.Assets.RemoveRange(assets);

                // Purge tags that have no remaining asset links and are not already CC0
                var orphanedTags = await db.Tags
                    .Where(t => !t.AssetTags.Any(at => !ids.Contains(at.AssetId)))
                    .Where(t => t.Category != TagCategory.Cc0)
                    .ToListAsync();
                // The remaining links of the orphaned tags are removed in the same save as the
                // tags themselves.
                db.AssetTags.RemoveRange(db.AssetTags.Where(at => orphanedTags.Select(t => t.Id).Contains(at.TagId)));
                db.Tags.RemoveRange(orphanedTags);

                await db.SaveChangesAsync();
                // The count is the number of assets found and removed, not the number of ids
                // passed in.
                return Result<int>.Success(assets.Count);
            });
        }

        public async Task<Result<int>> ClearAiTagsAsync(IEnumerable<int> assetIds)
        {
            var ids = assetIds.ToList();
            // An empty id list matches no link, so the call saves nothing and returns 0.
            await using var db = _dbFactory.CreateDbContext();
            // Every link whose source is not Manual is removed, so "AI" here means any non-manual
            // source. Links the user confirmed stay: re-tag runs must not undo an approval.
            var aiTags = await db.AssetTags
                .Where(at => ids.Contains(at.AssetId) && at.Source != TagSource.Manual && !at.IsConfirmedByUser)
                .ToListAsync();
            db.AssetTags.RemoveRange(aiTags);
            await db.SaveChangesAsync();
            return Result<int>.Success(aiTags.Count);
        }
    }
}
