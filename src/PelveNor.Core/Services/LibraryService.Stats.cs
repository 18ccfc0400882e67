/*
 * Gathers library-wide statistics through one short-lived database context that is created and
 * disposed on each call. Totals, top-ten lists and grouped counts are separate database queries,
 * while hue buckets are tallied in memory from loaded hue values through HueToColorName. Every
 * result is packed into a single LibraryStats value.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

public partial class LibraryService : ILibraryService
{
    public async Task<LibraryStats> GetStatsAsync()
    {
        await using var db = _dbFactory.CreateDbContext();

        var totalAssets = await db.Assets.CountAsync();
        var totalTags = await db.Tags.CountAsync();
        var totalCollections = await db.Collections.CountAsync();
        var totalWatchedFolders = await db.WatchedFolders.CountAsync();

        // Ranks tags by how many asset links they have and keeps the ten largest, with their link
        // counts.
        var topTagsList = await db.Tags
            .Include(t => t.AssetTags)
            .OrderByDescending(t => t.AssetTags.Count)
            .Take(10)
            .Select(t => new { t.Name, Count = t.AssetTags.Count })
            .ToListAsync();
        var topTags = topTagsList.Select(t => (t.Name, t.Count)).ToList();

        // Only assets placed at least once can appear, so this list may hold fewer than ten
        // entries.
        var topMostUsedList = await db.Assets
            .Where(a => a.TimesPlaced > 0)
            .OrderByDescending(a => a.TimesPlaced)
            .Take(10)
            .Select(a => new { a.FileName, a.FilePath, a.TimesPlaced })
            .ToListAsync();
        var topMostUsed = topMostUsedList.Select(m => (m.FileName, m.FilePath, m.TimesPlaced)).ToList();

        // Loads just the hue and brightness columns, and only for assets with at least one hue
        // set.
        var assetsWithColors = await db.Assets
            .Where(a => a.DominantHue != null || a.DominantHue2 != null || a.DominantHue3 != null)
            .Select(a => new
            {
                a.DominantHue,
                a.DominantHue2,
                a.DominantHue3,
                a.AvgBrightness,
            })
            .ToListAsync();

        var colorDistribution = new Dictionary<string, int>
        {
            ["Red"] = 0,
            ["Orange"] = 0,
            ["Yellow"] = 0,
            ["Green"] = 0,
            ["Cyan"] = 0,
            ["Blue"] = 0,
            ["Purple"] = 0,
            ["Pink"] = 0,
            ["Gray"] = 0,
            ["Dark"] = 0,
            ["Light"] = 0
        };

        // Gray comes from assets with no hue at all, not from the hue loop below.
        colorDistribution["Gray"] = await db.Assets
            .CountAsync(a => a.DominantHue == null && a.DominantHue2 == null && a.DominantHue3 == null);

        // Dark and Light are brightness bands counted apart from hue, so one asset can add to a
        // hue bucket and to Dark. A brightness of 0 is left out, 0.25 counts as Dark and 0.5
        // counts in neither.
        colorDistribution["Dark"] = await db.Assets
            .CountAsync(a => a.AvgBrightness > 0 && a.AvgBrightness <= 0.25f);

        colorDistribution["Light"] = await db.Assets
            .CountAsync(a => a.AvgBrightness >= 0.75f);

        foreach (var a in assetsWithColors)
        {
            // Each of up to three hues adds to a bucket, so an asset whose hues map to Red, Red
            // and Blue adds two to Red and one to Blue.
            foreach (var hue in new[] { a.DominantHue, a.DominantHue2, a.DominantHue3 })
            {
                if (hue == null) continue;
                var name = HueToColorName(hue.Value);
                if (name != null)
                    colorDistribution[name]++;
            }
        }

        var blendModeDistributionList = await db.Assets
            .GroupBy(a => a.SuggestedBlendMode)
            .Select(g => new { Mode = g.Key, Count = g.Count() })
            .ToListAsync();
        var blendModeDistribution = blendModeDistributionList.ToDictionary(b => b.Mode.ToString(), b => b.Count);

        // Indexed by rating 0 to 5. Ratings outside that range are dropped, and ratings no asset
        // has stay at zero.
        var ratingDistribution = new int[6];
        var ratingGroupsList = await db.Assets
            .GroupBy(a => a.Rating)
            .Select(g => new { Rating = g.Key, Count = g.Count() })
            .ToListAsync();
        
        foreach (var ratingGroup in ratingGroupsList)
        {
            if (ratingGroup.Rating >= 0 && ratingGroup.Rating <= 5)
            {
                ratingDistribution[ratingGroup.Rating] = ratingGroup.Count;
            }
        }

        var favoritedCount = await db.Assets.CountAsync(a => a.IsFavorited);
        // An asset counts as tagged when it has at least one tag link.
        var taggedCount = await db.Assets.CountAsync(a => a.AssetTags.Any());
        var inCollectionCount = await db.Assets.CountAsync(a => a.CollectionAssets.Any());

        var fileTypeDistributionList = await db.Assets
            .GroupBy(a => a.FileType)
            .Select(g => new { Type = g.Key, Count = g.Count() })
            .ToListAsync();
        var fileTypeDistribution = fileTypeDistributionList.ToDictionary(f => f.Type, f => f.Count);

        return new LibraryStats(
            totalAssets, totalTags, totalCollections, totalWatchedFolders,
            topTags, topMostUsed, colorDistribution,
            blendModeDistribution, ratingDistribution, favoritedCount,
            taggedCount, inCollectionCount, fileTypeDistribution);
    }
}
