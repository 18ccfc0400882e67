using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Tagging;

namespace PelveNor.Core.Services;

/// <summary>
/// Ranks assets by cosine similarity between a CLIP text embedding and each
/// asset's stored image embedding. Complements filename-substring search so
/// queries like "dusty" or "bokeh" surface pictures whose content matches the
/// word even when the word isn't in the filename.
///
/// Short single/two-word queries are dramatically sharper when padded with
/// a photography-context template.
/// </summary>
public sealed class EmbeddingSearchService
{
    // Short queries ("warm", "wood", "dusty") embed weakly compared with
    // longer phrases. Appending one of these templates and averaging
    // the resulting embeddings pulls the vectors toward the places where
    // captured tag text clusters, producing much cleaner retrieval.
    private static readonly string[] ShortQueryTemplates =
    {
        "a {0} overlay on dark background",
        "a {0} effect for photo compositing",
        "a {0} texture or overlay",
        "{0}",
    };

    private readonly ClipTaggerService _clip;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public EmbeddingSearchService(ClipTaggerService clip, IDbContextFactory<AppDbContext> dbFactory)
    {
        _clip = clip;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns assets ranked by similarity, same (id, score) shape as
    /// UserTagService.FindByTagQueryAsync so both paths slot into the same
    /// merge pipeline.
    /// </summary>
    public async Task<List<(int AssetId, float Score)>> SearchByTextAsync(string query, int maxResults = 50)
    {
        string trimmed = query.Trim();
        // Only spaces separate words here. Queries of two words or fewer, including blank ones,
        // take the templated averaging path.
        int wordCount = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        // For short queries, average embeddings from the raw query plus a
        // handful of photo-context templates. Embedding "a warm overlay on
        // dark background" pulls the vector toward where existing captions
        // live.
        float[]? queryEmbedding = wordCount <= 2
            ? ComputeAveragedEmbedding(trimmed)
            : _clip.ComputeTextEmbedding(trimmed);

        // With no query embedding there is nothing to rank, so an empty list is returned instead
        // of an exception.
        if (queryEmbedding is null) return new List<(int, float)>();

        return await RankBySimilarityAsync(queryEmbedding, maxResults);
    }

    /// <summary>
    /// Computes the raw cosine similarity between the query and every
    /// embedded asset, without the limit cut that SearchByTextAsync applies.
    /// Used by SemanticCombine to feed AND-mode scoring: intersect with
    /// user-tag hits, then rank by the sum of the two raw scores so the top
    /// result reflects both signals.
    /// </summary>
    public async Task<Dictionary<int, float>> GetTextScoresAsync(string query)
    {
        string trimmed = query.Trim();
        int wordCount = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        float[]? queryEmbedding = wordCount <= 2
            ? ComputeAveragedEmbedding(trimmed)
            : _clip.ComputeTextEmbedding(trimmed);
        if (queryEmbedding is null) return new Dictionary<int, float>();

        // Each call creates its own context and disposes it on return, so concurrent searches
        // share no tracking state.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.Assets
            .Where(a => a.ClipEmbedding != null)
            .Select(a => new { a.Id, a.ClipEmbedding })
            .ToListAsync();

        // Capacity is preset to the row count, which is the most entries this dictionary can hold.
        var scores = new Dictionary<int, float>(rows.Count);
        foreach (var row in rows)
        {
            // Rows whose stored blob fails to deserialize are dropped silently, so the dictionary
            // can hold fewer entries than rows.
            float[]? imageEmb = ClipTaggerService.DeserializeEmbedding(row.ClipEmbedding!);
            if (imageEmb is null) continue;
            // The raw score is neither thresholded nor clamped. It can be negative, and the
            // AND-mode sum depends on these unmodified values.
            scores[row.Id] = DotProduct(queryEmbedding, imageEmb);
        }
        return scores;
    }

    /// <summary>
    /// Asset-to-asset similarity: loads the reference image's embedding and
    /// ranks every other asset's embedding by cosine similarity. Used for
    /// "show me photos like this" navigation. Excludes the reference asset
    /// itself from the results.
    /// </summary>
    public async Task<List<(int AssetId, float Score)>> FindSimilarAsync(int assetId, int maxResults = 20)
    {
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        var self = await db.Assets
            .Where(a => a.Id == assetId && a.ClipEmbedding != null)
            .Select(a => new { a.ClipEmbedding })
            .FirstOrDefaultAsync();
        // A missing asset and an asset with no stored embedding both give an empty result.
        if (self?.ClipEmbedding is null) return new List<(int, float)>();

        float[]? queryEmbedding = ClipTaggerService.DeserializeEmbedding(self.ClipEmbedding);
        if (queryEmbedding is null) return new List<(int, float)>();

        return await RankBySimilarityAsync(queryEmbedding, maxResults, excludeId: assetId);
    }

    /// <summary>
    /// Core ranking loop. Walks every asset with a stored CLIP image
    /// embedding, computes cosine similarity with the query, and keeps the
    /// top maxResults. Dot product is cosine similarity directly (both
    /// sides already L2-normalised).
    /// </summary>
    private async Task<List<(int AssetId, float Score)>> RankBySimilarityAsync(float[] queryEmbedding,
                                                                              int maxResults,
                                                                              int? excludeId = null)
    {
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        // Every embedded asset is loaded into memory, so the cost of a search grows with the size
        // of the library.
        var rows = await db.Assets
            .Where(a => a.ClipEmbedding != null)
            .Select(a => new { a.Id, a.ClipEmbedding })
            .ToListAsync();

        var scored = new List<(int AssetId, float Score)>(rows.Count);
        foreach (var row in rows)
        {
            // The reference asset is skipped before Take, so it never takes up one of the
            // maxResults slots.
            if (excludeId.HasValue && row.Id == excludeId.Value) continue;
            float[]? imageEmb = ClipTaggerService.DeserializeEmbedding(row.ClipEmbedding!);
            if (imageEmb is null) continue;
            float score = DotProduct(queryEmbedding, imageEmb);
            scored.Add((row.Id, score));
        }

        // OrderByDescending is stable, so tied scores keep the order the rows came from the
        // database.
        return scored
            .OrderByDescending(r => r.Score)
            .Take(maxResults)
            .ToList();
    }

    private float[]? ComputeAveragedEmbedding(string query)
    {
        float[]? sum = null;
        int count = 0;
        foreach (string template in ShortQueryTemplates)
        {
            string prompt = string.Format(template, query);
            float[]? emb = _clip.ComputeTextEmbedding(prompt);
            if (emb is null) continue;

            // The buffer is sized from the first template that embeds successfully. Failed
            // templates are skipped and not counted, so if 3 of 4 succeed the sum is divided by 3.
            sum ??= new float[emb.Length];
            for (int i = 0; i < emb.Length; i++) sum[i] += emb[i];
            count++;
        }
        // This returns null when every template failed, which callers turn into an empty result.
        if (sum is null || count == 0) return null;

        // Average + re-normalise. CLIP vectors are unit-length in theory;
        // averaging breaks that, so we scale back down before returning.
        float length = 0;
        for (int i = 0; i < sum.Length; i++)
        {
            sum[i] /= count;
            length += sum[i] * sum[i];
        }
        length = MathF.Sqrt(length);
        // A zero-length average is left as is, which avoids dividing by zero and producing NaN.
        if (length > 0)
            for (int i = 0; i < sum.Length; i++) sum[i] /= length;
        return sum;
    }

    private static float DotProduct(float[] a, float[] b)
    {
        float sum = 0f;
        // Vectors of different lengths are scored over their shared prefix only, so a dimension
        // mismatch yields a partial score instead of throwing.
        int len = Math.Min(a.Length, b.Length);
        for (int i = 0; i < len; i++) sum += a[i] * b[i];
        return sum;
    }
}
