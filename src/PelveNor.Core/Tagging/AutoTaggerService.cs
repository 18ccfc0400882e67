/*
 * Builds a confidence-ranked list of tag suggestions for an asset by running up to four taggers in
 * order: keyword analysis of the file path, colour analysis of the thumbnail, CLIP suggestions,
 * and exemplar matching on a stored CLIP embedding. Each layer has its own try/catch, so a failing
 * layer is logged and the later layers still run. CleanAndDedup runs again after each layer that
 * can add tags, so the CLIP gate and the final list both see deduplicated results. The method also
 * writes to the asset: colour statistics and, if it has none yet, a serialized CLIP embedding that
 * layer 4 then reads back.
 */
using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

public sealed class AutoTaggerService : IAutoTaggerService
{
    private readonly KeywordTagger _keywordTagger;
    private readonly ColorAnalysisTagger _colorTagger;
    private readonly ClipTaggerService _clipTagger;
    private readonly Licensing.Client.ILicenseService _licenseService;
    private readonly TaggingLogger _logger;
    /// <summary>
    /// Optional; when null, layer 4 is skipped even if the asset has an embedding.
    /// </summary>
    private readonly ExemplarTagger? _exemplarTagger;

    public AutoTaggerService(
        KeywordTagger keywordTagger,
        ColorAnalysisTagger colorTagger,
        ClipTaggerService clipTagger,
        Licensing.Client.ILicenseService licenseService,
        TaggingLogger logger,
        ExemplarTagger? exemplarTagger = null)
    {
        _keywordTagger = keywordTagger;
        _colorTagger = colorTagger;
        _clipTagger = clipTagger;
        _licenseService = licenseService;
        _logger = logger;
        _exemplarTagger = exemplarTagger;
    }

