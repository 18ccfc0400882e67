/*
 * Wraps a collection model for display: identity, name, description and asset count are copied
 * once at construction, while only the selection flag raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelveNor.Core.Models;

namespace PelveNor.Desktop.ViewModels;

public partial class CollectionViewModel : ObservableObject
{
    public int Id { get; }
    public string Name { get; }
    public string? Description { get; }
    public int AssetCount { get; }
    
    /// <summary>
    /// Appends the count only when positive, so "Photos" with 3 assets shows "Photos (3)" and with
    /// 0 shows "Photos".
    /// </summary>
    public string DisplayText => AssetCount > 0 ? $"{Name} ({AssetCount})" : Name;
    
    [ObservableProperty]
    private bool _isSelected;
    
    /// <summary>
    /// Counts loaded collection assets, treating a null list as zero.
    /// </summary>
    public CollectionViewModel(Collection collection) : this(collection, collection.CollectionAssets?.Count ?? 0)
    {
    }

    public CollectionViewModel(Collection collection, int assetCount)
    {
        Id = collection.Id;
        Name = collection.Name;
        Description = collection.Description;
        AssetCount = assetCount;
    }
}
