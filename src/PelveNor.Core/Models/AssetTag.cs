/*
 * Links an asset to a tag, with the tag's source, a confidence defaulting to 1.0, and whether the
 * user confirmed it.
 */
namespace PelveNor.Core.Models;

public class AssetTag
{
    public int AssetId { get; set; }
    public Asset Asset { get; set; } = null!;
    public int TagId { get; set; }
    public Tag Tag { get; set; } = null!;
    public TagSource Source { get; set; }
    public float Confidence { get; set; } = 1.0f;
    public bool IsConfirmedByUser { get; set; }
}
