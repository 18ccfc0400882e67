/*
 * Immutable records carry an import's inputs and its resulting asset id and status.
 */
namespace PelveNor.Core.Services;

public sealed record ImportRequest(string SourceUrl, string ImageUrl, string Site, string Title, string Author);

public sealed record ImportResult(int AssetId, string Status, int? ExistingAssetId);
