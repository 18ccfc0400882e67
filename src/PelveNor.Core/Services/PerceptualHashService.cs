using SkiaSharp;

namespace PelveNor.Core.Services;

/// <summary>
/// 64-bit DCT perceptual hash: the image is shrunk to 32x32 grey, its lowest 8x8 frequencies are
/// taken, and each bit says whether one of them lies above their median. Copies, resized copies
/// and re-encodings land within a few bits of each other; unrelated images differ in about half.
/// Images are decoded exactly as for thumbnails (PSD, EXR, Magick fallback included).
/// </summary>
public sealed class PerceptualHashService : IPerceptualHashService
{
    private const int Size = 32;
    private const int LowFrequencies = 8;

    // Cosines of the 32-point DCT-II for the 8 lowest frequencies, shared by rows and columns.
    private static readonly double[,] Cosines = BuildCosines();

    /// <summary>
    /// Null when the file cannot be decoded; the caller leaves such an asset unhashed and tries
    /// again on its next run.
    /// </summary>
    public Task<ulong?> ComputeHashAsync(string filePath, CancellationToken ct = default)
    {
        return Task.Run(() => ComputeHash(filePath), ct);
    }

    public int HammingDistance(ulong hash1, ulong hash2) =>
        System.Numerics.BitOperations.PopCount(hash1 ^ hash2);

    private static ulong? ComputeHash(string filePath)
    {
        try
        {
            using var original = ThumbnailService.DecodeImage(filePath);
            if (original is null) return null;

            // Mipmapped linear sampling averages the whole image down, so the 32x32 sample does
            // not depend on the source's size.
            using var small = original.Resize(
                new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Premul),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            if (small is null) return null;

            // Luma of the premultiplied colour: transparent areas count as black.
            var luma = new double[Size, Size];
            var bytes = small.Bytes;
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                var i = (y * Size + x) * 4;
                luma[y, x] = 0.299 * bytes[i] + 0.587 * bytes[i + 1] + 0.114 * bytes[i + 2];
            }

            var coefficients = new double[LowFrequencies * LowFrequencies];
            for (var v = 0; v < LowFrequencies; v++)
            for (var u = 0; u < LowFrequencies; u++)
            {
                double sum = 0;
                for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                    sum += luma[y, x] * Cosines[u, x] * Cosines[v, y];
                coefficients[v * LowFrequencies + u] = sum;
            }

            // The DC term (overall brightness) is left out of the median, which it would skew.
            var sorted = coefficients.Skip(1).Order().ToArray();
            var median = sorted[sorted.Length / 2];

            ulong hash = 0;
            for (var i = 0; i < coefficients.Length; i++)
                if (coefficients[i] > median) hash |= 1UL << i;
            return hash;
        }
        catch
        {
            return null;
        }
    }

    private static double[,] BuildCosines()
    {
        var table = new double[LowFrequencies, Size];
        for (var k = 0; k < LowFrequencies; k++)
        for (var n = 0; n < Size; n++)
            table[k, n] = Math.Cos((2 * n + 1) * k * Math.PI / (2 * Size));
        return table;
    }
}
