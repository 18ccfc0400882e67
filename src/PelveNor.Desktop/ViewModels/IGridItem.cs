namespace PelveNor.Desktop.ViewModels;

/// <summary>
/// One tile of the main grid: an asset or a group. The window picks the tile's template by the
/// concrete type, so the interface only has to let both share GridItems.
/// </summary>
public interface IGridItem
{
    int Id { get; }
    string? ThumbnailPath { get; }
}