    public async Task<List<TagSuggestion>> SuggestTagsAsync(Asset asset)
    {
        var results = new List<TagSuggestion>();
        _logger.LogAssetStart(asset.Id, asset.FileName, asset.FilePath);

        // Layer 1: Keyword matching
        try
        {
            var keywordResults = _keywordTagger.Analyze(asset.FilePath);
            results.AddRange(keywordResults);
            _logger.LogLayerResult("Keyword", keywordResults);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so colour analysis still runs on a keyword
            // failure.
            _logger.LogLayerError("Keyword", ex);
        }

        // Layer 2: Color analysis (requires thumbnail)
        if (!string.IsNullOrEmpty(asset.ThumbnailPath) && File.Exists(asset.ThumbnailPath))
        {
            try
            {
                var (colorResults, stats) = _colorTagger.Analyze(asset.ThumbnailPath);
                results.AddRange(colorResults);
                _logger.LogLayerResult("ColorAnalysis", colorResults);

                // The asset's colour statistics change only when analysis succeeds; with no
                // thumbnail or on an exception, earlier values stay as they were.
                asset.DominantHue = stats.DominantHue;
                asset.DominantHue2 = stats.DominantHue2;
                asset.DominantHue3 = stats.DominantHue3;
                asset.AvgBrightness = stats.AvgBrightness;
                asset.AvgSaturation = stats.AvgSaturation;
            }
            catch (Exception ex)
            {
                _logger.LogLayerError("ColorAnalysis", ex);
            }
        }
        else
        {
            _logger.LogLayerSkipped("ColorAnalysis", "no thumbnail");
        }

        // Dedupe and clean before deciding about CLIP
        results = CleanAndDedup(results);

        // Layer 3: CLIP — run whenever layers 1+2 didn't already resolve everything.
        // Gate on: >=2 type tags AND at least one high-confidence background. Anything worse
        // means CLIP is still needed for background/style judgment.
        int typeCount = results.Count(r => r.Category == TagCategory.Type);
        // Any suggestion with a blend mode counts here, whatever its category. Example: two Type
        // tags plus a blend-mode tag at 0.8 gives clipNeeded false; the same tag at 0.7 makes it
        // true.
        bool hasHighConfBg = results.Any(r => r.SuggestedBlendMode.HasValue && r.Confidence >= 0.75f);
        bool clipNeeded = typeCount < 2 || !hasHighConfBg;
        bool licensed = _licenseService.CanUseAiTagging();
        bool available = _clipTagger.IsAvailable;
        _logger.LogClipDecision(typeCount, hasHighConfBg, clipNeeded, licensed, available);

        // All three conditions must hold; the else branches below log only the first reason for
        // skipping, in the order need, licence, availability.
        if (clipNeeded && licensed && available)
        {
            try
            {
                var clipResults = await _clipTagger.SuggestAsync(asset.FilePath);
                results.AddRange(clipResults);
                _logger.LogLayerResult("CLIP", clipResults);

                // Re-clean: CLIP may have added tags that conflict with keyword/color
                results = CleanAndDedup(results);
            }
            catch (Exception ex)
            {
                _logger.LogLayerError("CLIP", ex);
            }
        }
        else if (!clipNeeded)
        {
            _logger.LogLayerSkipped("CLIP", "layers 1+2 sufficient");
        }
        else if (!licensed)
        {
            _logger.LogLayerSkipped("CLIP", "not licensed");
        }
        else
        {
            _logger.LogLayerSkipped("CLIP", "model not available");
        }

        // Compute CLIP embedding for the asset (stored for future exemplar matching)
        if (licensed && _clipTagger.IsAvailable && asset.ClipEmbedding == null)
        {
            try
            {
                // This runs even when the CLIP layer was skipped as unneeded, because it depends
                // only on licence and availability. The thumbnail is used when present, otherwise
                // the original file. An asset that already has an embedding keeps it.
                string embeddingPath = !string.IsNullOrEmpty(asset.ThumbnailPath) && File.Exists(asset.ThumbnailPath)
                    ? asset.ThumbnailPath
                    : asset.FilePath;
                var embedding = _clipTagger.ComputeImageEmbedding(embeddingPath);
                if (embedding != null)
                    asset.ClipEmbedding = ClipTaggerService.SerializeEmbedding(embedding);
            }
            catch (Exception ex)
            {
                _logger.LogLayerError("CLIP Embedding", ex);
            }
        }

        // Layer 4: Exemplar matching
        if (licensed && _exemplarTagger != null && asset.ClipEmbedding != null)
        {
            try
            {
                // If the stored bytes deserialize to null, the layer is skipped without logging.
                var embedding = ClipTaggerService.DeserializeEmbedding(asset.ClipEmbedding);
                if (embedding != null)
                {
                    var exemplarResults = await _exemplarTagger.SuggestAsync(embedding);
                    results.AddRange(exemplarResults);
                    _logger.LogLayerResult("Exemplar", exemplarResults);
                    results = CleanAndDedup(results);
                }
            }
            catch (Exception ex)
            {
                _logger.LogLayerError("Exemplar", ex);
            }
        }

        // Sort by confidence descending
        return results.OrderByDescending(r => r.Confidence).ToList();
    }

    /// <summary>
    /// Mutates the list it is given through RemoveAll and returns a new list. Suggestions are
    /// grouped by case-insensitive name, and the one with the highest confidence is kept along with
    /// its own spelling. Example: "dark bg" at 0.9 and "Dark BG" at 0.6 leave only "dark bg" at
    /// 0.9.
    /// </summary>
    private static List<TagSuggestion> CleanAndDedup(List<TagSuggestion> results)
    {
        // Remove any stray BlendMode-category suggestions
        results.RemoveAll(r => r.Category == TagCategory.BlendMode);

        var deduped = results
            .GroupBy(r => r.TagName.ToLowerInvariant())
            .Select(g => g.OrderByDescending(r => r.Confidence).First())
            .ToList();

        // "Dark BG" and "Light BG" are mutually exclusive primary BG colors.
        if (deduped.Any(r => r.TagName == "Dark BG")) deduped.RemoveAll(r => r.TagName == "Black");
        // These exclusions compare names exactly and case-sensitively. After the merge in the
        // example above, "dark bg" would not remove "Black".
        if (deduped.Any(r => r.TagName == "Light BG")) deduped.RemoveAll(r => r.TagName == "Silver/White");

        return deduped;
    }
}
