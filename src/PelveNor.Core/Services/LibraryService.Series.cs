using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services
{
    public partial class LibraryService : ILibraryService
    {
        /// <summary>
        /// Cross-joins the given asset IDs × tag IDs, and inserts only the combinations that don't already exist.
        /// </summary>
        public async Task<Result<int>> AddTagsToAssetsAsync(IEnumerable<int> assetIds, IEnumerable<int> tagIds)
        {
            var assetList = assetIds.Distinct().ToList();
            var tagList   = tagIds.Distinct().ToList();
            // Empty input on either side yields zero pairs, so the database is never opened.
            if (assetList.Count == 0 || tagList.Count == 0) return Result<int>.Success(0);

            await using var db = _dbFactory.CreateDbContext();

            var existing = await db.AssetTags
                .Where(at => assetList.Contains(at.AssetId) && tagList.Contains(at.TagId))
                .Select(at => new { at.AssetId, at.TagId })
                .ToListAsync();
            // Tuple keys compare by value, so each existing (asset, tag) pair is found in O(1)
            // while building the cross product.
            var existingSet = existing.Select(x => (x.AssetId, x.TagId)).ToHashSet();

            var toAdd = new List<AssetTag>();
            foreach (var aid in assetList)
                foreach (var tid in tagList)
                    if (!existingSet.Contains((aid, tid)))
                        toAdd.Add(new AssetTag { AssetId = aid, TagId = tid });

            // Nothing new to insert means no save is issued; the count returned is always the
            // number of rows actually added.
            if (toAdd.Count == 0) return Result<int>.Success(0);

            db.AssetTags.AddRange(toAdd);
            await db.SaveChangesAsync();
            return Result<int>.Success(toAdd.Count);
        }

        private async Task<Result<AssetGroup>> CreateNamedGroupAsync(string name, IEnumerable<int> assetIds)
        {
            var trimmed = name.Trim();
            if (string.IsNullOrEmpty(trimmed)) return Result<AssetGroup>.Failure("Group name cannot be empty.");

            var ids = assetIds.Distinct().ToList();
            if (ids.Count == 0) return Result<AssetGroup>.Failure("A group must have at least one asset.");

            await using var db = _dbFactory.CreateDbContext();
            // The whole request is refused if any selected asset came from a video, so no partial
            // regrouping happens.
            if (await db.Assets.AnyAsync(a => ids.Contains(a.Id) && a.SourceMovPath != null))
                return Result<AssetGroup>.Failure("MOV-frame assets can't be moved into another group.");

            // Ids of assets that no longer exist leave no member, and a group needs one.
            var memberAssets = await db.Assets.Where(a => ids.Contains(a.Id)).ToListAsync();
            if (memberAssets.Count == 0) return Result<AssetGroup>.Failure("A group must have at least one asset.");

            var group = new AssetGroup { Name = trimmed };
            db.AssetGroups.Add(group);
            // Saved first so the database assigns group.Id before members are pointed at it.
            await db.SaveChangesAsync();

            // Old group IDs are captured before reassignment; afterwards every member holds the
            // new ID and the old ones would be lost.
            var previousGroups = memberAssets.Where(a => a.GroupId.HasValue).Select(a => a.GroupId!.Value).Distinct().ToList();
            foreach (var a in memberAssets) a.GroupId = group.Id;
            await db.SaveChangesAsync();

            // Runs after the second save so groups left without members are seen as empty.
            await PurgeEmptyGroupsAsync(db, previousGroups);
            return Result<AssetGroup>.Success(group);
        }

        /// <summary>
        /// Find standalone assets whose filename "stem" is identical; only stems shared by
        /// at least two assets are returned, largest groups first.
        /// </summary>
        public async Task<List<DetectedSeries>> FindSeriesCandidatesAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            var standalone = await db.Assets.AsNoTracking()
                .Where(a => a.GroupId == null)
                .Select(a => new { a.Id, a.FileName, a.FilePath })
                .ToListAsync();

            // Assets whose stem is null are dropped; ties in size are ordered by stem, so results
            // are deterministic.
            // A run lives in one folder: the same stem in two folders makes two series.
            var groups = standalone
                .Select(r => new { r.Id, Stem = ExtractStem(r.FileName), Folder = Path.GetDirectoryName(r.FilePath) })
                .Where(x => x.Stem != null)
                .GroupBy(x => (Stem: x.Stem!, x.Folder))
                .Where(g => g.Count() >= 2)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key);

            return groups.Select(g => new DetectedSeries(g.Key.Stem, g.Select(x => x.Id).ToList())).ToList();
        }
    }
}
