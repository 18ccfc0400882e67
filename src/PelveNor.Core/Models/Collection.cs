namespace PelveNor.Core.Models;

/// <summary>
/// SortOrder sets display order and is independent of the creation time.
/// </summary>
public class Collection
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int SortOrder { get; set; }
    public ICollection<CollectionAsset> CollectionAssets { get; set; } = new List<CollectionAsset>();

    // A folder collection mirrors a subfolder of a scanned root (LibraryService.ScanAsync).
    public string? RootFolderPath { get; set; }
    public bool IsFolderCollection { get; set; }
}

/// <summary>
/// Join row linking a collection to an asset, keyed by the two Ids.
/// </summary>
public class CollectionAsset
{
    public int CollectionId { get; set; }
    public Collection Collection { get; set; } = null!;
    public int AssetId { get; set; }
    public Asset Asset { get; set; } = null!;

    // Position of the asset inside a folder collection, 1-based in the order files were added.
    public int Order { get; set; }
}
