using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// Main library API. Most mutations return Result so callers can show failures without exceptions.
/// </summary>
public partial interface ILibraryService
{
    // ---------- Watched Folders ----------

    /// <summary>
    /// Registers a folder for monitoring and auto-imports files found inside.
    /// If the folder is already registered, returns the existing entry.
    /// </summary>
    Task<Result<WatchedFolder>> AddWatchedFolderAsync(string path, bool autoImport = true);

    /// <summary>
    /// Scans a watched folder and imports any supported files that aren't already in the library.
    /// Returns the count of newly imported assets.
    ///
    /// When <paramref name="limit"/> is non-null, the scan stops once that many assets have been
    /// imported.
    /// A video counts once per frame it adds. <paramref name="forceReprocess"/> also re-checks the
    /// files already in the library under the folder and rebuilds thumbnails that have gone
    /// missing.
    /// </summary>
    Task<Result<int>> ScanFolderAsync(
        int watchedFolderId,
        CancellationToken ct = default,
        IProgress<Asset>? progress = null,
        int? limit = null,
        int movFrameCapOverride = 300,
        Action<string>? onMovsSkippedNoFfmpeg = null,
        bool includeVideos = true,
        bool forceReprocess = false);

    // ---------- Assets ----------

    /// <summary>
    /// Search assets with optional filters.
    /// - 'query' searches FileName and Notes (case-insensitive substring).
    /// - 'tagIds' filters by tags. List empty or null = no tag filter.
    /// - 'andLogic' when true, asset must have ALL tags. When false, asset must have ANY tag.
    /// - 'collectionIds' filters by collection membership.
    /// - 'minRating' / 'maxRating' filter by rating range.
    /// - 'blendModeFilter' filters by asset's blend mode.
    /// - 'isFavorited' true returns only favorited assets.
    /// - 'minHue' / 'maxHue' filter by dominant hue range (0-360).
    /// - 'maxBrightness' / 'minBrightness' filter by avg luminance (0-1).
    /// - 'grayOnly' when true, filter by achromatic test instead of Hue.
    /// Filters compose with AND.
    /// </summary>
    Task<List<Asset>> SearchAssetsAsync(
        string? query = null,
        List<int>? tagIds = null,
        bool andLogic = true,
        List<int>? collectionIds = null,
        int? minRating = null,
        int? maxRating = null,
        BlendMode? blendModeFilter = null,
        bool? isFavorited = null,
        int? minHue = null,
        int? maxHue = null,
        float? maxBrightness = null,
        float? minBrightness = null,
        bool? grayOnly = null,
        bool? untagged = null,
        bool? noCollection = null);

    /// <summary>
    /// Deletes every empty tag in one pass.
    /// </summary>
    Task<Result<int>> DeleteEmptyTagsAsync();

    /// <summary>
    /// Deletes a group and all its contained assets (DB rows + files on disk when asked).
    /// Returns the number of assets deleted.
    /// </summary>
    Task<Result<int>> DeleteGroupWithAssetsAsync(int groupId, bool deleteFilesFromDisk);

    /// <summary>
    /// Confirms a tag on an asset.
    /// </summary>
    Task<Result<bool>> ConfirmTagAsync(int assetId, string tagName);

    /// <summary>
    /// Bulk-approves the AI suggestions on a set of assets.
    /// Returns the total number of tags approved.
    /// </summary>
    Task<Result<int>> ApproveAiTagsAsync(IReadOnlyCollection<int> assetIds);

    /// <summary>
    /// Returns library statistics for the sidebar widget.
    /// </summary>
    Task<LibraryStats> GetLibraryStatsAsync();

    /// <summary>
    /// Increments the usage counter on each asset after a successful place.
    /// </summary>
    Task IncrementTimesPlacedAsync(IEnumerable<int> assetIds);

    /// <summary>
    /// Returns one specific asset, or fail if it doesn't exist.
    /// </summary>
    Task<Result<Asset>> GetAssetByIdAsync(int id);

    /// <summary>
    /// Returns every tag in the library, alphabetically sorted by name.
    /// </summary>
    Task<List<Tag>> GetAllTagsAsync();

    /// <summary>
    /// Returns every tag paired with the number of assets carrying it, alphabetically sorted.
    /// </summary>
    Task<List<(Tag tag, int count)>> GetAllTagsWithCountsAsync();

    /// <summary>
    /// Returns the set of tag IDs that appear on at least one asset in any of the
    /// given collections.
    /// </summary>
    Task<HashSet<int>> GetTagIdsInCollectionsAsync(IEnumerable<int> collectionIds);

