namespace PelveNor.Core.Models;

/// <summary>
/// Pixel size of a media file and its reduced aspect ratio written "16-9" (null when a side is 0).
/// </summary>
public class StreamingOverlayDimensions
{
    public int Width { get; set; }
    public int Height { get; set; }
    public string? AspectRatio { get; set; }
}
