/*
 * Plain data for one library row; CreatedDisplay is set separately, not computed from CreatedAt.
 */
namespace PelveNor.Desktop.Dialogs;

public class LibraryListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int AssetCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedDisplay { get; set; } = "";
}
