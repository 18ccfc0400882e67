/*
 * Runs watched folders through the library: scanning, counts, thumbnails, blend hints, tagging
 * queue, concurrency, the trial limit, video frame groups, folder removal, image sizes for several
 * formats, and missing thumbnails. A typical test draws files into env.Folder, registers the
 * folder with AddWatchedFolderAsync, and calls ScanFolderAsync with the folder's id.
 * ScanFolderAsync's Value is the number of assets newly imported. Optional arguments select a
 * progress sink, a limit, whether videos are included, and forced reprocessing. One test instead
 * checks that the EF Core model needs no migration beyond those shipped.
 */
using ImageMagick;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Tagging;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>Watched folders, scanning and thumbnails through the library as the app wires it.</summary>
public class LibraryServiceTests
{
    [Fact]
    public async Task Scan_of_a_watched_folder_imports_its_pictures_and_search_finds_them()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("watched");
        TestEnvironment.DrawPng(folder, "red light leak.png", SKColors.Red);
        TestEnvironment.DrawPng(folder, "blue dust.png", SKColors.Blue);

        var added = await env.Library.AddWatchedFolderAsync(folder);
        // The result's Error text is passed as the assertion message, so a failure shows why it
        // was refused.
        Assert.True(added.IsSuccess, added.Error);
        var scanned = await env.Library.ScanFolderAsync(added.Value!.Id);

