/*
 * Library maintenance against an EF Core database: cleaning up tags, counting placements, building
 * library statistics, managing collections and their asset links, and moving assets between
 * groups. Every public method opens its own context from _dbFactory, does its reads and writes on
 * it, and disposes it in a finally block, so no tracked entity or context is shared between calls.
 * Writes are saved with SaveChangesAsync before returning, and the grouping methods then hand the
 * group ids that assets left to PurgeEmptyGroupsAsync on that same context. Expected refusals come
 * back as Result failures rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

public partial class LibraryService : ILibraryService
{
    /// <summary>
    /// Deletes every tag that no asset is linked to and returns how many went; with none found it
    /// returns 0 without calling SaveChangesAsync.
    /// </summary>
    public async Task<Result<int>> DeleteEmptyTagsAsync()
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            var emptyTags = await db.Tags.Where(t => !t.AssetTags.Any()).ToListAsync();
            if (emptyTags.Count == 0) return Result<int>.Success(0);
            db.Tags.RemoveRange(emptyTags);
            await db.SaveChangesAsync();
            return Result<int>.Success(emptyTags.Count);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task IncrementTimesPlacedAsync(IEnumerable<int> assetIds)
    {
        // The input is materialised once so it can be counted and then used inside the query.
        var ids = assetIds.ToList();
        // An empty list returns before any context is created.
        if (ids.Count == 0) return;

        var db = _dbFactory.CreateDbContext();
        try
        {
            // Each matching row is loaded once, so a repeated id still adds only one: [4, 4]
            // raises asset 4's TimesPlaced by 1. Ids with no asset are skipped without error.
            var assets = await db.Assets.Where(a => ids.Contains(a.Id)).ToListAsync();
            foreach (var a in assets)
                a.TimesPlaced++;
            await db.SaveChangesAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds the full statistics object from in-memory projections of all assets, then folds in
    /// the figures from GetStatsAsync and GetMediaStatsAsync.
    /// </summary>
    public async Task<LibraryStats> GetLibraryStatsAsync()
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            // Collects the ids of all groups that have at least one asset, so their members can be
            // loaded for duplicate counting.
            var groupIds = await db.Assets.Where(a => a.GroupId != null).Select(a => a.GroupId!.Value).Distinct().ToListAsync();
            // With no grouped assets, the second query is skipped and the duplicate count works
            // out to 0.
            var groupMembers = groupIds.Count == 0
                ? new List<Asset>()
                : await db.Assets.Where(a => a.GroupId != null && groupIds.Contains(a.GroupId.Value)).ToListAsync();
            // Maps each group id to the number of distinct content hashes among its members.
            var hashCounts = groupMembers
                .GroupBy(m => m.GroupId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(m => m.ContentHash).Distinct().Count());

            // One untracked projection carries every field the aggregates below need, including
            // each asset's tag names and its tag names that have a confidence.
            var assets = await db.Assets.AsNoTracking()
                .Select(a => new
                {
                    a.Width,
                    a.Height,
                    a.TimesPlaced,
                    a.PackFractionHint,
                    a.FileSize,
                    a.DateAdded,
                    a.SourceUrl,
                    a.SourceMovPath,
                    a.IsVariant,
                    a.GroupId,
                    a.ContentHash,
                    Tags = a.AssetTags.Select(at => at.Tag.Name).ToList(),
                    TagConfidences = a.AssetTags
                        .Where(at => at.Confidence != null)
                        .Select(at => new { TagValue = at.Tag.Name, Confidence = (float?)at.Confidence })
                        .ToList()
                })
                .ToListAsync();

            // A confidence-based count includes a tag only when its confidence is at least 0.7; a
            // null confidence is read as 0 and so is never counted.
            const double confidentThreshold = 0.7;

            var stats = new LibraryStats
            {
                TotalAssets = assets.Count,
                TotalSize = assets.Sum(a => a.FileSize),
                TotalPins = assets.Count(a => a.SourceUrl != null),
                NeverPlacedCount = assets.Count(a => a.TimesPlaced == 0),
                NeedsIndexingCount = await db.Assets.CountAsync(a => a.AssetState == AssetState.NeedsIndexing),
                DuplicateCount = groupMembers.Count - hashCounts.Values.Sum(),
                SourceCounts = assets
                    .Where(a => a.SourceUrl != null)
                    .GroupBy(a => a.SourceUrl!)
                    .Select(g =>
                    {
                        // Exact URLs are first counted, then keyed by the host SourceHost returns,
                        // or by the full URL when it returns null.
                        var sourceKey = PelveNor.Core.Helpers.SourceUrlNormalizer.SourceHost(g.Key) ?? g.Key;
                        return new { Key = sourceKey, Url = g.Key, Count = g.Count() };
                    })
                    .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Source: (string?)g.OrderByDescending(x => x.Count).First().Url, Count: g.Sum(x => x.Count)))
                    .OrderByDescending(x => x.Count)
                    .Take(5)
                    .ToList(),
                TagCounts = assets
                    .SelectMany(a => a.Tags)
                    .GroupBy(t => t)
                    .Select(g => (Tag: g.Key, Count: g.Count()))
                    .OrderByDescending(x => x.Count)
                    .Take(10)
                    .ToList(),
                FormatBreakdown = assets
                    .SelectMany(a => a.Tags.Where(t => t.StartsWith("format:")))
                    .GroupBy(t => t)
                    .Select(g => (Format: TagNaming.Display(g.Key), Count: g.Count()))
                    .OrderByDescending(x => x.Count)
                    .ToList(),
                OrientationBreakdown = assets
                    .Select(a => a.Tags.Contains("aspect:horizontal") ? "Horizontal"
                               : a.Tags.Contains("aspect:vertical") ? "Vertical"
                               : "Square")
                    .GroupBy(o => o)
                    .Select(g => (Orientation: g.Key, Count: g.Count()))
                    .OrderByDescending(x => x.Count)
                    .ToList(),
                ColorCounts = assets
                    .SelectMany(a => a.TagConfidences
                        .Where(tc => tc.TagValue.StartsWith("color:") && (tc.Confidence ?? 0) >= confidentThreshold)
                        .Select(tc => tc.TagValue))
                    .GroupBy(t => t)
                    .OrderByDescending(g => g.Count())
                    .ToDictionary(g => g.Key, g => g.Count()),
                IsPhotoCount = assets.Count(a => a.TagConfidences.Any(tc => tc.TagValue == "is:photo" && (tc.Confidence ?? 0) >= confidentThreshold)),
                IsAiCount = assets.Count(a => a.TagConfidences.Any(tc => tc.TagValue == "is:ai" && (tc.Confidence ?? 0) >= confidentThreshold)),
                IsTextCount = assets.Count(a => a.TagConfidences.Any(tc => tc.TagValue == "is:text" && (tc.Confidence ?? 0) >= confidentThreshold)),
                IsGradientCount = assets.Count(a => a.TagConfidences.Any(tc => tc.TagValue == "is:gradient" && (tc.Confidence ?? 0) >= confidentThreshold)),
                SubjectCounts = assets
                    .SelectMany(a => a.TagConfidences.Where(tc => tc.TagValue.StartsWith("subject:") && (tc.Confidence ?? 0) >= confidentThreshold).Select(tc => tc.TagValue))
                    .GroupBy(t => t)
                    .OrderByDescending(g => g.Count())
                    .Select(g => (Subject: TagNaming.Display(g.Key), Count: g.Count()))
                    .ToList(),
                StyleCounts = assets
                    .SelectMany(a => a.TagConfidences.Where(tc => tc.TagValue.StartsWith("style:") && (tc.Confidence ?? 0) >= confidentThreshold).Select(tc => tc.TagValue))
                    .GroupBy(t => t)
                    .OrderByDescending(g => g.Count())
                    .Select(g => (Style: TagNaming.Display(g.Key), Count: g.Count()))
                    .ToList()
            };
            // The totals and distributions (GetStatsAsync) and the media breakdown of the
            // folder-collection scan belong on the same figures.
            stats.Merge(await GetStatsAsync(), await GetMediaStatsAsync());
            return stats;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Maps a hue in degrees to a color bucket. Red covers 345 and above and below 15, so it wraps
    /// around zero. Example: 200 falls past the 195 check and returns "Blue". 30 returns "Orange".
    /// </summary>
    private static string? HueToColorName(int hue)
    {
        if (hue >= 345 || hue < 15) return "Red";
        if (hue < 45) return "Orange";
        if (hue < 75) return "Yellow";
        if (hue < 165) return "Green";
        if (hue < 195) return "Cyan";
        if (hue < 255) return "Blue";
        if (hue < 285) return "Purple";
        if (hue < 345) return "Pink";
        return null;
    }

    /// <summary>
    /// Returns all collections with their asset links loaded, ordered by SortOrder and then by name
    /// for collections that share a sort value.
    /// </summary>
    public async Task<List<Collection>> GetAllCollectionsAsync()
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            return await db.Collections.Include(c => c.CollectionAssets)
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Uses the same query and order as GetAllCollectionsAsync and pairs each collection with its
    /// loaded link count. Every link row is read to get the counts.
    /// </summary>
    public async Task<List<(Collection collection, int count)>> GetAllCollectionsWithCountsAsync()
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            var collections = await db.Collections.Include(c => c.CollectionAssets)
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();
            return collections.Select(c => (c, c.CollectionAssets.Count)).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<Collection>> CreateCollectionAsync(string name, string? description = null)
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            // The name is compared exactly as given, neither trimmed nor checked for emptiness, so
            // a duplicate is refused only on an exact match in the database.
            if (await db.Collections.FirstOrDefaultAsync(c => c.Name == name) != null)
                return Result<Collection>.Failure("Library already exists: " + name);
            var collection = new Collection { Name = name, Description = description };
            db.Collections.Add(collection);
            // Saving assigns the new collection's key before it is returned.
            await db.SaveChangesAsync();
            return Result<Collection>.Success(collection);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<bool>> DeleteCollectionAsync(int collectionId)
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            var collection = await db.Collections.FindAsync(collectionId);
            if (collection == null) return Result<bool>.Failure($"Library not found: {collectionId}");
            // The link rows are removed explicitly in the same save as the collection, so both go
            // together.
            var links = await db.CollectionAssets.Where(ca => ca.CollectionId == collectionId).ToListAsync();
            db.CollectionAssets.RemoveRange(links);
            db.Collections.Remove(collection);
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<Collection>> RenameCollectionAsync(int collectionId, string newName)
    {
        // The name is trimmed before every check, so "  Trips " is stored as "Trips", and a blank
        // name is refused before any database access.
        var trimmed = newName.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return Result<Collection>.Failure("Library name cannot be empty.");

        var db = _dbFactory.CreateDbContext();
        try
        {
            var collection = await db.Collections.FindAsync(collectionId);
            if (collection == null) return Result<Collection>.Failure($"Library not found: {collectionId}");
            // Renaming to the current name succeeds without a save.
            if (collection.Name == trimmed) return Result<Collection>.Success(collection);
            // The uniqueness check leaves out the collection itself, so only another collection
            // holding the name causes a refusal.
            if (await db.Collections.AnyAsync(c => c.Id != collectionId && c.Name == trimmed))
                return Result<Collection>.Failure("Library already exists: " + trimmed);
            collection.Name = trimmed;
            await db.SaveChangesAsync();
            return Result<Collection>.Success(collection);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<Collection>> UpdateCollectionDescriptionAsync(int collectionId, string? description)
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            var collection = await db.Collections.FindAsync(collectionId);
            if (collection == null) return Result<Collection>.Failure($"Library not found: {collectionId}");
            // Null or whitespace-only text clears the description to null; anything else is stored
            // trimmed.
            collection.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
            await db.SaveChangesAsync();
            return Result<Collection>.Success(collection);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Moves every asset link from the source collections into the target, then deletes the
    /// sources. It returns how many source collections were found and deleted.
    /// </summary>
    public async Task<Result<int>> MergeCollectionsAsync(int targetCollectionId, IEnumerable<int> sourceCollectionIds)
    {
        // The target is filtered out of the sources, and repeats are removed, so merging a
        // collection into itself is a no-op that returns 0.
        var sourceIds = sourceCollectionIds.Where(id => id != targetCollectionId).Distinct().ToList();
        if (sourceIds.Count == 0)
            return Result<int>.Success(0);

        var db = _dbFactory.CreateDbContext();
        try
        {
            var target = await db.Collections.FindAsync(targetCollectionId);
            if (target == null)
                return Result<int>.Failure($"Target library not found: {targetCollectionId}");

            var targetAssetIds = await db.CollectionAssets
                .Where(ca => ca.CollectionId == targetCollectionId)
                .Select(ca => ca.AssetId)
                .ToListAsync();

            // This set grows as links are moved in, so an asset found in two sources is moved only
            // once.
            var targetAssetIdSet = targetAssetIds.ToHashSet();
            var sourceAssetRows = await db.CollectionAssets
                .Where(ca => sourceIds.Contains(ca.CollectionId))
                .ToListAsync();

            var duplicatesToRemove = new List<CollectionAsset>();
            foreach (var row in sourceAssetRows)
            {
                // Example: target holds {1}, source A holds {1, 2}, source B holds {2, 3}. A's 1
                // is dropped, A's 2 moves, B's 2 is then dropped as a duplicate, and B's 3 moves.
                if (targetAssetIdSet.Contains(row.AssetId))
                {
                    duplicatesToRemove.Add(row);
                }
                else
                {
                    // CollectionId is part of the link's key, so the link is replaced, not edited.
                    db.CollectionAssets.Remove(row);
                    // The new link keeps the source row's Order value.
                    db.CollectionAssets.Add(new CollectionAsset { CollectionId = targetCollectionId, AssetId = row.AssetId, Order = row.Order });
                    targetAssetIdSet.Add(row.AssetId);
                }
            }

            if (duplicatesToRemove.Count > 0)
            {
                db.CollectionAssets.RemoveRange(duplicatesToRemove);
            }

            // Source ids with no collection row are simply absent here and are not counted in the
            // result.
            var sources = await db.Collections.Where(c => sourceIds.Contains(c.Id)).ToListAsync();
            db.Collections.RemoveRange(sources);
            // The link changes and the collection deletions go through in one save.
            await db.SaveChangesAsync();
            return Result<int>.Success(sources.Count);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Sets each collection's SortOrder to its index in the given list.
    /// </summary>
    public async Task<Result<bool>> UpdateCollectionOrderAsync(IReadOnlyList<int> orderedCollectionIds)
    {
        if (orderedCollectionIds.Count == 0)
            return Result<bool>.Success(true);

        var db = _dbFactory.CreateDbContext();
        try
        {
            var idSet = orderedCollectionIds.ToHashSet();
            var collections = await db.Collections.Where(c => idSet.Contains(c.Id)).ToListAsync();
            // Ids with no collection are skipped, but they still use up their index, so gaps in
            // SortOrder are possible.
            var byId = collections.ToDictionary(c => c.Id);
            for (var i = 0; i < orderedCollectionIds.Count; i++)
            {
                // An id listed twice ends up with its last index: [5, 7, 5] gives 5 the value 2
                // and 7 the value 1.
                if (byId.TryGetValue(orderedCollectionIds[i], out var collection))
                    collection.SortOrder = i;
            }
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Adding an existing link succeeds without a write. Only the link is looked up; neither the
    /// asset nor the collection is loaded. The new link gets no Order value.
    /// </summary>
    public async Task<Result<bool>> AddAssetToCollectionAsync(int assetId, int collectionId)
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            var exists = await db.CollectionAssets.AnyAsync(ca => ca.AssetId == assetId && ca.CollectionId == collectionId);
            if (exists) return Result<bool>.Success(true);
            db.CollectionAssets.Add(new CollectionAsset { AssetId = assetId, CollectionId = collectionId });
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<bool>> RemoveAssetFromCollectionAsync(int assetId, int collectionId)
    {
        var db = _dbFactory.CreateDbContext();
        try
        {
            var link = await db.CollectionAssets.FirstOrDefaultAsync(ca => ca.AssetId == assetId && ca.CollectionId == collectionId);
            // Unlike adding, removing a missing link is reported as a failure.
            if (link == null) return Result<bool>.Failure("Asset not in this library.");
            db.CollectionAssets.Remove(link);
            await db.SaveChangesAsync();
            return Result<bool>.Success(true);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Links every asset to every collection and returns the number of links created. Example: 2
    /// assets and 3 collections give 6 pairs, minus any pairs that already exist.
    /// </summary>
    public async Task<Result<int>> AddAssetsToCollectionsAsync(IEnumerable<int> assetIds, IEnumerable<int> collectionIds)
    {
        var assetList = assetIds.Distinct().ToList();
        var colList = collectionIds.Distinct().ToList();
        if (assetList.Count == 0 || colList.Count == 0)
            return Result<int>.Success(0);

        var db = _dbFactory.CreateDbContext();
        try
        {
            // One query fetches the existing pairs within the requested sets, so the new pairs can
            // be found in memory.
            var existing = await db.CollectionAssets
                .Where(ca => assetList.Contains(ca.AssetId) && colList.Contains(ca.CollectionId))
                .Select(ca => new { ca.AssetId, ca.CollectionId })
                .ToListAsync();

            var existingSet = existing.Select(e => (e.AssetId, e.CollectionId)).ToHashSet();
            var links = new List<CollectionAsset>();
            foreach (var aid in assetList)
                foreach (var cid in colList)
                    if (!existingSet.Contains((aid, cid)))
                        links.Add(new CollectionAsset { AssetId = aid, CollectionId = cid });

            if (links.Count == 0)
                return Result<int>.Success(0);

            await db.CollectionAssets.AddRangeAsync(links);
            await db.SaveChangesAsync();
            return Result<int>.Success(links.Count);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<int>> RemoveAssetsFromCollectionsAsync(IEnumerable<int> assetIds, IEnumerable<int> collectionIds)
    {
        var assetList = assetIds.Distinct().ToList();
        var colList = collectionIds.Distinct().ToList();
        if (assetList.Count == 0 || colList.Count == 0)
            return Result<int>.Success(0);

        var db = _dbFactory.CreateDbContext();
        try
        {
            // Removes every existing pair within the two sets and returns how many were deleted;
            // pairs with no link are ignored.
            var links = await db.CollectionAssets
                .Where(ca => assetList.Contains(ca.AssetId) && colList.Contains(ca.CollectionId))
                .ToListAsync();
            if (links.Count == 0) return Result<int>.Success(0);
            db.CollectionAssets.RemoveRange(links);
            await db.SaveChangesAsync();
            return Result<int>.Success(links.Count);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Result<AssetGroup>> CreateGroupAsync(string name, IEnumerable<int> assetIds)
    {
        // A group needs a name; an empty one is refused before any lookup.
        if (string.IsNullOrWhiteSpace(name))
            return Result<AssetGroup>.Failure("Group name cannot be empty.");

        // Repeated ids are collapsed. Ids with no matching asset are dropped silently, and the
        // call fails only when none match.
        var ids = assetIds.Distinct().ToList();
        if (ids.Count == 0)
            return Result<AssetGroup>.Failure("No assets selected.");

        var db = _dbFactory.CreateDbContext();
        try
        {
            var assets = await db.Assets.Where(a => ids.Contains(a.Id)).ToListAsync();
            if (assets.Count == 0)
                return Result<AssetGroup>.Failure("No valid assets found.");

            // One MOV-frame asset in the selection makes the whole request fail before anything is
            // written.
            if (assets.Any(a => a.SourceMovPath != null))
                return Result<AssetGroup>.Failure("MOV-frame imports can't be grouped — they're already organized under their source .mov.");

            var previousGroupIds = assets.Select(a => a.GroupId).Where(g => g != null).Select(g => g!.Value).Distinct().ToList();
            var group = new AssetGroup { Name = name.Trim() };
            db.AssetGroups.Add(group);
            // This first save assigns group.Id, which the assignment loop below needs.
            await db.SaveChangesAsync();

            foreach (var a in assets)
                a.GroupId = group.Id;
            await db.SaveChangesAsync();

            // Old groups are collected before the reassignment because GroupId is overwritten
            // above.
            await PurgeEmptyGroupsAsync(db, previousGroupIds);
            return Result<AssetGroup>.Success(group);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Moves the given assets into an existing group and returns how many actually changed group.
    /// </summary>
    public async Task<Result<int>> AddAssetsToGroupAsync(int groupId, IEnumerable<int> assetIds)
    {
        var ids = assetIds.Distinct().ToList();
        if (ids.Count == 0)
            return Result<int>.Success(0);

        var db = _dbFactory.CreateDbContext();
        try
        {
            var group = await db.AssetGroups.FindAsync(groupId);
            if (group == null)
                return Result<int>.Failure($"Group not found: {groupId}");

            // MOV groups are sealed: they only ever hold frames extracted from their source .mov.
            if (!string.IsNullOrEmpty(group.SourceMovPath))
                return Result<int>.Failure("MOV groups are sealed — they only contain frames extracted from their source .mov.");

            // One MOV-frame asset in the request fails it without moving any asset.
            var hasMovFrame = await db.Assets.AnyAsync(a => ids.Contains(a.Id) && a.SourceMovPath != null);
            if (hasMovFrame)
                return Result<int>.Failure("MOV-frame assets can't be moved into another group.");

            // Assets already in the target group are not loaded, so they are left out of the
            // returned count. Ids with no asset are ignored.
            var movers = await db.Assets.Where(a => ids.Contains(a.Id) && a.GroupId != groupId).ToListAsync();
            // The groups the movers are leaving are recorded before GroupId is overwritten, then
            // passed to PurgeEmptyGroupsAsync after the save.
            var previousParents = movers.Where(a => a.GroupId != null).Select(a => a.GroupId!.Value).Distinct().ToList();
            foreach (var a in movers)
                a.GroupId = groupId;
            await db.SaveChangesAsync();

            await PurgeEmptyGroupsAsync(db, previousParents);
            return Result<int>.Success(movers.Count);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Takes the given assets out of whatever group they are in and returns how many were
    /// ungrouped.
    /// </summary>
    public async Task<Result<int>> RemoveAssetsFromGroupAsync(IEnumerable<int> assetIds)
    {
        var ids = assetIds.Distinct().ToList();
        if (ids.Count == 0)
            return Result<int>.Success(0);

        var db = _dbFactory.CreateDbContext();
        try
        {
            // One MOV-frame asset in the request fails the whole call.
            var hasMovFrame = await db.Assets.AnyAsync(a => ids.Contains(a.Id) && a.SourceMovPath != null);
            if (hasMovFrame)
                return Result<int>.Failure("MOV-frame assets can't be removed from their group.");

            // Assets with no group, or ids with no asset, are skipped; with none left the call
            // returns 0 and writes nothing.
            var members = await db.Assets.Where(a => ids.Contains(a.Id) && a.GroupId != null).ToListAsync();
            if (members.Count == 0)
                return Result<int>.Success(0);

            // The former group ids are recorded before GroupId is cleared, then passed to
            // PurgeEmptyGroupsAsync after the save.
            var previousParents = members.Select(a => a.GroupId!.Value).Distinct().ToList();
            foreach (var a in members)
                a.GroupId = null;
            await db.SaveChangesAsync();

            await PurgeEmptyGroupsAsync(db, previousParents);
            return Result<int>.Success(members.Count);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
