using PelveNor.Core.Models;

namespace PelveNor.Core.Integration;

/// <summary>
/// Sends overlay files into the open Photoshop document. Calls return Result values rather than
/// throwing for expected failures.
/// </summary>
public interface IPhotoshopBridge
{
    /// <summary>
    /// Places a single file into the active Photoshop document.
    /// </summary>
    /// <param name="filePath">Absolute path to the file on disk.</param>
    /// <param name="blendMode">Blend mode to apply to the placed asset.</param>
    /// <param name="autoScale">True = scale to document size, centered.</param>
    /// <param name="linked">True = place as linked Smart Object. False = embedded.</param>
    Task<Result<bool>> PlaceAssetAsync(
        string filePath,
        BlendMode blendMode,
        bool autoScale = true,
        bool linked = false);

    /// <summary>
    /// Places multiple files as a batch, optionally wrapping them in a named group.
    /// </summary>
    Task<Result<int>> PlaceBatchAsync(
        IReadOnlyList<(string filePath, BlendMode blendMode, bool linked)> assets,
        string groupName = "PelveNor");

    /// <summary>
    /// Checks if Photoshop is reachable.
    /// Used by the UI to show connection status.
    /// </summary>
    Task<Result<bool>> IsConnectedAsync();

    /// <summary>
    /// Brings the Photoshop window to front.
    /// </summary>
    void BringToFront();
}
