using System.Security.Cryptography;
using System.Text;
using PelveNor.Core.Models;
using SkiaSharp;

namespace PelveNor.Core.Services;

public class ThumbnailService : IThumbnailService
{
    private const int ThumbnailSize = 256;
    private readonly string _thumbnailDir;

    public ThumbnailService(string? thumbnailDir = null)
    {
        _thumbnailDir = thumbnailDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelveNor", "thumbs");
        Directory.CreateDirectory(_thumbnailDir);
    }

    public string GetThumbnailDirectory() => _thumbnailDir;

    /// <summary>
    /// The token only stops the task from starting; decoding itself does not check it.
    /// </summary>
    public Task<Result<ThumbnailResult>> GenerateThumbnailAsync(string sourceFilePath, CancellationToken ct = default)
    {
        return Task.Run(() => GenerateThumbnail(sourceFilePath), ct);
    }

    public Task<Result<ThumbnailResult>> RegenerateThumbnailAsync(string sourceFilePath, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // Remove existing thumbnail first
            var hash = StablePathHash(sourceFilePath);
            // This name must match the one built in GenerateThumbnail, or the old file would
            // survive and be returned as cached.
            var outName = $"{hash}_{Path.GetFileNameWithoutExtension(sourceFilePath)}.png";
            var outPath = Path.Combine(_thumbnailDir, outName);
            // A delete failure is reported, since generation would otherwise return the stale
            // file as a cache hit.
            try { if (File.Exists(outPath)) File.Delete(outPath); }
            catch (Exception ex) { return Result<ThumbnailResult>.Failure($"Could not remove the old thumbnail: {ex.Message}"); }

            return GenerateThumbnail(sourceFilePath);
        }, ct);
    }

    /// <summary>
    /// Synchronous, for the library scan's worker threads: the scan stores the path on the new
    /// asset, so the file is made here when missing (an existing file is a cache hit). Null when
    /// the image cannot be decoded or written.
    /// </summary>
    public string? GetThumbnailPath(string sourceFilePath)
    {
        var result = GenerateThumbnail(sourceFilePath);
        return result.IsSuccess ? result.Value!.ThumbnailPath : null;
    }

    private Result<ThumbnailResult> GenerateThumbnail(string sourceFilePath)
    {
        try
        {
            var hash = StablePathHash(sourceFilePath);
            var outName = $"{hash}_{Path.GetFileNameWithoutExtension(sourceFilePath)}.png";
            var outPath = Path.Combine(_thumbnailDir, outName);

            // If already exists, return immediately
            if (File.Exists(outPath))
            {
                // A cache hit still returns the original's dimensions, read from headers only so
                // the cost stays low.
                var existingDims = ReadImageDimensions(sourceFilePath);
                return Result<ThumbnailResult>.Success(new ThumbnailResult(outPath, existingDims.w, existingDims.h));
            }

            // Decode source image
            using var original = DecodeImage(sourceFilePath);
            if (original is null)
                return Result<ThumbnailResult>.Failure($"Could not decode image: {sourceFilePath}");

            var origW = original.Width;
            var origH = original.Height;

            // Calculate fit-inside-256px size
            var (w, h) = CalculateFitSize(origW, origH, ThumbnailSize);

            // Resize
            using var resized = original.Resize(new SKImageInfo(w, h), SKFilterQuality.Medium);
            if (resized is null)
                return Result<ThumbnailResult>.Failure($"Could not resize image: {sourceFilePath}");

            // Encode and save
            using var img = SKImage.FromBitmap(resized);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            // OpenWrite does not truncate, but a file at this path did not exist a moment ago.
            using var file = File.OpenWrite(outPath);
            data.SaveTo(file);

            return Result<ThumbnailResult>.Success(new ThumbnailResult(outPath, origW, origH));
        }
        catch (Exception ex)
        {
            return Result<ThumbnailResult>.Failure($"Thumbnail generation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The hash makes same-named files from different folders distinct. Its 4 bytes give 8 hex
    /// characters, for example "3fa0c1b2_sunset.png". The hash is case-sensitive on the path.
    /// </summary>
    private static string StablePathHash(string path)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        return Convert.ToHexString(digest, 0, 4).ToLowerInvariant();
    }

    internal static SKBitmap? DecodeImage(string filePath)
    {
        var ext = Path.GetExtension(filePath);

        // PSD/PSB: use pure-C# PSD decoder (SkiaSharp cannot decode PSD natively).
        if (PsdExtensions.Contains(ext))
            return PsdDecoder.Decode(filePath);

        // EXR: dedicated decoder.
        if (ExrExtensions.Contains(ext))
            return ExrDecoder.Decode(filePath);

        // Try SkiaSharp native decode first (covers PNG, JPG, GIF, BMP, WebP, ICO, etc.).
        try
        {
            using var stream = File.OpenRead(filePath);
            var bmp = SKBitmap.Decode(stream);
            // SkiaSharp returns null for formats it cannot read, so control falls through to
            // ImageMagick.
            if (bmp is not null) return bmp;
        }
        catch { }

        // Fallback: ImageMagick handles formats SkiaSharp may miss.
        return MagickFallbackDecode(filePath);
    }

    internal static SKBitmap? MagickFallbackDecode(string filePath)
    {
        try
        {
            using var magick = new ImageMagick.MagickImage(filePath);
            magick.ColorSpace = ImageMagick.ColorSpace.sRGB;
            // Forcing sRGB at 8-bit depth makes ToByteArray give one byte per channel, 4 per
            // pixel.
            magick.Depth = 8;
            var w = (int)magick.Width;
            var h = (int)magick.Height;
            // Unpremultiplied RGBA bytes map directly onto an Rgba8888 bitmap.
            using var pixels = magick.GetPixelsUnsafe();
            var data = pixels.ToByteArray(ImageMagick.PixelMapping.RGBA);
            // The length check keeps the copy below within the bitmap's w * h * 4 bytes.
            if (data is null || data.Length < w * h * 4) return null;
            var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, bmp.GetPixels(), data.Length);
            return bmp;
        }
        catch { return null; }
    }

    internal static (int w, int h) ReadImageDimensions(string filePath)
    {
        var ext = Path.GetExtension(filePath);

        // PSD/PSB: read dimensions directly from 8BPS header (height@14, width@18, BE).
        if (PsdExtensions.Contains(ext))
        {
            try
            {
                using var stream = File.OpenRead(filePath);
                using var reader = new BinaryReader(stream);
                reader.ReadBytes(14); // skip signature(4) + version(2) + reserved(6) + channels(2)
                var dims = reader.ReadBytes(8);
                // Header bytes 14 to 21 hold height and then width, both big-endian. A value with
                // its top bit set turns negative and falls through.
                var h = (dims[0] << 24) | (dims[1] << 16) | (dims[2] << 8) | dims[3];
                var w = (dims[4] << 24) | (dims[5] << 16) | (dims[6] << 8) | dims[7];
                if (w > 0 && h > 0) return (w, h);
            }
            catch { }
        }

        // EXR: read dimensions from the header.
        if (ExrExtensions.Contains(ext))
        {
            var exrDims = ExrDecoder.ReadDimensions(filePath);
            if (exrDims.w > 0 && exrDims.h > 0) return exrDims;
        }

        // Standard formats: SKCodec reads only the header.
        try
        {
            using var stream = File.OpenRead(filePath);
            using var codec = SKCodec.Create(stream);
            if (codec is not null) return (codec.Info.Width, codec.Info.Height);
        }
        catch { }

        // TIFF, TGA and the rest that DecodeImage hands to ImageMagick: it pings the header only.
        try
        {
            var info = new ImageMagick.MagickImageInfo(filePath);
            return ((int)info.Width, (int)info.Height);
        }
        catch { }

        // Zero for both means the dimensions are unknown; the cached thumbnail is still returned.
        return (0, 0);
    }

    private static (int w, int h) CalculateFitSize(int originalWidth, int originalHeight, int maxSize)
    {
        if (originalWidth <= maxSize && originalHeight <= maxSize)
            return (originalWidth, originalHeight);

        // Aspect ratio is kept. For example, 1024 x 512 gives a scale of 0.25 and a size of 256 x
        // 128. A very thin image keeps at least one pixel on its short side.
        var scale = Math.Min((float)maxSize / originalWidth, (float)maxSize / originalHeight);
        return (Math.Max(1, (int)(originalWidth * scale)), Math.Max(1, (int)(originalHeight * scale)));
    }

    private static readonly HashSet<string> PsdExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".psd", ".psb" };

    private static readonly HashSet<string> ExrExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".exr" };
}
