namespace PelveNor.Core.Models;

/// <summary>
/// Library figures for the analytics view. The totals and distributions come from
/// LibraryService.GetStatsAsync (the 13-value constructor); the size, placement, source and tag
/// breakdowns from GetLibraryStatsAsync; the media breakdown from the folder-collection scan.
/// GetLibraryStatsAsync fills all of them on one object.
/// </summary>
public class LibraryStats
{
    public LibraryStats() { }

    public LibraryStats(
        int totalAssets, int totalTags, int totalCollections, int totalWatchedFolders,
        List<(string Name, int Count)> topTags,
        List<(string FileName, string FilePath, int TimesPlaced)> topMostUsed,
        Dictionary<string, int> colorDistribution,
        Dictionary<string, int> blendModeDistribution,
        int[] ratingDistribution,
        int favoritedCount, int taggedCount, int inCollectionCount,
        Dictionary<string, int> fileTypeDistribution)
    {
        TotalAssets = totalAssets;
        TotalTags = totalTags;
        TotalCollections = totalCollections;
        TotalWatchedFolders = totalWatchedFolders;
        TopTags = topTags;
        TopMostUsed = topMostUsed;
        ColorDistribution = colorDistribution;
        BlendModeDistribution = blendModeDistribution;
        RatingDistribution = ratingDistribution;
        FavoritedCount = favoritedCount;
        TaggedCount = taggedCount;
        InCollectionCount = inCollectionCount;
        FileTypeDistribution = fileTypeDistribution;
    }

    // Totals and distributions.
    public int TotalAssets { get; set; }
    public int TotalTags { get; set; }
    public int TotalCollections { get; set; }
    public int TotalWatchedFolders { get; set; }
    public List<(string Name, int Count)> TopTags { get; set; } = new();
    public List<(string FileName, string FilePath, int TimesPlaced)> TopMostUsed { get; set; } = new();
    public Dictionary<string, int> ColorDistribution { get; set; } = new();
    public Dictionary<string, int> BlendModeDistribution { get; set; } = new();
    /// <summary>Count of assets per rating 0-5, indexed by rating.</summary>
    public int[] RatingDistribution { get; set; } = new int[6];
    public int FavoritedCount { get; set; }
    public int TaggedCount { get; set; }
    public int InCollectionCount { get; set; }
    public Dictionary<string, int> FileTypeDistribution { get; set; } = new();

    // Size, placement, source and tag breakdowns.
    public long TotalSize { get; set; }
    /// <summary>Assets saved from a pin through the browser extension (SourceUrl set).</summary>
    public int TotalPins { get; set; }
    public int NeverPlacedCount { get; set; }
    public int NeedsIndexingCount { get; set; }
    public int DuplicateCount { get; set; }
    public List<(string? Source, int Count)> SourceCounts { get; set; } = new();
    public List<(string Tag, int Count)> TagCounts { get; set; } = new();
    public List<(string Format, int Count)> FormatBreakdown { get; set; } = new();
    public List<(string Orientation, int Count)> OrientationBreakdown { get; set; } = new();
    public Dictionary<string, int> ColorCounts { get; set; } = new();
    public int IsPhotoCount { get; set; }
    public int IsAiCount { get; set; }
    public int IsTextCount { get; set; }
    public int IsGradientCount { get; set; }
    public List<(string Subject, int Count)> SubjectCounts { get; set; } = new();
    public List<(string Style, int Count)> StyleCounts { get; set; } = new();

    // Media breakdown.
    public long TotalSizeBytes { get; set; }
    public Dictionary<MediaType, int> AssetsByType { get; set; } = new();
    public Dictionary<string, int> AssetsByExtension { get; set; } = new();
    public Dictionary<string, int> AssetsByAspectRatio { get; set; } = new();
    public Dictionary<string, int> AssetsByResolution { get; set; } = new();

    /// <summary>
    /// Copies the totals and distributions of <paramref name="counts"/> and the media breakdown
    /// of <paramref name="media"/> onto this object, leaving its own breakdowns as they are.
    /// </summary>
    public void Merge(LibraryStats counts, LibraryStats media)
    {
        TotalTags = counts.TotalTags;
        TotalCollections = counts.TotalCollections;
        TotalWatchedFolders = counts.TotalWatchedFolders;
        TopTags = counts.TopTags;
        TopMostUsed = counts.TopMostUsed;
        ColorDistribution = counts.ColorDistribution;
        BlendModeDistribution = counts.BlendModeDistribution;
        RatingDistribution = counts.RatingDistribution;
        FavoritedCount = counts.FavoritedCount;
        TaggedCount = counts.TaggedCount;
        InCollectionCount = counts.InCollectionCount;
        FileTypeDistribution = counts.FileTypeDistribution;
        TotalSizeBytes = media.TotalSizeBytes;
        AssetsByType = media.AssetsByType;
        AssetsByExtension = media.AssetsByExtension;
        AssetsByAspectRatio = media.AssetsByAspectRatio;
        AssetsByResolution = media.AssetsByResolution;
    }
}
