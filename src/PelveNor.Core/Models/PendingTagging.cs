namespace PelveNor.Core.Models;

/// <summary>
/// An asset waiting for the tagging queue; the row survives a restart until the asset is tagged.
/// </summary>
public class PendingTagging
{
    public int AssetId { get; set; }
    public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;
}
