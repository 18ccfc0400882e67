using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

/// <summary>
/// A small, personal exemplar-based suggester. It builds one visual prototype
/// (centroid) per tag from the assets the USER explicitly labeled, then scores a
/// new asset's CLIP embedding against those prototypes by cosine similarity.
///
/// This is deliberately NOT zero-shot: it only knows the tags the user has actually
/// used, so it suggests their terminology and never a generic label set.
/// It is an additive suggestion source; it never rejects, decays, or auto-confirms
/// anything, and it yields an empty list until the library has enough labeled
/// examples (so it is inert on a cold start).
/// </summary>
public sealed class ExemplarTagger
{
    /// <summary>A tag needs at least this many visual examples before it gets a prototype (noise floor).</summary>
    internal const int MinExemplars = 3;

    /// <summary>Minimum cosine similarity (over length-1 CLIP vectors) to count as a match.</summary>
    internal const float MinCosine = 0.72f;

    /// <summary>How many prototypes an asset can resemble before we stop — enough to cover compound scenes.</summary>
    internal const int MaxSuggestions = 3;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly TaggingLogger? _logger;
    private readonly object _cacheLock = new();

    private List<TagPrototype>? _prototypes;
    // Counts Invalidate calls, so a build that read the labels before one is not cached.
    private int _generation;

    public ExemplarTagger(IDbContextFactory<AppDbContext> dbFactory, TaggingLogger? logger = null)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// Drops the cached prototypes so the next query rebuilds them from the DB.
    /// Must be called whenever a tag gains or loses a manual label, so the suggester
    /// reflects new corrections immediately instead of serving a stale snapshot.
    public void Invalidate()
    {
        lock (_cacheLock) { _prototypes = null; _generation++; }
    }

    /// <summary>
    /// Suggests tags for an asset from its own CLIP embedding. Returns an empty
    /// list when there is nothing discriminative to say (no prototypes, or no tag
    /// resembles this embedding closely enough) — so it never pollutes the union
    /// with weak guesses on a cold or sparse library.
    /// </summary>
    public async Task<List<TagSuggestion>> SuggestAsync(float[] imageEmbedding)
    {
        var prototypes = await GetPrototypesAsync();
        if (prototypes.Count == 0)
            return new List<TagSuggestion>();

        // The query is normalized here so the dot product below is a cosine in [-1, 1], comparable
        // with MinCosine.
        var query = Normalize(imageEmbedding);
        // Scores below 0.72 are dropped before the top three are taken, so fewer than three, or
        // none, may come back.
        return prototypes
            .Select(p => (proto: p, score: Dot(query, p.Vector)))
            .Where(x => x.score >= MinCosine)
            .OrderByDescending(x => x.score)
            .Take(MaxSuggestions)
            .Select(x => new TagSuggestion
            {
                TagName = x.proto.TagName,
                Category = x.proto.Category,
                Confidence = x.score,
                Source = TagSource.Learned
            })
            .ToList();
    }

    private async Task<List<TagPrototype>> GetPrototypesAsync()
    {
        int generation;
        lock (_cacheLock)
        {
            // Checked under the lock, but the build below runs outside it so no await happens
            // while the lock is held.
            if (_prototypes != null) return _prototypes;
            generation = _generation;
        }

        var built = await BuildPrototypesFromDbAsync();
        lock (_cacheLock)
        {
            // Two callers can build at once; the first result stored wins, so every caller gets
            // the same list. A build that lands after Invalidate is used once but not cached.
            if (generation != _generation) return built;
            _prototypes ??= built;
            return _prototypes;
        }
    }

    private async Task<List<TagPrototype>> BuildPrototypesFromDbAsync()
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Positive examples only: explicit manual labels, or model tags the user
            // clicked to confirm. Rejected tags and unreviewed model output are
            // excluded — those are the model's own errors, not ground truth.
            var rows = await db.AssetTags
                .Where(at => at.Source == TagSource.Manual || at.IsConfirmedByUser)
                .Where(at => at.Asset.ClipEmbedding != null)
                .Select(at => new
                {
                    Name = at.Tag.Name,
                    at.Tag.Category,
                    // Project just the bytes (avoid hydrating whole Asset rows).
                    ClipEmbedding = at.Asset.ClipEmbedding
                })
                .ToListAsync();

            var examples = rows
                .Select(r => (r.Name, r.Category, Vec: ClipTaggerService.DeserializeEmbedding(r.ClipEmbedding)))
                .Where(r => r.Vec != null)
                .ToList();

            var prototypes = new List<TagPrototype>();
            // Grouping by name and category together means the same name under two categories
            // gives two separate prototypes.
            foreach (var group in examples.GroupBy(e => (e.Name, e.Category)))
            {
                var vectors = group.Select(g => g.Vec!).ToList();
                // With MinExemplars = 3, a tag labeled on two assets gives no prototype and is
                // never suggested.
                if (vectors.Count < MinExemplars) continue; // too few to be a stable prototype

                prototypes.Add(new TagPrototype(group.Key.Name, group.Key.Category, BuildCentroid(vectors)));
            }

            // The second count is the rows read, including any whose embedding failed to
            // deserialize.
            _logger?.LogMessage($"[Exemplar] built {prototypes.Count} prototypes from {rows.Count} labeled examples");
            return prototypes;
        }
        catch (Exception ex)
        {
            // Any failure yields an empty list, which is cached like a real result, so suggestions
            // stay empty until Invalidate is called.
            _logger?.LogMessage($"[Exemplar] prototype build failed (non-fatal): {ex.Message}");
            return new List<TagPrototype>();
        }
    }

    /// <summary>
    /// Mean of the provided length-1 vectors, renormalized back to unit length.
    /// Averaging in then renormalizing keeps every prototype on the same unit
    /// hypersphere as the query CLIP embedding, so a plain dot product is a
    /// meaningful cosine similarity rather than a magnitude-biased one.
    /// </summary>
    internal static float[] BuildCentroid(IReadOnlyList<float[]> vectors)
    {
        // Assumes a non-empty list whose vectors all share the first one's length; the only caller
        // passes at least MinExemplars vectors.
        int dim = vectors[0].Length;
        var sum = new float[dim];
        foreach (var v in vectors)
        {
            // Each example is normalized first so one long vector can't pull the mean toward
            // itself.
            var n = Normalize(v);
            for (int i = 0; i < dim; i++) sum[i] += n[i];
        }
        return Normalize(sum);
    }

    internal static float[] Normalize(float[] v)
    {
        double norm = 0;
        foreach (var x in v) norm += x * x;
        norm = Math.Sqrt(norm);
        // A zero vector can't be scaled to unit length; a copy is returned as is, so its dot
        // product with anything is 0 and it never reaches MinCosine.
        if (norm < 1e-12) return (float[])v.Clone();

        var result = new float[v.Length];
        for (int i = 0; i < v.Length; i++) result[i] = (float)(v[i] / norm);
        return result;
    }

    internal static float Dot(float[] a, float[] b)
    {
        float sum = 0;
        // Vectors of unequal length are compared over the shared prefix only, with no error
        // raised.
        int len = Math.Min(a.Length, b.Length);
        for (int i = 0; i < len; i++) sum += a[i] * b[i];
        return sum;
    }

    private sealed record TagPrototype(string TagName, TagCategory Category, float[] Vector);
}
