using System.ComponentModel.DataAnnotations.Schema;

namespace PelveNor.Core.Models;

public class Tag
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TagCategory Category { get; set; }
    public string? Color { get; set; }
    public ICollection<AssetTag> AssetTags { get; set; } = new List<AssetTag>();

    // Statistics read the tag's text as Value ("format:png" style names).
    [NotMapped]
    public string Value => Name;
}
