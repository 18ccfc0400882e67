/*
 * Lets the user review groups of duplicate assets, choose which copies to keep, and collect the
 * IDs of the rest for deletion. Picking a group in the left list fills the asset list with
 * DuplicateAssetItem view models. These items are cached by asset ID, so keep choices survive
 * switching between groups. OnDeleteClick walks every group, including ones never opened, and
 * makes sure each group keeps at least one file. It then asks for confirmation and closes with
 * DialogResult true, leaving the IDs in AssetIdsToDelete for the caller.
 */
using PelveNor.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PelveNor.Desktop.Dialogs;

public partial class DuplicateReviewDialog : Window
{
    /// <summary>
    /// GroupItem.Index is the position in this list, so the two lists must keep the same order.
    /// </summary>
    private readonly List<DuplicateGroup> _groups;
    private readonly List<GroupItem> _groupItems;
    /// <summary>
    /// Keyed by asset ID and filled lazily, so a keep choice made in one group is still there when
    /// the user comes back to that group or presses Delete.
    /// </summary>
    private readonly Dictionary<int, DuplicateAssetItem> _assetItems = new();

    /// <summary>
    /// Rebuilt from scratch on every Delete click, so pressing Delete again after cancelling the
    /// prompt does not add duplicate IDs.
    /// </summary>
    public List<int> AssetIdsToDelete { get; } = new();
    public bool DeleteFromDisk { get; private set; }
    public bool Confirmed { get; private set; }

    public DuplicateReviewDialog(List<DuplicateGroup> groups)
    {
        InitializeComponent();
        _groups = groups;

        // Titles are one-based: index 0 shows as "Group 1 (3 files)" for a group of three assets.
        _groupItems = _groups.Select((g, i) => new GroupItem
        {
            Index = i,
            Title = $"Group {i + 1} ({g.Assets.Count} files)",
            Subtitle = g.Reason == DuplicateReason.ExactHash ? "Exact match" : "Similar content"
        }).ToList();

        GroupList.ItemsSource = _groupItems;
        UpdateSummary();

        if (_groupItems.Count > 0)
            GroupList.SelectedIndex = 0;
    }

    private void OnGroupSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns when the selection is cleared, when SelectedItem is null.
        if (GroupList.SelectedItem is not GroupItem gi) return;
        var group = _groups[gi.Index];

        // Pixel count is computed as long so a very large width times height cannot overflow int.
        // Every asset that ties for the best count is kept, so two 1920 x 1080 copies are both
        // kept by default.
        var bestRes = group.Assets.Max(a => (long)a.Width * a.Height);
        var items = group.Assets.Select(a =>
        {
            // The default keep choice is applied only the first time an asset is shown; after
            // that, the user's toggles are left untouched.
            if (!_assetItems.TryGetValue(a.Id, out var existing))
            {
                existing = new DuplicateAssetItem(a)
                {
                    IsKept = (long)a.Width * a.Height == bestRes
                };
                _assetItems[a.Id] = existing;
            }
            return existing;
        }).ToList();

        // Fallback so the shown group never starts with every file marked for deletion.
        if (items.All(i => !i.IsKept) && items.Count > 0)
            items[0].IsKept = true;

        AssetList.ItemsSource = items;
    }

    private void UpdateSummary()
    {
        var totalAssets = _groups.Sum(g => g.Assets.Count);
        var totalGroups = _groups.Count;
        SummaryText.Text = $"{totalGroups} group(s), {totalAssets} files total";
    }

    /// <summary>
    /// Builds cached items with the same default as OnGroupSelected for groups the user never
    /// opened, so OnDeleteClick can index _assetItems for every asset.
    /// </summary>
    private void EnsureGroupItemsCreated(DuplicateGroup group)
    {
        var bestRes = group.Assets.Max(a => (long)a.Width * a.Height);
        foreach (var asset in group.Assets)
        {
            if (!_assetItems.ContainsKey(asset.Id))
            {
                _assetItems[asset.Id] = new DuplicateAssetItem(asset)
                {
                    IsKept = (long)asset.Width * asset.Height == bestRes
                };
            }
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        AssetIdsToDelete.Clear();
        foreach (var group in _groups)
        {
            EnsureGroupItemsCreated(group);
            var items = group.Assets.Select(a => _assetItems[a.Id]).ToList();
            // If the user unticked every copy, the largest one is kept anyway. For 1920 x 1080 and
            // 1280 x 720, only the 1280 x 720 ID is collected.
            if (items.All(i => !i.IsKept))
                items.OrderByDescending(i => (long)i.Width * i.Height).First().IsKept = true;

            foreach (var item in items)
            {
                if (!item.IsKept)
                    AssetIdsToDelete.Add(item.AssetId);
            }
        }

        DeleteFromDisk = DeleteFromDiskCheck.IsChecked == true;
        Confirmed = true;

        if (AssetIdsToDelete.Count == 0)
        {
            ConfirmDialog.Info(this, "Nothing to delete", "No duplicates selected for deletion.");
            return;
        }

        var extra = DeleteFromDisk ? "\nFiles will also be deleted from disk!" : "";
        if (ConfirmDialog.AskDanger(this, "Confirm Deletion",
            $"Delete {AssetIdsToDelete.Count} duplicate asset(s) from the library?{extra}",
            "Delete", "Cancel"))
        {
            DialogResult = true;
            Close();
        }
    }

    private void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    private void OnCancelClick(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}

internal class GroupItem
{
    public int Index { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
}

internal class DuplicateAssetItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isKept;
    public int AssetId { get; }
    public string FilePath { get; }
    public string FileName { get; }
    public string ThumbnailPath { get; }
    public int Width { get; }
    public int Height { get; }
    public long FileSize { get; }
    public string DimensionsText => $"{Width} x {Height}";
    /// <summary>
    /// Uses binary units: 2048 bytes shows as "2 KB", 1572864 shows as "1.5 MB", and 500 shows as
    /// "500 B".
    /// </summary>
    public string FileSizeText => FileSize switch
    {
        >= 1048576 => $"{FileSize / 1048576.0:F1} MB",
        >= 1024 => $"{FileSize / 1024.0:F0} KB",
        _ => $"{FileSize} B"
    };

    public DuplicateAssetItem(DuplicateAsset asset)
    {
        AssetId = asset.Id;
        FilePath = asset.FilePath;
        FileName = asset.FileName;
        ThumbnailPath = asset.ThumbnailPath;
        Width = asset.Width;
        Height = asset.Height;
        FileSize = asset.FileSize;
    }

    public bool IsKept
    {
        get => _isKept;
        // Raises PropertyChanged only on a real change, so bound checkboxes refresh when code sets
        // IsKept.
        set { if (_isKept != value) { _isKept = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsKept))); } }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