        Assert.True(scanned.IsSuccess, scanned.Error);
        Assert.Equal(2, scanned.Value);
        // With no filters the search returns every asset.
        var found = await env.Library.SearchAssetsAsync();
        Assert.Equal(new[] { "blue dust.png", "red light leak.png" }, found.Select(a => a.FileName).Order());
    }

    [Fact]
    public async Task The_shipped_migration_matches_the_model()
    {
        await using var env = await TestEnvironment.CreateAsync();
        await using var db = env.CreateDb();

        // HasPendingModelChanges is true when the model differs from the latest migration
        // snapshot. False means the shipped migrations already describe every entity change.
        Assert.False(db.Database.HasPendingModelChanges());
    }

    [Fact]
    public async Task Scan_builds_each_asset_once_with_thumbnail_and_blend_hint_reports_it_and_queues_it_for_tagging()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("packs");
        // The picture sits in a subfolder and is still imported. It is 40×20, which the size
        // assertions rely on.
        TestEnvironment.DrawPng(env.Folder("packs", "sub"), "warm glow.png", SKColors.Orange, 40, 20);
        TestEnvironment.DrawPng(folder, "grunge edge.png", SKColors.DarkGray);
        // A non-image file is skipped and not counted.
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a picture");
        var watched = (await env.Library.AddWatchedFolderAsync(folder)).Value!;

        var reported = new List<Asset>();
        // The progress sink receives each imported asset. The second scan finds every file already
        // known and imports nothing.
        var first = await env.Library.ScanFolderAsync(watched.Id, progress: new SyncProgress<Asset>(reported.Add));
        var second = await env.Library.ScanFolderAsync(watched.Id);

        Assert.Equal(2, first.Value);
        Assert.Equal(0, second.Value);
        Assert.Equal(2, reported.Count);
        var assets = await env.Library.GetAllAssetsAsync();
        Assert.Equal(2, assets.Count);
        var glow = assets.Single(a => a.FileName == "warm glow.png");
        // The light orange picture is hinted Screen and the dark grey one Multiply.
        Assert.Equal(BlendMode.Screen, glow.SuggestedBlendMode);
        Assert.Equal(BlendMode.Multiply, assets.Single(a => a.FileName == "grunge edge.png").SuggestedBlendMode);
        Assert.Equal((".png", 40, 20), (glow.FileType, glow.Width, glow.Height));
        Assert.True(File.Exists(glow.ThumbnailPath));
        // Each newly imported asset is enqueued for tagging once. The rescan added none.
        Assert.Equal(2, env.Get<TaggingQueue>().TotalEnqueued);
        Assert.NotNull((await env.Library.GetWatchedFoldersAsync()).Single().LastScanned);
    }

    [Fact]
    public async Task Two_scans_of_one_folder_at_once_both_succeed_and_import_each_file_once()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("watched");
        foreach (var name in new[] { "a.png", "b.png", "c.png", "d.png" })
            TestEnvironment.DrawPng(folder, name, SKColors.Teal);
        var watched = (await env.Library.AddWatchedFolderAsync(folder)).Value!;

        // The user's rescan and a watcher's rescan, started together as they may be in the app.
        var scans = await Task.WhenAll(env.Library.ScanFolderAsync(watched.Id), env.Library.ScanFolderAsync(watched.Id));

        Assert.All(scans, s => Assert.True(s.IsSuccess, s.Error));
        Assert.Equal(4, scans.Sum(s => s.Value));
        Assert.Equal(4, (await env.Library.GetAllAssetsAsync()).Count);
    }

    [Fact]
    public async Task Scan_limit_is_what_the_trial_leaves_so_the_library_stops_at_the_trial_limit()
    {
        const int trialLimit = 3;
        await using var env = await TestEnvironment.CreateAsync();
        // Two assets already exist, in a different folder from the one about to be scanned.
        await env.ImportPngsAsync("first", "a.png", "b.png");
        var folder = env.Folder("second");
        foreach (var name in new[] { "c.png", "d.png", "e.png" })
            TestEnvironment.DrawPng(folder, name, SKColors.Green);
        // Videos that import nothing must not take the places meant for the pictures.
        for (var i = 0; i < 10; i++)
            File.WriteAllText(Path.Combine(folder, $"broken{i}.mov"), "not a video");
        var watched = (await env.Library.AddWatchedFolderAsync(folder)).Value!;

        // The caller passes the remaining budget, as MainViewModel does: limit - library size.
        var remaining = trialLimit - (await env.Library.GetAllAssetsAsync()).Count;
        var capped = await env.Library.ScanFolderAsync(watched.Id, limit: remaining);
        // A limit of zero imports nothing.
        var nothingLeft = await env.Library.ScanFolderAsync(watched.Id, limit: 0);

        Assert.Equal(1, capped.Value);
        Assert.Equal(0, nothingLeft.Value);
        Assert.Equal(trialLimit, (await env.Library.GetAllAssetsAsync()).Count);
        // Without a limit the rest comes in.
        Assert.Equal(2, (await env.Library.ScanFolderAsync(watched.Id)).Value);
    }

    [Fact]
    public async Task Scan_leaves_videos_out_when_asked_and_joins_them_as_one_sealed_frame_group_within_the_limit()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("mixed");
        TestEnvironment.DrawPng(folder, "dust.png", SKColors.Gray);
        var clip = TestEnvironment.MakeClip(folder, "leak.mov"); // 10 frames
        var watched = (await env.Library.AddWatchedFolderAsync(folder)).Value!;

        // With includeVideos false only the still is imported and the clip is left for later.
        var stills = await env.Library.ScanFolderAsync(watched.Id, includeVideos: false);

        Assert.Equal(1, stills.Value);
        Assert.Equal("dust.png", (await env.Library.GetAllAssetsAsync()).Single().FileName);

        // The trial cap counts frames: a limit of 3 takes 3 of the video's 10.
        var reported = new List<Asset>();
        // dust.png is already known, so all three imported assets are frames of the clip.
        var capped = await env.Library.ScanFolderAsync(watched.Id, progress: new SyncProgress<Asset>(reported.Add), limit: 3);

        Assert.Equal(3, capped.Value);
        Assert.Equal(3, reported.Count);
        await using (var db = env.CreateDb())
        {
            // The single group records the clip's path, and its members are exactly the reported
            // frames.
            var group = await db.AssetGroups.Include(g => g.Assets).SingleAsync();
            Assert.Equal(clip, group.SourceMovPath);
            Assert.Equal(reported.Select(a => a.Id).Order(), group.Assets.Select(a => a.Id).Order());
        }
        // The frames belong to a sealed video group, so removing them is refused.
        Assert.False((await env.Library.RemoveAssetsFromGroupAsync(reported.Select(a => a.Id))).IsSuccess);
        // The video counts as imported, so a rescan leaves it alone.
        Assert.Equal(0, (await env.Library.ScanFolderAsync(watched.Id)).Value);
    }

    [Fact]
    public async Task Watched_folders_are_added_listed_counted_toggled_and_removed_with_or_without_their_assets()
    {
        await using var env = await TestEnvironment.CreateAsync();
        // ImportPngsAsync registers each folder as a watched folder, which GetWatchedFoldersAsync
        // lists below.
        var kept = await env.ImportPngsAsync("kept", "a.png", "b.png");
        // The clip is created before "dropped" is imported, so that import picks it up as well.
        TestEnvironment.MakeClip(env.Folder("dropped"), "leak.mov"); // 10 frames, kept in app data
        await env.ImportPngsAsync("dropped", "c.png");
        var folders = await env.Library.GetWatchedFoldersAsync();
        var keptFolder = folders.Single(f => f.Path.EndsWith("kept"));
        var droppedFolder = folders.Single(f => f.Path.EndsWith("dropped"));

        // Adding a path that is already watched fails, as does adding one that does not exist.
        Assert.False((await env.Library.AddWatchedFolderAsync(keptFolder.Path)).IsSuccess);
        Assert.False((await env.Library.AddWatchedFolderAsync(Path.Combine(env.Dir, "missing"))).IsSuccess);
        var counts = await env.Library.GetWatchedFolderAssetCountsAsync();
        Assert.Equal(2, counts[keptFolder.Id]);
        // 10 frames of the clip plus c.png gives 11.
        Assert.Equal(11, counts[droppedFolder.Id]);

        Assert.True((await env.Library.UpdateWatchedFolderAsync(keptFolder.Id, autoImport: false)).IsSuccess);
        Assert.False((await env.Library.GetWatchedFoldersAsync()).Single(f => f.Id == keptFolder.Id).AutoImport);

        // The frame paths are read before removal, because the rows are gone afterwards.
        var framePaths = (await env.Library.GetAllAssetsAsync()).Where(a => a.SourceMovPath != null).Select(a => a.FilePath).ToList();
        // Without deleteAssets, a folder's assets outlive it: a.png and b.png are still listed at
        // the end.
        await env.Library.RemoveWatchedFolderAsync(keptFolder.Id);
        // With deleteAssets the rows go, along with the frames' group, while the video and picture
        // in the folder stay on disk.
        await env.Library.RemoveWatchedFolderAsync(droppedFolder.Id, deleteAssets: true);
        // The extracted frame images go with their rows; the user's own files stay.
        Assert.All(framePaths, p => Assert.False(File.Exists(p)));
        Assert.True(File.Exists(Path.Combine(droppedFolder.Path, "leak.mov")) && File.Exists(Path.Combine(droppedFolder.Path, "c.png")));

        Assert.Empty(await env.Library.GetWatchedFoldersAsync());
        Assert.Equal(kept.Keys.Order(), (await env.Library.GetAllAssetsAsync()).Select(a => a.FileName).Order());
        Assert.Empty(await env.Library.GetAllGroupsAsync());
    }

    [Fact]
    public async Task A_watched_folder_counts_and_removes_only_its_own_assets_not_those_of_a_folder_its_name_prefixes()
    {
        await using var env = await TestEnvironment.CreateAsync();
        await env.ImportPngsAsync("art", "a.png");
        TestEnvironment.MakeClip(env.Folder("artwork"), "leak.mov"); // 10 frames, found by their video
        await env.ImportPngsAsync("artwork", "b.png", "c.png");
        var folders = await env.Library.GetWatchedFoldersAsync();
        var art = folders.Single(f => f.Path.EndsWith("art"));
        var artwork = folders.Single(f => f.Path.EndsWith("artwork"));

        var counts = await env.Library.GetWatchedFolderAssetCountsAsync();
        // artwork holds 10 frames plus two pictures, 12 in all. art's path is a prefix of
        // artwork's, yet art counts only its own asset.
        Assert.Equal((1, 12), (counts[art.Id], counts[artwork.Id]));

        // Removing art with its assets deletes only a.png and leaves all 12 of artwork's.
        Assert.True((await env.Library.RemoveWatchedFolderAsync(art.Id, deleteAssets: true)).IsSuccess);
        Assert.Equal(12, (await env.Library.GetAllAssetsAsync()).Count);
    }

    [Fact]
    public async Task Scan_stores_the_pixel_size_of_psd_tiff_tga_and_exr_files()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("masters");
        // Three uncompressed 16×12 planes, each filled with 120, are written as a plain PSD.
        var planes = Enumerable.Range(0, 3).Select(_ => Enumerable.Repeat((byte)120, 16 * 12).ToArray()).ToArray();
        File.WriteAllBytes(Path.Combine(folder, "master.psd"), PsdWriter.Write(16, 12, 3, planes, rle: false, psb: false));
        foreach (var (name, format) in new[] { ("sheet.tif", MagickFormat.Tiff), ("paper.tga", MagickFormat.Tga), ("glow.exr", MagickFormat.Exr) })
        {
            // Setting Format makes Write produce each file in that format at 40×20.
            using var image = new MagickImage(new MagickColor(200, 100, 50), 40, 20) { Format = format };
            image.Write(Path.Combine(folder, name));
        }
        var watched = (await env.Library.AddWatchedFolderAsync(folder)).Value!;

        Assert.Equal(4, (await env.Library.ScanFolderAsync(watched.Id)).Value);

        var sizes = (await env.Library.GetAllAssetsAsync()).ToDictionary(a => a.FileName, a => (a.Width, a.Height));
        Assert.Equal((16, 12), sizes["master.psd"]);
        Assert.All(["sheet.tif", "paper.tga", "glow.exr"], name => Assert.Equal((40, 20), sizes[name]));
    }

    [Fact]
    public async Task Missing_thumbnails_are_found_set_and_rebuilt_by_a_forced_rescan()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var assets = await env.ImportPngsAsync("pics", "never.png", "wiped.png", "fine.png");
        var never = assets["never.png"];
        var wiped = assets["wiped.png"];
        await using (var db = env.CreateDb())
            await db.Assets.Where(a => a.Id == never.Id).ExecuteUpdateAsync(s => s.SetProperty(a => a.ThumbnailPath, (string?)null));
        // wiped.png keeps its path but its file is gone. Both cases count as missing.
        File.Delete(wiped.ThumbnailPath!);

        // Each entry pairs an asset id with the source image path the thumbnail would be rebuilt
        // from.
        var missing = await env.Library.FindAssetsWithMissingThumbnailsAsync();

        Assert.Equal(new[] { never.Id, wiped.Id }.Order(), missing.Select(m => m.assetId).Order());
        Assert.Equal(wiped.FilePath, missing.Single(m => m.assetId == wiped.Id).sourcePath);

        // Pointing never.png at an existing thumbnail file makes it no longer missing.
        Assert.True((await env.Library.SetAssetThumbnailPathAsync(never.Id, assets["fine.png"].ThumbnailPath!)).IsSuccess);
        var watched = (await env.Library.GetWatchedFoldersAsync()).Single();
        // forceReprocess rebuilds thumbnails of assets already imported, which recreates
        // wiped.png's file at its old path.
        await env.Library.ScanFolderAsync(watched.Id, forceReprocess: true);

        Assert.True(File.Exists(wiped.ThumbnailPath));
        Assert.Empty(await env.Library.FindAssetsWithMissingThumbnailsAsync());
    }
}
