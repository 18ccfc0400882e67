/*
 * Runs folder scans and single-file calls through the library against real files drawn on disk. It
 * checks rows directly in the database and through the library's own queries. The first test
 * follows one root through three scans and a folder deletion: the subfolder becomes a folder
 * collection, names shaped like "Intro - 1" form a series, and later scans tag without re-adding.
 * The second imports a file from outside, links it to a folder collection, and shows which
 * removals touch the disk and which only unlink.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// The folder-collection calls (ScanAsync and the file calls beside it) through the library as
/// the app wires it, with the real metadata reader.
/// </summary>
public class LibraryFolderCollectionTests
{
    [Fact]
    public async Task Scan_of_a_root_makes_folder_collections_in_order_tags_files_and_finds_series()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var root = env.Folder("root");
        // 64×36 is 16:9, which gives the aspect tag and the stored "16-9" value checked below.
        TestEnvironment.DrawPng(root, "Intro - 1.png", SKColors.Red, 64, 36);
        TestEnvironment.DrawPng(root, "Intro - 2.png", SKColors.Red, 64, 36);
        // A text file is not a picture, so the four counts below leave it out.
        File.WriteAllText(Path.Combine(root, "readme.txt"), "not a picture");
        var warmDir = env.Folder("root", "Warm");
        TestEnvironment.DrawPng(warmDir, "a.png", SKColors.Orange);
        TestEnvironment.DrawPng(warmDir, "b.png", SKColors.Orange);

        var phases = new List<string>();
        // SyncProgress collects each reported phase as it comes.
        var first = await lib.ScanAsync([root], new SyncProgress<ScanProgress>(p => phases.Add(p.Phase)));
        var second = await lib.ScanAsync([root]);
        var third = await lib.ScanAsync([root]);

        // Only the subfolder Warm becomes a collection; the two files directly in the root stay
        // out of any.
        Assert.Equal((4, 1, 4), (first.NewAssets, first.NewCollections, first.ThumbnailsGenerated));
        Assert.Contains("Scanning folders...", phases);
        // The second scan finds nothing new but updates and tags all four; the third has nothing
        // left to tag.
        Assert.Equal((0, 4, 4), (second.NewAssets, second.UpdatedAssets, second.AutoTaggedCount));
        Assert.Equal((0, 0), (third.AutoTaggedCount, third.Errors));
        await using (var db = env.CreateDb())
        {
            var warm = await db.Collections.SingleAsync();
            Assert.Equal(("Warm", true, warmDir), (warm.Name, warm.IsFolderCollection, warm.RootFolderPath));
            // Links added in one pass each get their own place.
            Assert.Equal([1, 2], (await db.CollectionAssets.Where(ca => ca.CollectionId == warm.Id).Select(ca => ca.Order).ToListAsync()).Order());
            var intro = await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag).SingleAsync(a => a.FileName == "Intro - 2.png");
            Assert.Equal(("Intro", 2, "16-9", MediaType.PNG), (intro.SeriesName, intro.SeriesNumber, intro.AspectRatio, intro.MediaType));
            // The aspect ratio is stored with a dash but tagged with a colon.
            Assert.Equal(["16:9", "PNG"], intro.AssetTags.Select(at => at.Tag.Name).Order());
        }

        // Only the Intro files share a base name with running numbers, so a and b in Warm form no
        // series.
        var series = Assert.Single(await lib.DetectSeriesAsync(minEpisodes: 2));
        Assert.Equal(("Intro", MediaType.PNG, root), (series.SeriesName, series.MediaType, series.SuggestedRootPath));
        Assert.Equal(["Intro - 1.png", "Intro - 2.png"], series.FilePaths.Select(Path.GetFileName));
        Assert.Equal(2, series.Count);
        Assert.Equal(4, (await lib.GetStatsAsync()).TotalAssets);
        // Warm is the only collection, holding its two files.
        Assert.Equal(2, (await lib.GetCollectionsForTagCountingAsync()).Single().Count);
        Assert.Equal(4, (await lib.GetTagsForTagCountingAsync()).Single(t => t.Tag.Name == "PNG").Count);

        // A folder gone since the last scan takes its collection with it.
        Directory.Delete(warmDir, recursive: true);
        // Both of Warm's files go with the folder; the root files stay.
        Assert.Equal(2, (await lib.ScanAsync([root])).RemovedAssets);
        Assert.Empty(await lib.GetAllCollectionsAsync());
    }

    [Fact]
    public async Task Single_file_import_and_the_file_calls_add_remove_and_delete()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var root = env.Folder("root");
        var warmDir = env.Folder("root", "Warm");
        var kept = TestEnvironment.DrawPng(warmDir, "kept.png", SKColors.Orange);
        // Despite its name, this file sits in Warm, directly in the collection's folder.
        var inRoot = TestEnvironment.DrawPng(warmDir, "root file.png", SKColors.Yellow);
        await lib.ScanAsync([root]);
        var warm = (await lib.GetAllCollectionsAsync()).Single().Id;
        var loosePath = TestEnvironment.DrawPng(env.Folder("loose"), "loose.png", SKColors.Blue, 48, 48);

        var loose = await lib.ImportFileAsync(loosePath);
        await lib.AddFileToCollectionAsync(loose.Id, warm);
        // Adding the same file twice keeps one link, at place 1, as the SingleAsync below proves.
        await lib.AddFileToCollectionAsync(loose.Id, warm);

        Assert.True(loose.Id > 0);
        Assert.True(File.Exists(loose.ThumbnailPath));
        Assert.Equal((48, 48, ".png", MediaType.PNG), (loose.Width, loose.Height, loose.FileType, loose.MediaType));
        // Import tags the file with its type, marked as a keyword tag.
        Assert.Equal([("PNG", TagSource.Keyword)], (await lib.GetAssetByIdAsync(loose.Id)).Value!.AssetTags.Select(at => (at.Tag.Name, at.Source)));
        await using (var db = env.CreateDb())
            Assert.Equal(1, (await db.CollectionAssets.SingleAsync(ca => ca.AssetId == loose.Id)).Order);

        // A file outside the folder only leaves the collection.
        await lib.RemoveFileFromCollectionAsync(loose.Id, warm);
        Assert.Empty(await lib.SearchAssetsAsync(collectionIds: [warm]));
        // Removing from the library drops the row but not the file.
        await lib.RemoveFileFromLibraryAsync(loose.Id);
        Assert.True(File.Exists(loosePath));
        Assert.False((await lib.GetAssetByIdAsync(loose.Id)).IsSuccess);

        // A file sitting directly in the collection's folder is deleted from disk when removed from it.
        var rootAsset = (await lib.GetAllAssetsAsync()).Single(a => a.FilePath == inRoot);
        await lib.RemoveFileFromCollectionAsync(rootAsset.Id, warm);
        // Its row goes too, as the empty library at the end shows.
        Assert.False(File.Exists(inRoot));

        var keptAsset = (await lib.GetAllAssetsAsync()).Single(a => a.FilePath == kept);
        File.Delete(keptAsset.ThumbnailPath!);
        // With its thumbnail deleted, kept is the only asset reported, as its id and source path.
        Assert.Equal([(keptAsset.Id, kept)], await lib.GetMissingThumbnailsAsync());
        await lib.DeleteFileFromDiskAsync(keptAsset.Id);
        Assert.False(File.Exists(kept));
        // Both Warm files are gone now, so the library is empty.
        Assert.Empty(await lib.GetAllAssetsAsync());
    }
}
