using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelveNor.Core.Models;

namespace PelveNor.Desktop.ViewModels;

/// <summary>
/// One asset as the grid, the detail panel and the preview show it. Rating, notes, favourite and
/// blend mode raise PropertyChanged, which MainViewModel turns into a debounced save for the
/// focused asset; tags and libraries are kept locally so tiles update without a refetch.
/// </summary>
public partial class AssetViewModel : ObservableObject, IGridItem
{
    public int Id { get; }
    public string FilePath { get; }
    public string FileName { get; }
    public int Width { get; }
    public int Height { get; }
    public int? GroupId { get; }
    public string? SourceMovPath { get; }
    public int? FrameIndex { get; }

    /// <summary>A frame taken from a video; its full-resolution file is extracted on demand.</summary>
    public bool IsMovFrame => SourceMovPath != null;

    private string? _thumbnailPath;

    /// <summary>
    /// Raises PropertyChanged on every set, even for the same path: a regenerated thumbnail is
    /// rewritten under its old path, and the tile reloads the file only when told.
    /// </summary>
    public string? ThumbnailPath
    {
        get => _thumbnailPath;
        set { _thumbnailPath = value; OnPropertyChanged(); }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BlendModeText))]
    private BlendMode _suggestedBlendMode;

    [ObservableProperty] private int _rating;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private bool _isFavorited;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private int _timesPlaced;

    public ObservableCollection<string> CollectionNames { get; } = new();
    public ObservableCollection<TagChipViewModel> TagChips { get; } = new();

    public IEnumerable<string> TagNames => TagChips.Select(c => c.Name);

    public string DimensionsText => $"{Width} × {Height}";
    public string BlendModeText => SuggestedBlendMode.ToString();

    /// <summary>
    /// Tags and libraries are read from the loaded AssetTags/CollectionAssets; an asset loaded
    /// without them (a fresh import) starts with none and gets them on the next search.
    /// </summary>
    public AssetViewModel(Asset asset)
    {
        Id = asset.Id;
        FilePath = asset.FilePath;
        FileName = asset.FileName;
        Width = asset.Width;
        Height = asset.Height;
        GroupId = asset.GroupId;
        SourceMovPath = asset.SourceMovPath;
        FrameIndex = asset.FrameIndex;
        _thumbnailPath = asset.ThumbnailPath;
        _suggestedBlendMode = asset.SuggestedBlendMode;
        _rating = asset.Rating;
        _notes = asset.Notes;
        _isFavorited = asset.IsFavorited;
        _timesPlaced = asset.TimesPlaced;

        foreach (var ca in asset.CollectionAssets)
            if (ca.Collection != null && !CollectionNames.Contains(ca.Collection.Name))
                CollectionNames.Add(ca.Collection.Name);
        ResetTagsLocal(asset.AssetTags);
    }

    /// <summary>
    /// Adds a chip unless one with the same name (any case) is there already. raiseProperty also
    /// announces TagNames, for bindings that read the names rather than the chips.
    /// </summary>
    public void AddTagLocal(string name, TagSource source, bool isConfirmed = false, bool raiseProperty = false)
    {
        if (TagChips.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            return;
        TagChips.Add(new TagChipViewModel(name, source, isConfirmed));
        if (raiseProperty) OnPropertyChanged(nameof(TagNames));
    }

    public void RemoveTagLocal(string name)
    {
        var chip = TagChips.FirstOrDefault(c => c.Name == name);
        if (chip == null) return;
        TagChips.Remove(chip);
        OnPropertyChanged(nameof(TagNames));
    }

    /// <summary>Replaces every chip with the stored tags, e.g. after the tagging queue ran.</summary>
    public void ResetTagsLocal(IEnumerable<AssetTag> tags)
    {
        TagChips.Clear();
        foreach (var at in tags)
        {
            // A join row loaded without its Tag has no name to show.
            if (at.Tag == null) continue;
            TagChips.Add(new TagChipViewModel(at.Tag.Name, at.Source, at.IsConfirmedByUser));
        }
        OnPropertyChanged(nameof(TagNames));
    }
}
