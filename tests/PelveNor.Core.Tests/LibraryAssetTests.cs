/*
 * Drives the library service as the test environment builds it. Pictures are imported as PNGs,
 * then edits, tags, collections and groups are applied through its calls. The results are read
 * back through search, lookup and statistics. Each test builds its own environment, so ids and
 * counts start fresh. Returned ids are sorted before comparing. Calls that can fail return a
 * result whose IsSuccess is checked, including for the unknown id 9999.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>Search, asset edits, deletes and statistics through the library as the app wires it.</summary>
public class LibraryAssetTests
{
    [Fact]
    public async Task Every_search_filter_works_and_they_compose_with_and()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "alpha.png", "beta dust.png", "gamma.png");
        // ImportPngsAsync returns the assets keyed by file name.
        int a = assets["alpha.png"].Id, b = assets["beta dust.png"].Id, c = assets["gamma.png"].Id;
        // a ends up rated 5, favourited, at hue 10 and bright; b rated 2, at hue 200 and dark; c
        // rated 0, mid-bright and given no dominant hue. Each single filter below singles out one
        // of these differences.
        await lib.UpdateAssetAsync(a, BlendMode.Screen, rating: 5, notes: "Wedding set", isFavorited: true, dominantHue: 10, avgBrightness: 0.9f);
        await lib.UpdateAssetAsync(b, BlendMode.Multiply, rating: 2, dominantHue: 200, avgBrightness: 0.2f);
        await lib.UpdateAssetAsync(c, BlendMode.Normal, rating: 0, avgBrightness: 0.5f);
        var smoke = (await lib.CreateTagAsync("Smoke", TagCategory.Type)).Value!.Id;
        var warm = (await lib.CreateTagAsync("Warm", TagCategory.Mood)).Value!.Id;
        await lib.AddTagsToAssetsAsync([a], [smoke, warm]);
        await lib.AddTagToAssetAsync(b, smoke);
        var set = (await lib.CreateCollectionAsync("Set")).Value!.Id;
        var other = (await lib.CreateCollectionAsync("Other")).Value!.Id;
        // a is in Set, c is in Other, and b is in no collection.
        await lib.AddAssetToCollectionAsync(a, set);
        await lib.AddAssetToCollectionAsync(c, other);

        // Sorts the ids, so the comparisons don't depend on the order the search returns.
        async Task<int[]> Ids(Task<List<Asset>> search) => (await search).Select(x => x.Id).Order().ToArray();

        // The query matches notes regardless of case: "WEDDING" finds a's "Wedding set".
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(query: "WEDDING")));
        // It matches file names too: only b's name holds "dust".
        Assert.Equal([b], await Ids(lib.SearchAssetsAsync(query: "dust")));
        // With AND logic an asset needs both tags, which only a has; with OR, b joins through
        // Smoke alone.
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(tagIds: [smoke, warm], andLogic: true)));
        Assert.Equal(new[] { a, b }.Order(), await Ids(lib.SearchAssetsAsync(tagIds: [smoke, warm], andLogic: false)));
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(collectionIds: [set])));
        // Rating bounds are inclusive, and 1 to 4 leaves out a's 5 and c's 0.
        Assert.Equal([b], await Ids(lib.SearchAssetsAsync(minRating: 1, maxRating: 4)));
        Assert.Equal([b], await Ids(lib.SearchAssetsAsync(blendModeFilter: BlendMode.Multiply)));
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(isFavorited: true)));
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(minHue: 0, maxHue: 30)));
        // A minimum above the maximum wraps past 360: 350 to 20 covers 350–359 and 0–20, so hue 10
        // matches and 200 does not.
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(minHue: 350, maxHue: 20)));
        Assert.Equal([a], await Ids(lib.SearchAssetsAsync(minBrightness: 0.8f)));
        Assert.Equal([b], await Ids(lib.SearchAssetsAsync(maxBrightness: 0.3f)));
        // c is the only asset given no dominant hue, and the only one grayOnly returns.
        Assert.Equal([c], await Ids(lib.SearchAssetsAsync(grayOnly: true)));
        Assert.Equal([c], await Ids(lib.SearchAssetsAsync(untagged: true)));
        Assert.Equal([b], await Ids(lib.SearchAssetsAsync(noCollection: true)));
        // Composed: a tag that a and b carry, but only b is rated at most 3.
        Assert.Equal([b], await Ids(lib.SearchAssetsAsync(tagIds: [smoke], andLogic: false, maxRating: 3)));
        // The query alone finds a, but a is in Set, so adding noCollection leaves nothing.
        Assert.Empty(await lib.SearchAssetsAsync(query: "wedding", noCollection: true));
    }

    [Fact]
    public async Task Asset_edits_change_only_the_given_fields_and_placements_are_counted()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var id = (await env.ImportPngsAsync("pics", "flare.png"))["flare.png"].Id;

        // Arguments left out are left unchanged: the next call sets only the favourite flag and
        // keeps rating 4 and the notes.
        await lib.UpdateAssetAsync(id, rating: 4, notes: "keep");
        var updated = await lib.UpdateAssetAsync(id, isFavorited: true);
        await lib.IncrementTimesPlacedAsync([id]);
        // The unknown id 9999 does not stop the known one from being counted, so two calls give a
        // total of 2.
        await lib.IncrementTimesPlacedAsync([id, 9999]);

        Assert.True(updated.IsSuccess);
        var asset = (await lib.GetAssetByIdAsync(id)).Value!;
        // Neither call here sets Screen, so it comes from the import.
        Assert.Equal((4, "keep", true, BlendMode.Screen, 2), (asset.Rating, asset.Notes, asset.IsFavorited, asset.SuggestedBlendMode, asset.TimesPlaced));
        Assert.False((await lib.GetAssetByIdAsync(9999)).IsSuccess);
        Assert.False((await lib.UpdateAssetAsync(9999, rating: 1)).IsSuccess);
    }

    [Fact]
    public async Task Deletes_remove_rows_and_thumbnails_and_source_files_only_when_asked()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "one.png", "two.png", "three.png", "four.png");
        var one = assets["one.png"];
        var two = assets["two.png"];
        var three = assets["three.png"];
        var four = assets["four.png"];
        var onlyOnDeleted = (await lib.CreateTagAsync("Gone", TagCategory.Type)).Value!.Id;
        var cc0 = (await lib.CreateTagAsync("CC0", TagCategory.Cc0)).Value!.Id;
        var shared = (await lib.CreateTagAsync("Shared", TagCategory.Type)).Value!.Id;
        // Gone and CC0 sit only on two and three; Shared sits on three and four.
        await lib.AddTagsToAssetsAsync([two.Id, three.Id], [onlyOnDeleted, cc0]);
        await lib.AddTagsToAssetsAsync([three.Id, four.Id], [shared]);
        // The group pairs the two assets that the batch delete removes.
        var group = (await lib.CreateGroupAsync("Pair", [two.Id, three.Id])).Value!.Id;

        // Deleting without the disk flag drops the row and the thumbnail but leaves the source
        // file, as checked below.
        Assert.True((await lib.DeleteAssetAsync(one.Id)).IsSuccess);
        // 9999 matches no asset, so only two deletes are counted.
        var deleted = await lib.DeleteAssetsAsync([two.Id, three.Id, 9999], deleteFilesFromDisk: true);

        Assert.True(File.Exists(one.FilePath));
        Assert.False(File.Exists(one.ThumbnailPath));
        Assert.Equal(2, deleted.Value);
        Assert.False(File.Exists(two.FilePath) || File.Exists(three.FilePath) || File.Exists(two.ThumbnailPath));
        Assert.Equal([four.Id], (await lib.GetAllAssetsAsync()).Select(a => a.Id));
        // The empty group goes; tags left without assets go too, except CC0 markers.
        Assert.Empty(await lib.GetAllGroupsAsync());
        // Gone loses its last assets and is removed; CC0 is kept though it has none; Shared
        // survives on four.
        Assert.Equal(["CC0", "Shared"], (await lib.GetAllTagsAsync()).Select(t => t.Name).Order());
        // A second delete of the same id fails, because the row is already gone.
        Assert.False((await lib.DeleteAssetAsync(one.Id)).IsSuccess);
        Assert.DoesNotContain(group, (await lib.GetAllGroupsAsync()).Select(g => g.Id));
    }

    [Fact]
    public async Task Library_statistics_are_computed_from_the_library()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "light leak.png", "dust.png", "grain.png");
        var leak = assets["light leak.png"].Id;
        // Placing leak once leaves the other two as never placed.
        await lib.IncrementTimesPlacedAsync([leak]);
        await lib.UpdateAssetAsync(leak, rating: 5, isFavorited: true, dominantHue: 20);
        // SourceUrl is set directly in the database; this pin address is what TotalPins and
        // SourceCounts pick up.
        await using (var db = env.CreateDb())
            await db.Assets.Where(a => a.FileName == "dust.png")
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.SourceUrl, "https://www.pinterest.com/pin/1"));
        var tag = (await lib.CreateTagAsync("Leak", TagCategory.Type)).Value!.Id;
        await lib.AddTagToAssetAsync(leak, tag);

        var stats = await lib.GetLibraryStatsAsync();

        // Three assets, the one tag created here, and one watched folder, which the import brings
        // with it.
        Assert.Equal((3, 1, 1), (stats.TotalAssets, stats.TotalTags, stats.TotalWatchedFolders));
        Assert.Equal((2, 1), (stats.NeverPlacedCount, stats.TotalPins));
        // Only the asset that was placed is listed among the most used.
        Assert.Equal(("light leak.png", 1), (stats.TopMostUsed.Single().FileName, stats.TopMostUsed.Single().TimesPlaced));
        Assert.Equal(("Leak", 1), stats.TopTags.Single());
        Assert.Equal((1, 1, 1), (stats.FavoritedCount, stats.TaggedCount, stats.RatingDistribution[5]));
        // Hue 20 is counted under Orange.
        Assert.Equal(1, stats.ColorDistribution["Orange"]);
        // File types are keyed with their leading dot.
        Assert.Equal(3, stats.FileTypeDistribution[".png"]);
        Assert.Equal(3, stats.AssetsByType[MediaType.PNG]);
        // TotalSize is the sum of the imported files' sizes.
        Assert.Equal(assets.Values.Sum(a => a.FileSize), stats.TotalSize);
        Assert.Equal("https://www.pinterest.com/pin/1", stats.SourceCounts.Single().Source);
    }
}
