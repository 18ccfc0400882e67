using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

/// <summary>
/// Read-only suggester: results must be saved through ILibraryService to take effect.
/// </summary>
public interface IAutoTaggerService
{
    /// <summary>
    /// Returns an ordered list of tag suggestions for a given asset.
    /// Each suggestion includes the tag (existing or proposed) and its source.
    /// Suggestions do NOT modify the database.
    /// </summary>
    Task<List<TagSuggestion>> SuggestTagsAsync(Asset asset);
}
