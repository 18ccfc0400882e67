using CommunityToolkit.Mvvm.ComponentModel;
using PelveNor.Core.Models;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace PelveNor.Desktop.ViewModels;

/// <summary>Wraps a Tag entity for display with selection state.</summary>
public partial class TagViewModel : ObservableObject
{
    public int Id { get; }
    public string Name { get; }
    public string Color { get; }
    public TagCategory Category { get; }
    public Color DisplayColor { get; }
    /// <summary>Number of assets carrying this tag (in current library scope).</summary>
    public int AssetCount { get; }

    /// <summary>What to show in the sidebar — "Name (count)" when count is known.</summary>
    public string DisplayText => AssetCount > 0 ? $"{Name} ({AssetCount})" : Name;

    /// <summary>
    /// The generator turns this into an observable IsSelected property with change notification.
    /// Every other property is fixed at construction, so a changed name, colour or count needs a
    /// new TagViewModel.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The count comes from the tag's loaded AssetTags. If that collection is null (not loaded),
    /// the count is 0 and DisplayText shows only the name.
    /// </summary>
    public TagViewModel(Tag tag)
        : this(tag, assetCount: tag.AssetTags?.Count ?? 0) { }

    /// <summary>
    /// Use this overload when the count is computed separately, for example scoped to the current
    /// library. Zero or negative counts hide the "(count)" suffix.
    /// </summary>
    public TagViewModel(Tag tag, int assetCount)
    {
        Id = tag.Id;
        Name = tag.Name;
        Color = tag.Color;
        Category = tag.Category;
        DisplayColor = ParseColor(tag.Color);
        AssetCount = assetCount;
    }

    /// <summary>
    /// ConvertFromString throws on malformed input, and that exception is swallowed. Null, empty
    /// and unparsable values all fall back to the same fixed grey, so DisplayColor always has a
    /// value.
    /// </summary>
    private static Color ParseColor(string hex)
    {
        if (!string.IsNullOrEmpty(hex))
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); } catch { }
        }
        return (Color)ColorConverter.ConvertFromString("#585B70");
    }
}
