using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// Builds the Asset row for a file found by a scan or import, before it is saved.
/// </summary>
public static class AssetImportHelper
{
    /// <summary>
    /// Fills what the file itself gives: path, name, lower-case extension (".png") as FileType,
    /// size, media kind, pixel size from the image header (0 when unreadable) and the blend mode
    /// its name suggests. The thumbnail path is left for the caller.
    /// </summary>
    public static Asset BuildAsset(string path)
    {
        var info = new FileInfo(path);
        var (width, height) = MetadataService.ReadImageSize(path);
        return new Asset
        {
            FilePath = path,
            FileName = info.Name,
            DisplayName = Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Replace('.', ' '),
            FileType = info.Extension.ToLowerInvariant(),
            FileSize = info.Exists ? info.Length : 0,
            MediaType = MetadataService.MediaTypeFromExtension(info.Extension),
            Width = width,
            Height = height,
            SuggestedBlendMode = BlendModeDetector.Detect(path),
            DateAdded = DateTime.UtcNow,
        };
    }
}
