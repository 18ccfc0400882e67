/*
 * Tests EmbeddingSearchService over assets whose CLIP embeddings are written straight into the
 * database, without thumbnails or the tagging queue. Text search needs AiTaggingLicense and
 * TinyClipModels installed under ModelsRoot, and it embeds flat red, green and blue pictures
 * through ClipTaggerService. Find-similar needs neither, because it works on hand-made four-value
 * vectors.
 */
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>EmbeddingSearchService over stored CLIP embeddings: text search and find-similar.</summary>
public sealed class TaggingSearchTests
{
    [Fact]
    public async Task TextSearch_RanksTheMatchingAssetFirst()
    {
        // The AI licence lets ClipTaggerService compute embeddings, and the tiny models are put
        // where ClipModelManager looks.
        await using var env = await TestEnvironment.CreateAsync(new AiTaggingLicense());
        TinyClipModels.Install(env.ModelsRoot);
        var clip = env.Get<ClipTaggerService>();
        var ids = new Dictionary<string, int>();
        foreach (var (name, color) in new[] { ("red", SKColors.Red), ("green", SKColors.Lime), ("blue", SKColors.Blue) })
        {
            var path = env.DrawFlat(name + ".png", color);
            // The `!` expects an embedding, which holds once the models are installed.
            ids[name] = await AddWithEmbeddingAsync(env, path, clip.ComputeImageEmbedding(path)!);
        }
        var search = env.Get<EmbeddingSearchService>();

        // A short query goes through the averaged templates, a longer one is embedded as it is.
        var shortQuery = await search.SearchByTextAsync("snowflakes");
        var longQuery = await search.SearchByTextAsync("a flickering red flame");
        // One score per asset with an embedding, so three here.
        var scores = await search.GetTextScoresAsync("snowflakes");

        Assert.Equal(ids["green"], shortQuery[0].AssetId);
        Assert.Equal(ids["red"], longQuery[0].AssetId);
        // Only the three stored assets are scored.
        Assert.Equal(3, scores.Count);
        Assert.Equal(ids["green"], scores.MaxBy(kv => kv.Value).Key);
    }

    [Fact]
    public async Task FindSimilar_ReturnsExactlyMaxResults_WithoutTheReference()
    {
        await using var env = await TestEnvironment.CreateAsync();
        // Against the reference, the dot products are 0.9, 0.6, 0 and 0; cosine gives the same
        // order. So with two results only close and then near qualify, and the reference must not
        // appear, although it matches itself exactly.
        var reference = await AddWithEmbeddingAsync(env, "ref.png", [1f, 0f, 0f, 0f]);
        var closest = await AddWithEmbeddingAsync(env, "close.png", [0.9f, 0.1f, 0f, 0f]);
        var next = await AddWithEmbeddingAsync(env, "near.png", [0.6f, 0.4f, 0f, 0f]);
        await AddWithEmbeddingAsync(env, "far.png", [0f, 1f, 0f, 0f]);
        await AddWithEmbeddingAsync(env, "away.png", [0f, 0f, 1f, 0f]);

        var hits = await env.Get<EmbeddingSearchService>().FindSimilarAsync(reference, maxResults: 2);

        Assert.Equal([closest, next], hits.Select(h => h.AssetId));
    }

    /// <summary>
    /// Stores the vector in ClipTaggerService's serialized form on a bare asset, with no file on
    /// disk needed.
    /// </summary>
    private static async Task<int> AddWithEmbeddingAsync(TestEnvironment env, string path, float[] embedding)
    {
        await using var db = env.CreateDb();
        var asset = new Asset
        {
            FilePath = path, FileName = Path.GetFileName(path), FileType = ".png",
            ClipEmbedding = ClipTaggerService.SerializeEmbedding(embedding),
        };
        db.Assets.Add(asset);
        await db.SaveChangesAsync();
        return asset.Id;
    }
}
