namespace PelveNor.Core.Models;

/// <summary>
/// A named set of assets shown as one tile. A group made from a MOV (SourceMovPath set) is sealed:
/// its frames cannot be added to or removed from it.
/// </summary>
public class AssetGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? SourceMovPath { get; set; }
    public int? CoverAssetId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<Asset> Assets { get; set; } = new List<Asset>();
}
