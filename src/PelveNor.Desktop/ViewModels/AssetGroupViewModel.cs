using CommunityToolkit.Mvvm.ComponentModel;
using PelveNor.Core.Models;

namespace PelveNor.Desktop.ViewModels;

/// <summary>
/// A group shown as one tile. Members keep the group's order: a video's frames by frame index,
/// any other group by file name, which is the order of a numbered series.
/// </summary>
public partial class AssetGroupViewModel : ObservableObject, IGridItem
{
    public int Id { get; }
    public int? CoverAssetId { get; }

    /// <summary>A group made from a video: sealed, its frames can't be moved in or out.</summary>
    public bool IsMovGroup { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string? _thumbnailPath;

    /// <summary>Members built from the group's own loaded assets, in member order.</summary>
    public IReadOnlyList<AssetViewModel> Members { get; }
    public IEnumerable<int> MemberIdsInOrder => Members.Select(m => m.Id);
    public int AssetCount => Members.Count;

    public AssetGroupViewModel(AssetGroup group)
    {
        Id = group.Id;
        _name = group.Name;
        CoverAssetId = group.CoverAssetId;
        IsMovGroup = group.SourceMovPath != null;
        Members = group.Assets
            .OrderBy(a => a.FrameIndex ?? 0)
            .ThenBy(a => a.FileName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Id)
            .Select(a => new AssetViewModel(a))
            .ToList();
        // The cover is the chosen asset, or the first member when none was chosen.
        var cover = Members.FirstOrDefault(m => m.Id == group.CoverAssetId) ?? Members.FirstOrDefault();
        _thumbnailPath = cover?.ThumbnailPath;
    }
}
