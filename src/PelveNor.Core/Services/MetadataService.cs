using System.Text.RegularExpressions;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// Reads series, episode, size and media kind from a file's name and header. Nothing here opens
/// more than the header, so it is cheap enough to call for every file of a scan.
/// </summary>
public sealed class MetadataService : IMetadataService
{
    // "Intro - 3", "Intro - 3 Pink", "Vacation 2024 - 6": the name before the last " - N".
    private static readonly Regex DashEpisode = new(@"^(?<name>.+)\s+-\s+(?<num>\d+)(?:\s.*)?$", RegexOptions.Compiled);

    // "leak_012", "leak 01", "leak.7", "leak-3", "leak001": a trailing frame number, separators
    // before it optional, after a name that is more than digits and separators ("2024" is none).
    // LibraryService.ExtractStem reads series stems with it too.
    internal static readonly Regex TrailingNumber = new(@"^(?<name>.*?[^\d\s_.\-].*?)(?<![\s_.\-])[\s_.\-]*(?<num>\d+)$", RegexOptions.Compiled);

    public Task<string?> DetectSeriesNameAsync(string filePath, CancellationToken ct = default)
        => Task.FromResult(Match(filePath)?.Groups["name"].Value.Trim());

    public Task<int?> DetectEpisodeNumberAsync(string filePath, CancellationToken ct = default)
    {
        var match = Match(filePath);
        // Numbers too long for an int are not episode numbers (dates, hashes).
        int? episode = match != null && int.TryParse(match.Groups["num"].Value, out var n) ? n : null;
        return Task.FromResult(episode);
    }

    public Task<StreamingOverlayDimensions?> GetDimensionsAsync(string filePath, CancellationToken ct = default)
    {
        var (width, height) = ReadImageSize(filePath);
        StreamingOverlayDimensions? dims = width > 0 && height > 0
            ? new StreamingOverlayDimensions { Width = width, Height = height, AspectRatio = AspectRatioOf(width, height) }
            : null;
        return Task.FromResult(dims);
    }

    public Task<MediaType> DetectMediaTypeAsync(string filePath, CancellationToken ct = default)
        => Task.FromResult(MediaTypeFromExtension(Path.GetExtension(filePath)));

    /// <summary>
    /// Width and height from the image header, read the way the thumbnailer reads it (PSD/PSB and
    /// EXR headers, SkiaSharp's codec, ImageMagick for TIFF, TGA and the rest), or (0, 0) for
    /// unreadable and missing files.
    /// </summary>
    public static (int Width, int Height) ReadImageSize(string filePath) => ThumbnailService.ReadImageDimensions(filePath);

    public static MediaType MediaTypeFromExtension(string extension) => extension.TrimStart('.').ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => MediaType.JPG,
        "png" => MediaType.PNG,
        "gif" => MediaType.GIF,
        "webp" => MediaType.WebP,
        "svg" => MediaType.SVG,
        "mp4" => MediaType.MP4,
        "webm" => MediaType.WebM,
        "mov" => MediaType.MOV,
        "avi" => MediaType.AVI,
        "mp3" => MediaType.MP3,
        "wav" => MediaType.WAV,
        "ogg" => MediaType.OGG,
        "flac" => MediaType.FLAC,
        _ => MediaType.Unknown,
    };

    /// <summary>Reduced ratio such as "16-9" (1920×1080) or "1-1".</summary>
    private static string AspectRatioOf(int width, int height)
    {
        int a = width, b = height;
        while (b != 0) (a, b) = (b, a % b);
        return $"{width / a}-{height / a}";
    }

    private static Match? Match(string filePath)
    {
        var stem = Path.GetFileNameWithoutExtension(filePath);
        var match = DashEpisode.Match(stem);
        if (!match.Success) match = TrailingNumber.Match(stem);
        return match.Success ? match : null;
    }
}