    /// <summary>
    /// Fills in a color on every tag that currently has none.
    /// </summary>
    Task<int> BackfillTagColorsAsync();

    /// <summary>
    /// Creates a new tag. Fails if name already exists (case-insensitive).
    /// </summary>
    Task<Result<Tag>> CreateTagAsync(string name, TagCategory category, string? color = null);

    /// <summary>
    /// Associates a tag with an asset. If link already exists, returns success without duplicating.
    /// </summary>
    Task<Result<bool>> AddTagToAssetAsync(int assetId, int tagId);

    /// <summary>
    /// Removes a tag association from an asset.
    /// </summary>
    Task<Result<bool>> RemoveTagFromAssetAsync(int assetId, int tagId);

    /// <summary>
    /// Batch-tag a list of assets with a list of tags. Cross-product:
    /// every asset × every tag. Existing links (asset, tag) pairs are skipped.
    /// Returns Result.Ok(newLinksCreated).
    /// </summary>
    Task<Result<int>> AddTagsToAssetsAsync(IEnumerable<int> assetIds, IEnumerable<int> tagIds);

    /// <summary>
    /// Batch-remove a list of tags from a list of assets. Cross-product:
    /// every asset × every tag. Non-existent links are ignored.
    /// Returns Result.Ok(linksRemoved).
    /// </summary>
    Task<Result<int>> RemoveTagsFromAssetsAsync(IEnumerable<int> assetIds, IEnumerable<int> tagIds);

    /// <summary>
    /// Returns all registered watched folders.
    /// </summary>
    Task<List<WatchedFolder>> GetWatchedFoldersAsync();

    /// <summary>
    /// Returns a dictionary of WatchedFolderId → asset count.
    /// </summary>
    Task<Dictionary<int, int>> GetWatchedFolderAssetCountsAsync();

    /// <summary>
    /// Removes a watched folder from monitoring.
    /// Optionally deletes all imported assets from the library.
    /// </summary>
    Task<Result<bool>> RemoveWatchedFolderAsync(int folderId, bool deleteAssets = false);

    /// <summary>
    /// Toggles the auto-import flag on a watched folder.
    /// </summary>
    Task<Result<bool>> UpdateWatchedFolderAsync(int folderId, bool autoImport);

    /// <summary>
    /// Updates editable asset metadata fields. Only non-null parameters are changed —
    /// pass only the fields you want to modify, leave others null.
    /// </summary>
    Task<Result<Asset>> UpdateAssetAsync(
        int assetId,
        BlendMode? blendMode = null,
        int? rating = null,
        string? notes = null,
        bool? isFavorited = null,
        int? dominantHue = null,
        float? avgBrightness = null,
        float? avgSaturation = null);

    /// <summary>
    /// Deletes a tag entirely. The tag itself and all asset-tag associations are removed.
    /// The assets themselves remain untouched.
    /// </summary>
    Task<Result<bool>> DeleteTagAsync(int tagId);

    /// <summary>
    /// Renames an existing tag. Fails if the new name collides with another tag
    /// (case-insensitive).
    /// </summary>
    Task<Result<Tag>> RenameTagAsync(int tagId, string newName);

    /// <summary>
    /// Changes a tag's display color. Pass null to clear (no color).
    /// </summary>
    Task<Result<Tag>> UpdateTagColorAsync(int tagId, string? newColor);

    /// <summary>
    /// Moves a tag into a different category. Returns Ok(tag) on success.
    /// </summary>
    Task<Result<Tag>> UpdateTagCategoryAsync(int tagId, TagCategory newCategory);

    /// <summary>
    /// Merges source tags into target tag, then deletes the source tags.
    /// Returns total asset links moved/merged.
    /// </summary>
    Task<Result<int>> MergeTagsAsync(int targetTagId, IEnumerable<int> sourceTagIds);

    /// <summary>
    /// Returns every asset in the library.
    /// Prefer SearchAssetsAsync for user-facing queries.
    /// </summary>
    Task<List<Asset>> GetAllAssetsAsync();

    /// <summary>
    /// Deletes an asset from the library.
    /// Set deleteFileFromDisk=true for destructive full removal.
    /// </summary>
    Task<Result<bool>> DeleteAssetAsync(int assetId, bool deleteFileFromDisk = false);

    /// <summary>
    /// Deletes multiple assets from the library (database only, optionally from disk).
    /// Returns count of successfully deleted assets.
    /// </summary>
    Task<Result<int>> DeleteAssetsAsync(IEnumerable<int> assetIds, bool deleteFilesFromDisk = false);

    /// <summary>
    /// Removes the AI-suggested tags from the given assets. Returns the
    /// number of links removed.
    /// </summary>
    Task<Result<int>> ClearAiTagsAsync(IEnumerable<int> assetIds);

