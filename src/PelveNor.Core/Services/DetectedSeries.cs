using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// A detected image series (animation frame run) within a folder.
/// </summary>
public sealed record DetectedSeries(string Stem, IReadOnlyList<int> AssetIds)
{
    /// <summary>
    /// Number of assets in the series, equal to the length of AssetIds.
    /// </summary>
    public int Count => AssetIds.Count;

    /// <summary>
    /// A "Name - N" series found by LibraryService.DetectSeriesAsync(minEpisodes): its name is the
    /// Stem, and it also carries the media kind, the member paths in episode order and their folder.
    /// </summary>
    public DetectedSeries(string SeriesName, MediaType MediaType, List<string> FilePaths, string SuggestedRootPath, IReadOnlyList<int> AssetIds)
        : this(SeriesName, AssetIds)
    {
        this.MediaType = MediaType;
        this.FilePaths = FilePaths;
        this.SuggestedRootPath = SuggestedRootPath;
    }

    public string SeriesName => Stem;
    public MediaType MediaType { get; init; }
    public List<string> FilePaths { get; init; } = new();
    public string? SuggestedRootPath { get; init; }
}
