/*
 * Runs tags, AI-sourced tag links, case-insensitive names, collections, asset groups and series
 * detection through the library that TestEnvironment wires up. Each test builds a fresh
 * environment and imports small PNGs into named folders to get asset ids. It then calls the
 * library and checks each result's IsSuccess or Value, then reads the state back. Where the
 * library offers no way to make a state, such as AI links with a source and confidence or a group
 * built from a video, rows are written through env.CreateDb() and saved first. Id lists are
 * compared after Order(), so only membership is checked, except where listing order is the point.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>Tags, collections, groups and series through the library as the app wires it.</summary>
public class LibraryOrganizeTests
{
    [Fact]
    public async Task Tag_lifecycle_create_link_count_rename_recolour_recategorise_merge_and_delete()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "a.png", "b.png");
        int a = assets["a.png"].Id, b = assets["b.png"].Id;

        // Creating a tag returns a result whose Value is the new tag. A second "Smoke" fails even
        // in another category.
        var smoke = (await lib.CreateTagAsync("Smoke", TagCategory.Type)).Value!;
        Assert.False((await lib.CreateTagAsync("Smoke", TagCategory.Mood)).IsSuccess);
        // The optional third argument is the colour, stored as given.
        var fog = (await lib.CreateTagAsync("Fog", TagCategory.Type, "#123456")).Value!;
        await lib.CreateTagAsync("Unused", TagCategory.Custom);

        // Linking the same pair twice is tolerated. The counts below show it leaves a single link.
        await lib.AddTagToAssetAsync(a, smoke.Id);
        await lib.AddTagToAssetAsync(a, smoke.Id);
        // b has no Fog link yet, so removing one reports failure rather than doing nothing.
        Assert.False((await lib.RemoveTagFromAssetAsync(b, fog.Id)).IsSuccess);
        // The value counts only new links: 2 assets × 2 tags = 4 pairs, minus the a–Smoke link
        // already present, gives 3.
        Assert.Equal(3, (await lib.AddTagsToAssetsAsync([a, b], [smoke.Id, fog.Id])).Value);
        Assert.Equal(1, (await lib.RemoveTagsFromAssetsAsync([b], [fog.Id])).Value);
        // After this, a carries Smoke and Fog and b carries none, which gives the counts 1, 1 and
        // 0 checked next.
        Assert.True((await lib.RemoveTagFromAssetAsync(b, smoke.Id)).IsSuccess);
        var counts = (await lib.GetAllTagsWithCountsAsync()).ToDictionary(x => x.tag.Name, x => x.count);
        Assert.Equal((1, 1, 0), (counts["Smoke"], counts["Fog"], counts["Unused"]));
        var shelf = (await lib.CreateCollectionAsync("Shelf")).Value!.Id;
        await lib.AddAssetToCollectionAsync(a, shelf);
        // Returns the distinct tag ids carried by the collection's assets. Shelf holds only a, so
        // the result is Smoke and Fog.
        Assert.Equal(new[] { smoke.Id, fog.Id }.Order(), (await lib.GetTagIdsInCollectionsAsync([shelf])).Order());

        // The name is trimmed before the uniqueness check, so " Smoke " collides with the existing
        // tag.
        Assert.False((await lib.RenameTagAsync(fog.Id, " Smoke ")).IsSuccess);
        Assert.Equal("Mist", (await lib.RenameTagAsync(fog.Id, " Mist ")).Value!.Name);
        Assert.Equal("#ABCDEF", (await lib.UpdateTagColorAsync(fog.Id, "#ABCDEF")).Value!.Color);
        Assert.Equal(TagCategory.Mood, (await lib.UpdateTagCategoryAsync(fog.Id, TagCategory.Mood)).Value!.Category);

        // Both tags sit on a: the merge leaves one Smoke link there and deletes Mist.
        Assert.Equal(1, (await lib.MergeTagsAsync(smoke.Id, [fog.Id])).Value);
        var tags = await lib.GetAllTagsAsync();
        // Mist is gone after the merge, and the unlinked Unused tag is untouched.
        Assert.Equal(["Smoke", "Unused"], tags.Select(t => t.Name).Order());
        Assert.Single(tags.Single(t => t.Name == "Smoke").AssetTags);

        // Smoke had no colour; a Type tag gets one from the palette.
        Assert.True(await lib.BackfillTagColorsAsync() >= 1);
        Assert.NotNull((await lib.GetAllTagsAsync()).Single(t => t.Name == "Smoke").Color);
        // Only Unused has no links at this point, so exactly one tag is deleted.
        Assert.Equal(1, (await lib.DeleteEmptyTagsAsync()).Value);
        // Deleting a tag also removes its links, which is why a ends with no AssetTags.
        Assert.True((await lib.DeleteTagAsync(smoke.Id)).IsSuccess);
        Assert.Empty(await lib.GetAllTagsAsync());
        Assert.Empty((await lib.GetAssetByIdAsync(a)).Value!.AssetTags);
    }

    [Fact]
    public async Task Ai_tags_are_confirmed_approved_and_cleared_while_manual_tags_stay()
    {
        // Checks that only non-manual links are cleared by a re-tag, and that confirming or
        // approving a link protects it.
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "a.png", "b.png");
        int a = assets["a.png"].Id, b = assets["b.png"].Id;
        // The tags are new objects reached only through AssetTag.Tag, so saving the links inserts
        // the tags too.
        await using (var db = env.CreateDb())
        {
            var bokeh = new Tag { Name = "Bokeh", Category = TagCategory.Type };
            var dreamy = new Tag { Name = "Dreamy", Category = TagCategory.Mood };
            var mine = new Tag { Name = "Mine", Category = TagCategory.Custom };
            db.AssetTags.AddRange(
                new AssetTag { AssetId = a, Tag = bokeh, Source = TagSource.Clip, Confidence = 0f },
                new AssetTag { AssetId = a, Tag = dreamy, Source = TagSource.Keyword, Confidence = 0.6f },
                new AssetTag { AssetId = b, Tag = dreamy, Source = TagSource.ColorAnalysis, Confidence = 0.5f },
                new AssetTag { AssetId = b, Tag = mine, Source = TagSource.Manual });
            await db.SaveChangesAsync();
        }

        // Confirming works by tag name. Mine is linked to b, not a, so confirming it on a fails.
        Assert.True((await lib.ConfirmTagAsync(a, "Bokeh")).IsSuccess);
        Assert.False((await lib.ConfirmTagAsync(a, "Mine")).IsSuccess);
        // b's ColorAnalysis Dreamy link is removed and its Manual Mine link stays, so one link is
        // cleared.
        Assert.Equal(1, (await lib.ClearAiTagsAsync([b])).Value);
        Assert.Equal(["Mine"], (await lib.GetAssetByIdAsync(b)).Value!.AssetTags.Select(at => at.Tag.Name));
        // a's Bokeh link is already confirmed and b now holds only a manual link. Only a's Keyword
        // Dreamy link is newly approved, so the value is 1 and two links end up confirmed.
        var approved = await lib.ApproveAiTagsAsync([a, b]);
        await using (var db = env.CreateDb())
        {
            // An explicit confidence of 0 is stored as 0, not replaced by the column default.
            Assert.Equal(0f, (await db.AssetTags.SingleAsync(at => at.AssetId == a && at.Tag.Name == "Bokeh")).Confidence);
            Assert.Equal(2, await db.AssetTags.CountAsync(at => at.IsConfirmedByUser));
        }
        Assert.Equal(1, approved.Value);
        // A re-tag's clear leaves what the user confirmed or approved.
        Assert.Equal(0, (await lib.ClearAiTagsAsync([a])).Value);
        Assert.Equal(["Bokeh", "Dreamy"], (await lib.GetAssetByIdAsync(a)).Value!.AssetTags.Select(at => at.Tag.Name).Order());
    }

    [Fact]
    public async Task Tag_and_library_names_are_case_insensitive()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        await lib.CreateTagAsync("Grit", TagCategory.Type);
        var dust = (await lib.CreateTagAsync("Dust", TagCategory.Type)).Value!;
        await lib.CreateCollectionAsync("Moody");

        // Each clash differs from an existing name only by letter case.
        Assert.False((await lib.CreateTagAsync("grit", TagCategory.Mood)).IsSuccess);
        Assert.False((await lib.RenameTagAsync(dust.Id, "GRIT")).IsSuccess);
        Assert.False((await lib.CreateCollectionAsync("moody")).IsSuccess);
    }

    [Fact]
    public async Task Collections_are_created_renamed_described_filled_merged_reordered_counted_and_deleted()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "a.png", "b.png", "c.png");
        int a = assets["a.png"].Id, b = assets["b.png"].Id, c = assets["c.png"].Id;

        // The optional second argument is the description.
        var warm = (await lib.CreateCollectionAsync("Warm", "orange things")).Value!.Id;
        Assert.False((await lib.CreateCollectionAsync("Warm")).IsSuccess);
        var cool = (await lib.CreateCollectionAsync("Cool")).Value!.Id;
        var misc = (await lib.CreateCollectionAsync("Misc")).Value!.Id;
        Assert.False((await lib.RenameCollectionAsync(misc, "Cool")).IsSuccess);
        // Names are trimmed, so " Extra " is stored as "Extra". "Misc" is no longer in use
        // afterwards.
        Assert.Equal("Extra", (await lib.RenameCollectionAsync(misc, " Extra ")).Value!.Name);
        // A whitespace-only description is stored as null.
        Assert.Null((await lib.UpdateCollectionDescriptionAsync(warm, "   ")).Value!.Description);

        await lib.AddAssetToCollectionAsync(a, warm);
        await lib.AddAssetToCollectionAsync(a, warm);
        // b is not in Warm, so the removal fails.
        Assert.False((await lib.RemoveAssetFromCollectionAsync(b, warm)).IsSuccess);
        // a is already in Warm: 2 assets × 2 collections = 4 pairs, minus that one, gives 3 new
        // memberships.
        Assert.Equal(3, (await lib.AddAssetsToCollectionsAsync([a, b], [warm, cool])).Value);
        Assert.Equal(1, (await lib.RemoveAssetsFromCollectionsAsync([b], [cool])).Value);
        await lib.AddAssetsToCollectionsAsync([b, c], [misc]);
        Assert.True((await lib.RemoveAssetFromCollectionAsync(b, warm)).IsSuccess);

        // Warm {a} + Cool {a} + Extra {b, c}: a is already in the target, b and c move.
        Assert.Equal(2, (await lib.MergeCollectionsAsync(warm, [cool, misc, warm])).Value);
        var counts = await lib.GetAllCollectionsWithCountsAsync();
        Assert.Equal(("Warm", 3), (counts.Single().collection.Name, counts.Single().count));
        Assert.Equal(new[] { a, b, c }.Order(), (await lib.SearchAssetsAsync(collectionIds: [warm])).Select(x => x.Id).Order());

        var later = (await lib.CreateCollectionAsync("Later")).Value!.Id;
        // The order of ids passed here becomes the listing order, so Later comes before Warm even
        // though it was created last.
        await lib.UpdateCollectionOrderAsync([later, warm]);
        Assert.Equal(["Later", "Warm"], (await lib.GetAllCollectionsAsync()).Select(x => x.Name));
        // Deleting a collection leaves its assets in the library.
        Assert.True((await lib.DeleteCollectionAsync(warm)).IsSuccess);
        Assert.Equal(3, (await lib.GetAllAssetsAsync()).Count);
        Assert.Equal([later], (await lib.GetAllCollectionsAsync()).Select(x => x.Id));
    }

    [Fact]
    public async Task Groups_are_created_filled_renamed_covered_listed_ungrouped_and_deleted_with_their_files()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var assets = await env.ImportPngsAsync("pics", "a.png", "b.png", "c.png");
        int a = assets["a.png"].Id, b = assets["b.png"].Id, c = assets["c.png"].Id;

        // A blank name is refused.
        Assert.False((await lib.CreateGroupAsync("  ", [a])).IsSuccess);
        var group = (await lib.CreateGroupAsync("Set", [a, b])).Value!.Id;
        // a is already in the group, so only c is added and the value is 1.
        Assert.Equal(1, (await lib.AddAssetsToGroupAsync(group, [c, a])).Value);
        // Removal takes only asset ids, not the group's id. c is the only one taken out.
        Assert.Equal(1, (await lib.RemoveAssetsFromGroupAsync([c])).Value);
        Assert.False((await lib.RenameGroupAsync(group, " ")).IsSuccess);
        Assert.Equal("Renamed", (await lib.RenameGroupAsync(group, " Renamed ")).Value!.Name);
        // c left the group above, and a cover must be a member, so this fails.
        Assert.False((await lib.SetGroupCoverAsync(group, c)).IsSuccess);
        Assert.Equal(b, (await lib.SetGroupCoverAsync(group, b)).Value!.CoverAssetId);
        var listed = (await lib.GetAllGroupsAsync()).Single();
        Assert.Equal(("Renamed", b), (listed.Name, listed.CoverAssetId));
        Assert.Equal(new[] { a, b }.Order(), listed.Assets.Select(x => x.Id).Order());
        // Passing null clears the cover.
        Assert.Null((await lib.SetGroupCoverAsync(group, null)).Value!.CoverAssetId);

        // An ordinary group's deletion ungroups its two members and keeps them, so every asset
        // ends with a null GroupId.
        Assert.Equal(2, (await lib.DeleteGroupAsync(group)).Value);
        Assert.Empty(await lib.GetAllGroupsAsync());
        Assert.All(await lib.GetAllAssetsAsync(), x => Assert.Null(x.GroupId));

        var doomed = (await lib.CreateGroupAsync("Doomed", [b, c])).Value!.Id;
        // This variant deletes the members' rows and, with deleteFilesFromDisk, their image files.
        // a was not in the group and survives.
        Assert.Equal(2, (await lib.DeleteGroupWithAssetsAsync(doomed, deleteFilesFromDisk: true)).Value);
        Assert.Empty(await lib.GetAllGroupsAsync());
        Assert.Equal([a], (await lib.GetAllAssetsAsync()).Select(x => x.Id));
        Assert.False(File.Exists(assets["b.png"].FilePath) || File.Exists(assets["c.png"].FilePath));
        Assert.True(File.Exists(assets["a.png"].FilePath));
    }

    [Fact]
    public async Task A_mov_group_is_sealed_and_deleting_it_takes_its_frames()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var lib = env.Library;
        var loose = (await env.ImportPngsAsync("pics", "loose.png"))["loose.png"].Id;
        var framesDir = env.Folder("frames");
        // A group whose SourceMovPath is set stands for one video. The frames carry the same path
        // and a FrameIndex.
        var movGroup = new AssetGroup { Name = "clip", SourceMovPath = Path.Combine(env.Dir, "clip.mov") };
        var frames = Enumerable.Range(0, 2).Select(i => new Asset
        {
            FilePath = TestEnvironment.DrawPng(framesDir, $"frame_{i}.png", SkiaSharp.SKColors.Gray),
            FileName = $"frame_{i}.png", FileType = ".png", SourceMovPath = movGroup.SourceMovPath, FrameIndex = i, Group = movGroup,
        }).ToList();
        await using (var db = env.CreateDb())
        {
            // Adding the frames also inserts movGroup through Asset.Group. After saving, EF has
            // set the generated ids on these same objects, which the calls below use.
            db.Assets.AddRange(frames);
            await db.SaveChangesAsync();
        }

        // A video's group is sealed. Nothing may be added, no frame may be removed, and no frame
        // may be moved into a new group.
        Assert.False((await lib.AddAssetsToGroupAsync(movGroup.Id, [loose])).IsSuccess);
        Assert.False((await lib.RemoveAssetsFromGroupAsync([frames[0].Id])).IsSuccess);
        Assert.False((await lib.CreateGroupAsync("Steal", [frames[1].Id, loose])).IsSuccess);
        // Unlike an ordinary group, deleting a video's group removes both frames' rows and their
        // files.
        Assert.Equal(2, (await lib.DeleteGroupAsync(movGroup.Id)).Value);

        Assert.Empty(await lib.GetAllGroupsAsync());
        Assert.Equal([loose], (await lib.GetAllAssetsAsync()).Select(x => x.Id));
        Assert.False(File.Exists(frames[0].FilePath));
    }

    [Fact]
    public async Task Detect_series_finds_frame_runs_among_ungrouped_assets()
    {
        await using var env = await TestEnvironment.CreateAsync();
        // "leak 03" joins the run despite the space and the two-digit number. dust_1 has no
        // partner and solo has no number, so neither forms a series.
        var assets = await env.ImportPngsAsync("pics", "leak_001.png", "leak_002.png", "leak 03.png", "dust_1.png", "solo.png");
        // The same stem in another folder is not part of the run.
        await env.ImportPngsAsync("other", "leak_004.png");

        // Only ungrouped assets are considered, and a run must share a folder as well as a stem.
        var series = await env.Library.DetectSeriesAsync();

        var leak = Assert.Single(series);
        Assert.Equal("leak", leak.Stem);
        Assert.Equal(new[] { "leak_001.png", "leak_002.png", "leak 03.png" }.Select(n => assets[n].Id).Order(), leak.AssetIds.Order());
    }
}
