/*
 * A folder path, unique by exact text, with auto-import flag and last-scan time.
 */
namespace PelveNor.Core.Models;

public class WatchedFolder
{
    public int Id { get; set; }
    public string Path { get; set; } = string.Empty;
    public bool AutoImport { get; set; }
    public DateTime? LastScanned { get; set; }
}
