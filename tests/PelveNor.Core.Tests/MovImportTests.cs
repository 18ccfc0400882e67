/*
 * These tests build short clips with ffmpeg and check MovImportService against them.
 * ImportMovAsync samples frames into one group of assets, reports each asset through progress and
 * queues tagging, and a second import of the same file adds nothing. Empty or unreadable files
 * must fail without creating a group. ExtractFullFrameAsync writes one frame at the video's full
 * size into a cache, which ClearFullResolutionCache empties. Each frame is flat grey at 20 times
 * its index, so GreyAt identifies which frame a file holds.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

public class MovImportTests
{
    /// <summary>
    /// Makes a 10-frame, 1040×8 clip with ffmpeg whose frame n is flat grey n*20, so a frame's
    /// pixels tell which frame it is. Wider than the 1024 px previews, so a full-size frame and a
    /// preview differ. Stored losslessly (PNG in MOV), so the grey survives exactly.
    /// </summary>
    private static string MakeClip(string folder, string fileName) => TestEnvironment.MakeClip(
        folder, fileName, "color=c=black:s=1040x8:r=10:d=1,format=rgb24,geq=r=N*20:g=N*20:b=N*20", "-c:v", "png");

    /// <summary>
    /// Reads the red channel of pixel (2,2). In a flat grey frame this equals the grey level, so
    /// frame 3 reads 60.
    /// </summary>
    private static byte GreyAt(string pngPath)
    {
        using var bitmap = SKBitmap.Decode(pngPath);
        return bitmap.GetPixel(2, 2).Red;
    }

    [Fact]
    public async Task ImportMov_SamplesFramesIntoSealedGroup_QueuesTagging_AndImportsOnce()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var clip = MakeClip(env.Folder("videos"), "smoke clip.mov");
        var mov = env.Get<MovImportService>();
        var reported = new List<Asset>();

        // With a cap of 4 frames, the assets reported through SyncProgress must match the returned
        // assets in order and by id.
        var result = await mov.ImportMovAsync(clip, 4, new SyncProgress<Asset>(reported.Add), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Error);
        var assets = result.Value!.Assets;
        // Cap 4 over 10 frames: every 3rd frame.
        Assert.Equal(new int?[] { 0, 3, 6, 9 }, assets.Select(a => a.FrameIndex));
        Assert.Equal(assets.Select(a => a.Id), reported.Select(a => a.Id));

        await using (var db = env.CreateDb())
        {
            var group = await db.AssetGroups.Include(g => g.Assets).SingleAsync();
            Assert.Equal(clip, group.SourceMovPath);
            Assert.Equal(4, group.Assets.Count);
            foreach (var a in group.Assets)
            {
                Assert.Equal(clip, a.SourceMovPath);
                Assert.True(File.Exists(a.ThumbnailPath), a.ThumbnailPath);
                // The preview is the asset's file, scaled down; the asset keeps the video's size.
                using var codec = SKCodec.Create(a.FilePath);
                Assert.Equal(1024, codec.Info.Width);
                Assert.Equal((1040, 8), (a.Width, a.Height));
                // The grey proves the right frame was stored: FrameIndex 9 must read 180.
                Assert.Equal(a.FrameIndex!.Value * 20, GreyAt(a.FilePath));
            }
        }

        // Frames of a video group can't be taken out of it.
        Assert.False((await env.Library.RemoveAssetsFromGroupAsync(assets.Select(a => a.Id))).IsSuccess);

        // The queue writes its pending rows in the background.
        var ids = assets.Select(a => a.Id).ToHashSet();
        var pending = 0;
        // Polls up to 50 times at 100 ms intervals, about 5 seconds, until every imported id has a
        // pending row.
        for (var i = 0; i < 50 && pending < ids.Count; i++)
        {
            await Task.Delay(100);
            await using var db = env.CreateDb();
            pending = await db.PendingTaggings.CountAsync(p => ids.Contains(p.AssetId));
        }
        Assert.Equal(ids.Count, pending);

        // The second import passes null progress and must return no assets, leaving one group and
        // four assets.
        var again = await mov.ImportMovAsync(clip, 4, null, CancellationToken.None);
        Assert.True(again.IsSuccess, again.Error);
        Assert.Empty(again.Value!.Assets);
        await using (var db = env.CreateDb())
        {
            Assert.Equal(1, await db.AssetGroups.CountAsync());
            Assert.Equal(4, await db.Assets.CountAsync());
        }
    }

    [Fact]
    public async Task ImportMov_EmptyOrUnreadableFile_IsFailure()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("videos");
        var empty = Path.Combine(folder, "empty.mov");
        File.WriteAllBytes(empty, Array.Empty<byte>());
        var garbage = Path.Combine(folder, "garbage.mov");
        File.WriteAllText(garbage, "not a video");
        var mov = env.Get<MovImportService>();

        // Both a zero-byte file and a text file must fail with a non-empty error message.
        foreach (var path in new[] { empty, garbage })
        {
            var result = await mov.ImportMovAsync(path, 4, null, CancellationToken.None);
            Assert.False(result.IsSuccess);
            Assert.False(string.IsNullOrEmpty(result.Error));
        }
        await using var db = env.CreateDb();
        Assert.Equal(0, await db.AssetGroups.CountAsync());
    }

    [Fact]
    public async Task ExtractFullFrame_WritesFrameAtFullSize_AndClearEmptiesCache()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var clip = MakeClip(env.Folder("videos"), "leak.mov");
        var mov = env.Get<MovImportService>();

        // Frame 6 of 10 is full width (1040), unlike the 1024-wide previews, and its grey is 6×20
        // = 120.
        var frame = await mov.ExtractFullFrameAsync(clip, 6, CancellationToken.None);
        Assert.True(frame.IsSuccess, frame.Error);
        using (var codec = SKCodec.Create(frame.Value!))
            Assert.Equal((1040, 8), (codec.Info.Width, codec.Info.Height));
        Assert.Equal(120, GreyAt(frame.Value!));

        // Index 50 is past the clip's 10 frames, so extraction fails.
        Assert.False((await mov.ExtractFullFrameAsync(clip, 50, CancellationToken.None)).IsSuccess);

        MovImportService.ClearFullResolutionCache();
        // After the cache is cleared, the earlier extracted file must be gone.
        Assert.False(File.Exists(frame.Value));
    }
}
