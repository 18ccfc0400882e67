/*
 * A tag name and category, unique regardless of ASCII letter case through a NOCASE index.
 */
namespace PelveNor.Core.Models;

public class Tag
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TagCategory Category { get; set; }
    public string? Color { get; set; }
    public ICollection<AssetTag> AssetTags { get; set; } = new List<AssetTag>();
}
