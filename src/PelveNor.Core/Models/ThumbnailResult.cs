namespace PelveNor.Core.Models;

/// <summary>
/// The cached thumbnail's path and the original image's size.
/// </summary>
public record ThumbnailResult(string ThumbnailPath, int Width, int Height);
