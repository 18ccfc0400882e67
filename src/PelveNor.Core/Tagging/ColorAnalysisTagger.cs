/*
 * Derives simple color statistics and rule-based tag suggestions from an image thumbnail. Analyze
 * decodes the file, stretches it to 128×128, composites it over black and reads every second pixel
 * on both axes. From those samples it accumulates brightness, saturation and a 12-bucket hue
 * histogram with per-bucket color sums, and the largest buckets become up to three dominant hues
 * via ComputeHueFromRgb. These figures decide whether to suggest Has Alpha, a dark or light
 * background tag with a blend mode, or Warm or Cool. A file that cannot be opened or decoded
 * yields an empty list and stats with null hues and zero averages.
 */
using SkiaSharp;
using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

/// <summary>
/// Hues are whole degrees from 0 to 359, or null where no hue could be found. Brightness is mean
/// luma and saturation is mean HSL saturation, both in the 0 to 1 range.
/// </summary>
public record ColorStats(
    int? DominantHue,
    int? DominantHue2,
    int? DominantHue3,
    float AvgBrightness,
    float AvgSaturation);

public sealed class ColorAnalysisTagger
{
    private const int AnalysisSize = 128;
    private const int SampleStep = 2;

    public (List<TagSuggestion> Suggestions, ColorStats Stats) Analyze(string thumbnailPath)
    {
        var suggestions = new List<TagSuggestion>();
        var stats = new ColorStats(null, null, null, 0, 0);

        try
        {
            using var stream = File.OpenRead(thumbnailPath);
            using var original = SKBitmap.Decode(stream);
            if (original is null) return (suggestions, stats);

            // Stretches the image to a square regardless of aspect ratio. A size of 128 with
            // SampleStep 2 gives a 64×64 grid of 4096 samples.
            using var bitmap = original.Resize(new SKImageInfo(AnalysisSize, AnalysisSize), SKFilterQuality.Low);
            if (bitmap is null) return (suggestions, stats);

            var lowAlphaSamples = 0;
            // Drawing onto a black-cleared canvas makes transparent areas read as black, so the
            // statistics describe the image as seen over black.
            using var composite = new SKBitmap(AnalysisSize, AnalysisSize, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(composite))
            {
                canvas.Clear(SKColors.Black);
                canvas.DrawBitmap(bitmap, 0, 0);
            }
            // Transparency is counted on the resized bitmap rather than the opaque composite. It
            // uses the same sample grid, so the later ratio shares the denominator totalPixels.
            for (var y = 0; y < AnalysisSize; y += SampleStep)
            {
                for (var x = 0; x < AnalysisSize; x += SampleStep)
                {
                    if (bitmap.GetPixel(x, y).Alpha < 128) lowAlphaSamples++;
                }
            }

            double sumBrightness = 0, sumSaturation = 0;
            var darkPixels = 0;
            var brightPixels = 0;
            var chromaticPixels = 0;
            var totalPixels = 0;

            var hueCounts = new int[12];
            var hueSumR = new double[12];
            var hueSumG = new double[12];
            var hueSumB = new double[12];

            double sumR = 0, sumG = 0, sumB = 0;

            for (var y = 0; y < AnalysisSize; y += SampleStep)
            {
                for (var x = 0; x < AnalysisSize; x += SampleStep)
                {
                    var pixel = composite.GetPixel(x, y);
                    totalPixels++;

                    var r = pixel.Red / 255f;
                    var g = pixel.Green / 255f;
                    var b = pixel.Blue / 255f;

                    // These are the Rec. 601 luma weights. A sample under 0.15 counts as dark and
                    // one over 0.90 as bright.
                    var luminance = r * 0.299 + g * 0.587 + b * 0.114;
                    sumBrightness += luminance;
                    if (luminance < 0.15) darkPixels++;
                    if (luminance > 0.90) brightPixels++;

                    var max = Math.Max(r, Math.Max(g, b));
                    var min = Math.Min(r, Math.Min(g, b));
                    var l = (max + min) / 2f;
                    var s = 0f;
                    if (max != min)
                    {
                        var d = max - min;
                        // For example, (1, 0.5, 0) gives l = 0.5, which is not above 0.5, so s = 1
                        // / (1 + 0) = 1.
                        s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
                    }
                    sumSaturation += s;

                    // Near-gray samples, with a spread of 0.05 or less, add nothing to the hue
                    // histogram but still count toward the averages.
                    if (max - min > 0.05f)
                    {
                        chromaticPixels++;
                        float hue;
                        var delta = max - min;
                        // Adding 6 when g < b keeps red-dominant hues positive. For example, (1,
                        // 0, 0.5) gives -0.5 + 6 = 5.5, which is 330° and lands in bucket 11.
                        if (max == r) hue = ((g - b) / delta) + (g < b ? 6 : 0);
                        else if (max == g) hue = ((b - r) / delta) + 2;
                        else hue = ((r - g) / delta) + 4;

                        hue *= 60f;
                        // Twelve buckets of 30° each. For example, (1, 0.5, 0) gives 0.5 × 60 =
                        // 30°, which is bucket 1.
                        var bucket = (int)(hue / 30f) % 12;
                        hueCounts[bucket]++;
                        // The per-bucket color sums let each dominant hue be recomputed from its
                        // bucket's mean color instead of a bucket boundary.
                        hueSumR[bucket] += r;
                        hueSumG[bucket] += g;
                        hueSumB[bucket] += b;
                    }

                    sumR += r;
                    sumG += g;
                    sumB += b;
                }
            }

            // This cannot trigger with the current constants. It keeps the divisions below valid
            // if the grid were ever empty.
            if (totalPixels == 0) return (suggestions, stats);

            var alphaRatio = (double)lowAlphaSamples / totalPixels;
            var avgBrightness = sumBrightness / totalPixels;
            var avgSaturation = sumSaturation / totalPixels;

            int? hue1 = null, hue2 = null, hue3 = null;
            // A bucket must hold at least a tenth of the chromatic samples, and never fewer than
            // two. For example, 900 chromatic samples require 90. Ties keep the lower bucket index
            // first, because OrderByDescending is stable.
            var minBucketPixels = Math.Max(2, chromaticPixels / 10);
            var sortedBuckets = hueCounts
                .Select((count, idx) => (count, idx))
                .Where(b => b.count >= minBucketPixels)
                .OrderByDescending(b => b.count)
                .Take(3)
                .ToList();

            if (sortedBuckets.Count >= 1)
                hue1 = ComputeHueFromRgb(
                    hueSumR[sortedBuckets[0].idx] / sortedBuckets[0].count,
                    hueSumG[sortedBuckets[0].idx] / sortedBuckets[0].count,
                    hueSumB[sortedBuckets[0].idx] / sortedBuckets[0].count);
            if (sortedBuckets.Count >= 2)
                hue2 = ComputeHueFromRgb(
                    hueSumR[sortedBuckets[1].idx] / sortedBuckets[1].count,
                    hueSumG[sortedBuckets[1].idx] / sortedBuckets[1].count,
                    hueSumB[sortedBuckets[1].idx] / sortedBuckets[1].count);
            if (sortedBuckets.Count >= 3)
                hue3 = ComputeHueFromRgb(
                    hueSumR[sortedBuckets[2].idx] / sortedBuckets[2].count,
                    hueSumG[sortedBuckets[2].idx] / sortedBuckets[2].count,
                    hueSumB[sortedBuckets[2].idx] / sortedBuckets[2].count);

            // When no bucket qualifies, the mean color of all samples is used instead. The hue
            // stays null if that mean is near-gray.
            if (hue1 is null && totalPixels > 0)
                hue1 = ComputeHueFromRgb(sumR / totalPixels, sumG / totalPixels, sumB / totalPixels);

            stats = new ColorStats(hue1, hue2, hue3, (float)avgBrightness, (float)avgSaturation);

            // This fires when more than 40% of samples are under half alpha. The background tags
            // are then skipped, since the black composite would make transparent areas read as a
            // dark background.
            var hasAlpha = alphaRatio > 0.4;
            if (hasAlpha)
            {
                suggestions.Add(new TagSuggestion
                {
                    TagName = "Has Alpha",
                    Confidence = 0.95f,
                    Source = TagSource.ColorAnalysis,
                    Category = TagCategory.Type,
                });
            }

            if (!hasAlpha)
            {
                // At most one of Dark BG and Light BG can be added. If 70% of samples are under
                // 0.15, the mean stays below about 0.405. If 70% are over 0.90, the mean is at
                // least 0.63. So no combination of the two tests and their fallbacks can pass for
                // both tags.
                if (darkPixels > totalPixels * 0.7)
                {
                    suggestions.Add(new TagSuggestion { TagName = "Dark BG", Confidence = 0.80f, Source = TagSource.ColorAnalysis, Category = TagCategory.Color, SuggestedBlendMode = BlendMode.Screen });
                }
                else if (avgBrightness < 0.2)
                {
                    suggestions.Add(new TagSuggestion { TagName = "Dark BG", Confidence = 0.55f, Source = TagSource.ColorAnalysis, Category = TagCategory.Color, SuggestedBlendMode = BlendMode.Screen });
                }

                if (brightPixels > totalPixels * 0.7)
                {
                    suggestions.Add(new TagSuggestion { TagName = "Light BG", Confidence = 0.80f, Source = TagSource.ColorAnalysis, Category = TagCategory.Color, SuggestedBlendMode = BlendMode.Multiply });
                }
                else if (avgBrightness > 0.8)
                {
                    suggestions.Add(new TagSuggestion { TagName = "Light BG", Confidence = 0.55f, Source = TagSource.ColorAnalysis, Category = TagCategory.Color, SuggestedBlendMode = BlendMode.Multiply });
                }
            }

            // Warm and Cool both test only the primary hue, so they never appear together. Warm
            // also requires mid-range brightness, and Cool carries no blend mode.
            if (hue1 is >= 20 and <= 50 && avgBrightness >= 0.3 && avgBrightness <= 0.6)
            {
                suggestions.Add(new TagSuggestion { TagName = "Warm", Confidence = 0.70f, Source = TagSource.ColorAnalysis, Category = TagCategory.Color, SuggestedBlendMode = BlendMode.Screen });
            }

            if (hue1 is >= 190 and <= 240)
            {
                suggestions.Add(new TagSuggestion { TagName = "Cool", Confidence = 0.70f, Source = TagSource.ColorAnalysis, Category = TagCategory.Color });
            }
        }
        catch
        {
            // Fail silently — color analysis is optional
        }

        return (suggestions, stats);
    }

    /// <summary>
    /// Returns null when the spread is under 0.02. For example, a mean of (0.8, 0.4, 0.2) gives
    /// (0.2 / 0.6) × 60 = 20°. Rounding can reach 360, which the final modulo maps to 0.
    /// </summary>
    private static int? ComputeHueFromRgb(double r, double g, double b)
    {
        var fr = (float)r;
        var fg = (float)g;
        var fb = (float)b;
        var maxC = Math.Max(fr, Math.Max(fg, fb));
        var minC = Math.Min(fr, Math.Min(fg, fb));
        var delta = maxC - minC;
        if (delta < 0.02f) return null;

        float hueVal;
        if (maxC == fr) hueVal = ((fg - fb) / delta) + (fg < fb ? 6 : 0);
        else if (maxC == fg) hueVal = ((fb - fr) / delta) + 2;
        else hueVal = ((fr - fg) / delta) + 4;

        hueVal *= 60f;
        if (hueVal < 0) hueVal += 360;
        return (int)Math.Round(hueVal) % 360;
    }
}