    /// <summary>
    /// Returns all assets whose thumbnail is missing.
    /// </summary>
    Task<List<(int assetId, string sourcePath)>> FindAssetsWithMissingThumbnailsAsync();

    /// <summary>
    /// Sets the ThumbnailPath column for one asset.
    /// </summary>
    Task<Result<bool>> SetAssetThumbnailPathAsync(int assetId, string thumbnailPath);

    /// <summary>
    /// Returns all collections.
    /// </summary>
    Task<List<Collection>> GetAllCollectionsAsync();

    /// <summary>
    /// Returns every collection paired with the number of assets it contains.
    /// </summary>
    Task<List<(Collection collection, int count)>> GetAllCollectionsWithCountsAsync();

    /// <summary>
    /// Creates a new collection. Fails if name already exists (case-insensitive).
    /// </summary>
    Task<Result<Collection>> CreateCollectionAsync(string name, string? description = null);

    /// <summary>
    /// Deletes a collection. All asset-collection links are removed (assets themselves untouched).
    /// </summary>
    Task<Result<bool>> DeleteCollectionAsync(int collectionId);

    /// <summary>
    /// Renames an existing collection. Fails if the new name collides with another
    /// collection (case-insensitive). Membership links are preserved.
    /// </summary>
    Task<Result<Collection>> RenameCollectionAsync(int collectionId, string newName);

    /// <summary>
    /// Updates the description text of an existing collection without renaming.
    /// </summary>
    Task<Result<Collection>> UpdateCollectionDescriptionAsync(int collectionId, string? description);

    /// <summary>
    /// Merges source collections into target, then deletes the source collections.
    /// </summary>
    Task<Result<int>> MergeCollectionsAsync(int targetCollectionId, IEnumerable<int> sourceCollectionIds);

    /// <summary>
    /// Rewrites each collection's position to match the order given.
    /// </summary>
    Task<Result<bool>> UpdateCollectionOrderAsync(IReadOnlyList<int> orderedCollectionIds);

    /// <summary>
    /// Adds an asset to a collection. If link already exists, returns success without duplicating.
    /// </summary>
    Task<Result<bool>> AddAssetToCollectionAsync(int assetId, int collectionId);

    /// <summary>
    /// Removes an asset from a collection.
    /// </summary>
    Task<Result<bool>> RemoveAssetFromCollectionAsync(int assetId, int collectionId);

    /// <summary>
    /// Batch-add a list of assets to a list of collections. Cross-product:
    /// every asset × every collection. Existing links are skipped.
    /// Returns Result.Ok(newLinksCreated).
    /// </summary>
    Task<Result<int>> AddAssetsToCollectionsAsync(IEnumerable<int> assetIds, IEnumerable<int> collectionIds);

    /// <summary>
    /// Batch-remove a list of assets from a list of collections. Cross-product:
    /// every asset × every collection. Non-existent links are ignored.
    /// Returns Result.Ok(linksRemoved).
    /// </summary>
    Task<Result<int>> RemoveAssetsFromCollectionsAsync(IEnumerable<int> assetIds, IEnumerable<int> collectionIds);

    // ---------- Asset Groups ----------

    /// <summary>
    /// Creates a new manual group and associates the given assets with it.
    /// </summary>
    Task<Result<AssetGroup>> CreateGroupAsync(string name, IEnumerable<int> assetIds);

    /// <summary>
    /// Assigns the given assets to an existing group.
    /// </summary>
    Task<Result<int>> AddAssetsToGroupAsync(int groupId, IEnumerable<int> assetIds);

    /// <summary>
    /// Removes the association of given assets to their current group.
    /// </summary>
    Task<Result<int>> RemoveAssetsFromGroupAsync(IEnumerable<int> assetIds);

    /// <summary>
    /// Deletes a group and detaches all its assets.
    /// </summary>
    Task<Result<int>> DeleteGroupAsync(int groupId);

    /// <summary>
    /// Renames an existing group.
    /// </summary>
    Task<Result<AssetGroup>> RenameGroupAsync(int groupId, string newName);

    /// <summary>
    /// Returns all groups.
    /// </summary>
    Task<List<AssetGroup>> GetAllGroupsAsync();

    /// <summary>
    /// Sets or clears the explicit cover asset for a group. Pass null to clear the
    /// explicit cover.
    /// </summary>
    Task<Result<AssetGroup>> SetGroupCoverAsync(int groupId, int? coverAssetId);

    /// <summary>
    /// Detects MOV series among the imported assets.
    /// </summary>
    Task<List<DetectedSeries>> DetectSeriesAsync();
}
