using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// What the folder-collection scan reads from a file before importing it: the series and episode
/// its name gives, its pixel size and its media kind.
/// </summary>
public interface IMetadataService
{
    /// <summary>Series name from a file name such as "Intro - 3.png" or "leak_012.png", or null.</summary>
    Task<string?> DetectSeriesNameAsync(string filePath, CancellationToken ct = default);

    /// <summary>Episode or frame number from the same file-name patterns, or null.</summary>
    Task<int?> DetectEpisodeNumberAsync(string filePath, CancellationToken ct = default);

    /// <summary>Pixel size read from the image header, or null when the file can't be decoded.</summary>
    Task<StreamingOverlayDimensions?> GetDimensionsAsync(string filePath, CancellationToken ct = default);

    /// <summary>Media kind from the file extension.</summary>
    Task<MediaType> DetectMediaTypeAsync(string filePath, CancellationToken ct = default);
}
