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
}
