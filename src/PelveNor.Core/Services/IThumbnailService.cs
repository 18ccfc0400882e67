using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

public interface IThumbnailService
{
    /// <summary>
    /// Generates a thumbnail for a source file.
    /// </summary>
    Task<Result<ThumbnailResult>> GenerateThumbnailAsync(
        string sourceFilePath,
        CancellationToken ct = default);

    /// <summary>
    /// Same as GenerateThumbnailAsync but force-regenerates even if
    /// a thumbnail already exists.
    /// </summary>
    Task<Result<ThumbnailResult>> RegenerateThumbnailAsync(
        string sourceFilePath,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the absolute path to the thumbnails directory.
    /// </summary>
    string GetThumbnailDirectory();

    /// <summary>
    /// Path of the source's cached thumbnail, generating it first when it does not exist yet;
    /// null when it cannot be generated. Blocks, so call it off the UI thread.
    /// </summary>
    string? GetThumbnailPath(string sourceFilePath);
}
