namespace PelveNor.Core.Models;

/// <summary>
/// Progress of LibraryService.ScanAsync: the phase text, how many items the phase covers and how
/// many are done, and an error detail when a file failed.
/// </summary>
public class ScanProgress
{
    public string Phase { get; set; } = string.Empty;
    public int TotalItems { get; set; }
    public int ProcessedItems { get; set; }
    public string? Detail { get; set; }
}
