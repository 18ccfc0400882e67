using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// Outcome of importing one video: the sealed group made for it and the frame assets inserted.
/// </summary>
public sealed record MovImportResult(AssetGroup Group, List<Asset> Assets);
