/*
 * Runs assets through the app's singleton TaggingQueue on a TestEnvironment and checks which tags,
 * blend hint, hue and pending rows end up in the database. The TaggingTestKit helpers draw PNGs
 * with SkiaSharp, add assets with real thumbnails and optional manual tags, then enqueue an asset
 * and wait for a ProgressChanged report that is inactive with done above zero. The wait must be
 * subscribed before the queue can report, so TagAsync starts the queue, subscribes and only then
 * enqueues. AiTaggingLicense answers every licence question with yes, for tests that need the CLIP
 * layer.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using PelveNor.Licensing.Client;
using PelveNor.Licensing.Shared;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// The tagging queue as App wires it (TaggingQueue → AutoTaggerService → keyword, colour, CLIP and
/// exemplar layers) on a migrated temp library, without CLIP models and in the trial.
/// </summary>
public sealed class TaggingQueueTests
{
    [Fact]
    public async Task Queue_SavesKeywordColourTagsAndBlendHint_AndClearsPendingRow()
    {
        await using var env = await TestEnvironment.CreateAsync();
        // The drawn picture is an orange blob on near-black, and its file name contains "smoke";
        // the assertions below expect both a keyword tag and colour results for it.
        var id = await env.AddAssetAsync(env.DrawSmoke("smoke_orange_03.png"));
        var queue = env.Get<TaggingQueue>();
        var updated = new List<int>();
        var progress = new List<(int Done, int Total, bool Active)>();
        queue.TagsUpdated += updated.Add;
        // The list is locked both here and when read below, because the handler is not assumed to
        // run on the test thread.
        queue.ProgressChanged += (done, total, active) => { lock (progress) progress.Add((done, total, active)); };

        await env.TagAsync(id);

        await using var db = env.CreateDb();
        // SingleAsync also proves the library holds exactly one asset.
        var asset = await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag).SingleAsync();
        var smoke = Assert.Single(asset.AssetTags, at => at.Tag.Name == "Smoke");
        // The source and the confidence are compared as one tuple, so a mismatch in either fails
        // the test.
        Assert.Equal((TagSource.Keyword, 0.85f), (smoke.Source, smoke.Confidence));
        Assert.Contains(asset.AssetTags, at => at.Tag.Name == "Dark BG" && at.Source == TagSource.ColorAnalysis);
        Assert.Equal(BlendMode.Screen, asset.SuggestedBlendMode);
        Assert.NotNull(asset.DominantHue);
        // With no CLIP models installed and the trial licence, the asset is expected to get no
        // embedding.
        Assert.Null(asset.ClipEmbedding);
        Assert.Empty(db.PendingTaggings);
        Assert.Equal([id], updated);
        // (1, 1, false) is one of one done with the queue no longer active, the report that ends
        // the run.
        lock (progress) Assert.Contains((1, 1, false), progress);
    }

    [Fact]
    public async Task ManualTag_IsNotAddedAgainInAnotherCase()
    {
        await using var env = await TestEnvironment.CreateAsync();
        // The manual tag is lower-case "smoke", while the keyword layer produces "Smoke" in the
        // first test.
        var id = await env.AddAssetAsync(env.DrawSmoke("smoke_orange_03.png"), ("smoke", TagCategory.Type));

        await env.TagAsync(id);

        await using var db = env.CreateDb();
        var names = await db.AssetTags.Where(at => at.AssetId == id).Select(at => at.Tag.Name).ToListAsync();
        // Exactly one name matching "smoke" in any case may exist, so the keyword layer must not
        // add "Smoke" next to the manual tag.
        Assert.Single(names, n => n.Equals("smoke", StringComparison.OrdinalIgnoreCase));
        // The colour layer still runs, so only the duplicate name is suppressed.
        Assert.Contains("Dark BG", names);
    }

    [Fact]
    public async Task ThreeManualTypeTags_SkipAutoTagging()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var id = await env.AddAssetAsync(env.DrawSmoke("smoke_orange_03.png"),
            ("Alpha", TagCategory.Type), ("Beta", TagCategory.Type), ("Gamma", TagCategory.Type));

        await env.TagAsync(id);

        await using var db = env.CreateDb();
        // Every tag keeps the Manual source, so no layer added anything.
        Assert.All(await db.AssetTags.ToListAsync(), at => Assert.Equal(TagSource.Manual, at.Source));
        // Normal instead of the Screen that the first test gets for the same picture, so the blend
        // hint was skipped as well.
        Assert.Equal(BlendMode.Normal, (await db.Assets.SingleAsync()).SuggestedBlendMode);
        // Skipping still removes the asset's pending row.
        Assert.Empty(db.PendingTaggings);
    }

    [Fact]
    public async Task QueuedIds_ArePersisted_AndResumeAfterRestart()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var id = await env.AddAssetAsync(env.DrawSmoke("smoke_orange_03.png"));
        // Enqueued but never started, like an app closed before the worker got to the asset.
        using (var before = env.NewQueue())
        {
            // This queue is never started, so the only effect of enqueueing is the PendingTaggings
            // row that is polled for below.
            before.EnqueueAsset(id);
            await TaggingTestKit.EventuallyAsync(async () =>
            {
                await using var db = env.CreateDb();
                return await db.PendingTaggings.AnyAsync(p => p.AssetId == id);
            });
        }

        var queue = env.Get<TaggingQueue>();
        // The idle wait is subscribed before Start, so the run over the resumed row cannot finish
        // unheard.
        var idle = TaggingTestKit.WaitIdleAsync(queue);
        queue.Start();
        await idle;

        await using var check = env.CreateDb();
        // The Smoke tag shows that the persisted row was picked up and tagged by the started
        // queue.
        Assert.Contains("Smoke", await check.AssetTags.Select(at => at.Tag.Name).ToListAsync());
        Assert.Empty(check.PendingTaggings);
    }
}

/// <summary>A licence that allows AI tagging, to reach the CLIP and learned layers.</summary>
internal sealed class AiTaggingLicense : ILicenseService
{
    /// <summary>
    /// Every check passes and AssetsRemainingInTrial is int.MaxValue, so no limit applies; the
    /// event accessors are empty, so subscribers never hear a change.
    /// </summary>
    public bool IsLicensed => true;
    public LicenseTier CurrentTier => LicenseTier.Pro;
    public int TrialAssetLimit => 500;
    public event EventHandler<LicenseStatus>? LicenseStatusChanged { add { } remove { } }
    public int AssetsRemainingInTrial(int currentAssetCount) => int.MaxValue;
    public bool CanUseAiTagging() => true;
    public Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default) => Task.FromResult(LicenseStatus.Valid);
    public Task ClearAsync() => Task.CompletedTask;
}

/// <summary>Pictures, assets and queue runs for the tagging tests.</summary>
internal static class TaggingTestKit
{
    /// <summary>Adds an asset with its thumbnail made by the environment's ThumbnailService, plus optional manual tags.</summary>
    public static async Task<int> AddAssetAsync(this TestEnvironment env, string path, params (string Name, TagCategory Category)[] manualTags)
    {
        // The thumbnail is made by the environment's ThumbnailService, and its path is taken from
        // the result's Value.
        var thumbnail = await env.Get<IThumbnailService>().GenerateThumbnailAsync(path);
        await using var db = env.CreateDb();
        var asset = new Asset
        {
            FilePath = path, FileName = Path.GetFileName(path), FileType = ".png",
            ThumbnailPath = thumbnail.Value!.ThumbnailPath,
        };
        // Each tuple gets a new Tag entity, marked Manual, on the asset.
        foreach (var (name, category) in manualTags)
            asset.AssetTags.Add(new AssetTag { Tag = new Tag { Name = name, Category = category }, Source = TagSource.Manual });
        db.Assets.Add(asset);
        await db.SaveChangesAsync();
        // The Id is filled in by SaveChangesAsync.
        return asset.Id;
    }

    /// <summary>Runs one asset through the app's started queue and waits until it is idle again.</summary>
    public static async Task TagAsync(this TestEnvironment env, int assetId)
    {
        var queue = env.Get<TaggingQueue>();
        queue.Start();
        // Subscribing after Start but before EnqueueAsset means the drain report for this asset
        // cannot come before the wait listens.
        var idle = WaitIdleAsync(queue);
        queue.EnqueueAsset(assetId);
        await idle;
    }

    /// <summary>A second queue over the same services and database, as after a restart.</summary>
    public static TaggingQueue NewQueue(this TestEnvironment env) => new(
        env.Get<IAutoTaggerService>(), env.Get<IDbContextFactory<AppDbContext>>(),
        env.Get<ClipTaggerService>(), env.Get<TaggingLogger>(), env.Get<ExemplarTagger>());

    /// <summary>Completes when the queue reports it has drained (ProgressChanged with isActive false).</summary>
    public static async Task WaitIdleAsync(TaggingQueue queue)
    {
        // Continuations run asynchronously, so the awaiting test does not continue inside the
        // queue's event raise.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // "done > 0" ignores inactive reports made before any work; TrySetResult tolerates later
        // reports, and the handler stays attached to the queue.
        queue.ProgressChanged += (done, _, active) => { if (!active && done > 0) idle.TrySetResult(); };
        // After 30 seconds without an idle report, WaitAsync throws TimeoutException.
        await idle.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Polls the condition up to 100 times, 50 ms apart (about five seconds), then asserts it once
    /// more; for example, true at the third check returns after two delays.
    /// </summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++) await Task.Delay(50);
        Assert.True(await condition());
    }

    /// <summary>An orange smoke-like blob on a near-black background.</summary>
    public static string DrawSmoke(this TestEnvironment env, string name)
    {
        using var bitmap = new SKBitmap(128, 128);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(8, 8, 8));
            using var paint = new SKPaint { Color = new SKColor(255, 140, 0), IsAntialias = true };
            // A 128×128 canvas cleared to (8, 8, 8) with an antialiased (255, 140, 0) circle of
            // radius 20 at its centre.
            canvas.DrawCircle(64, 64, 20, paint);
        }
        return Save(bitmap, Path.Combine(env.Folder("pictures"), name));
    }

    /// <summary>A picture of one flat colour.</summary>
    public static string DrawFlat(this TestEnvironment env, string name, SKColor color)
    {
        using var bitmap = new SKBitmap(32, 32);
        // Erase fills every pixel with the one colour.
        bitmap.Erase(color);
        return Save(bitmap, Path.Combine(env.Folder("pictures"), name));
    }

    private static string Save(SKBitmap bitmap, string path)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // PNG encoding at quality 100; File.WriteAllBytes overwrites any file already at the path.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
