using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// Groups always have two or more members; assets with no match are left out.
/// </summary>
public interface IDuplicateDetectionService
{
    /// <summary>
    /// Scans all assets for duplicates by comparing perceptual hashes.
    /// Returns groups of 2+ assets that match within the configured threshold.
    /// </summary>
    /// <param name="progress">Progress reporter: (current, total).</param>
    /// <param name="ct">Cancellation token.</param>
    Task<List<DuplicateGroup>> FindDuplicatesAsync(
        IProgress<(int current, int total)>? progress = null,
        CancellationToken ct = default);
}
