namespace PelveNor.Core.Models;

/// <summary>
/// One file in the library. A MOV frame keeps the video it came from (SourceMovPath, FrameIndex);
/// an asset imported from the browser extension keeps the page it came from (SourceUrl).
/// </summary>
public class Asset
{
    public int Id { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? Notes { get; set; }
    public int Rating { get; set; }
    public bool IsFavorited { get; set; }
    public BlendMode SuggestedBlendMode { get; set; }
    public int? DominantHue { get; set; }
    public int? DominantHue2 { get; set; }
    public int? DominantHue3 { get; set; }
    public float AvgBrightness { get; set; }
    public float AvgSaturation { get; set; }
    public DateTime DateAdded { get; set; } = DateTime.UtcNow;
    public ulong? PerceptualHash { get; set; }
    public string? ContentHash { get; set; }
    public byte[]? ClipEmbedding { get; set; }
    public int TimesPlaced { get; set; }
    public int? GroupId { get; set; }
    public AssetGroup? Group { get; set; }
    public string? SourceMovPath { get; set; }
    public int? FrameIndex { get; set; }
    public string? SourceUrl { get; set; }
    public float? PackFractionHint { get; set; }
    public bool IsVariant { get; set; }
    public AssetState AssetState { get; set; }
    public ICollection<AssetTag> AssetTags { get; set; } = new List<AssetTag>();
    public ICollection<CollectionAsset> CollectionAssets { get; set; } = new List<CollectionAsset>();

    // Filled by the folder-collection scan and single-file import (ScanAsync, ImportFileAsync): the folder
    // collection the file sits in, a readable name, the media kind, "16-9" style aspect ratio and
    // the "Name - N" series it belongs to.
    public int? CollectionId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public MediaType MediaType { get; set; }
    public string? AspectRatio { get; set; }
    public string? SeriesName { get; set; }
    public int? SeriesNumber { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
