/*
 * Manages the library's tags. It loads them from ILibraryService, filters them by search text, and
 * enables actions according to how many rows are selected. Rename, recolor, category change,
 * merge, delete and delete-empty are applied through the service. After a successful change it
 * sets TagsChanged and reloads the whole list from the service, so the rows always reflect the
 * service's state. Closing returns TagsChanged as DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

public partial class TagManagerDialog : Window
{
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Unfiltered rows from the last LoadTagsAsync. ApplyFilter builds the visible list from them,
    /// and OnDeleteEmptyClick counts empty tags from them.
    /// </summary>
    private List<TagListItem> _allItems = [];
    public bool TagsChanged { get; private set; }

    public TagManagerDialog(ILibraryService libraryService)
    {
        _libraryService = libraryService;
        InitializeComponent();
        // Loading runs in the Loaded handler because the constructor cannot await.
        Loaded += async (_, _) => await LoadTagsAsync();
    }

    private async System.Threading.Tasks.Task LoadTagsAsync()
    {
        var tags = await _libraryService.GetAllTagsAsync();
        // AssetCount and SourceLabel are computed from each tag's AssetTags collection at load
        // time.
        _allItems = tags.Select(t => new TagListItem
        {
            Id = t.Id,
            Name = t.Name,
            Color = t.Color,
            Category = t.Category,
            AssetCount = t.AssetTags.Count,
            ColorBrush = ParseBrush(t.Color),
            SourceLabel = GetSourceLabel(t)
        }).ToList();
        // Re-applies the current search text, so a reload after an edit keeps the user's filter.
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        // An empty query shows _allItems itself. Otherwise rows are kept by a case-insensitive
        // substring match on Name, so "sky" matches "Skyline".
        var filtered = string.IsNullOrEmpty(query)
            ? _allItems
            : _allItems.Where(t => t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        TagList.ItemsSource = filtered;
        // Pluralizes simply: 1 gives "1 tag", while 0 or 3 give "0 tags" and "3 tags".
        TagCountText.Text = $"{filtered.Count} tag{(filtered.Count != 1 ? "s" : "")}";
        // Checks the untrimmed Text, so whitespace-only input hides the placeholder while the
        // filter still treats it as empty.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var count = TagList.SelectedItems.Count;
        // Rename needs exactly one row and merge needs at least two; the other actions need at
        // least one.
        RenameBtn.IsEnabled = count == 1;
        RecolorBtn.IsEnabled = count >= 1;
        CategoryBtn.IsEnabled = count >= 1;
        MergeBtn.IsEnabled = count >= 2;
        DeleteBtn.IsEnabled = count >= 1;
    }

    private async void OnRenameClick(object sender, RoutedEventArgs e)
    {
        if (TagList.SelectedItem is not TagListItem item) return;

        var dialog = new InputDialog(Strings.RenameTag, Strings.NewNamePrompt, item.Name) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        var newName = dialog.ResultText.Trim();
        // A blank or unchanged name returns without calling the service.
        if (string.IsNullOrEmpty(newName) || newName == item.Name) return;

        var result = await _libraryService.RenameTagAsync(item.Id, newName);
        if (result.IsSuccess)
        {
            item.Name = newName;
            TagsChanged = true;
            ShowStatus($"Renamed to '{newName}'");
            await LoadTagsAsync();
        }
        else
        {
            ShowStatus(result.Error!, true);
        }
    }

    private async void OnRecolorClick(object sender, RoutedEventArgs e)
    {
        var selected = TagList.SelectedItems.Cast<TagListItem>().ToList();
        if (selected.Count == 0) return;

        // Offers the current colour as the starting choice only when one tag is selected; with
        // several it passes null.
        var dialog = new ColorPickerDialog(selected.Count == 1 ? selected[0].Color : null) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        var newColor = dialog.SelectedColor;
        int updated = 0;
        // Tags are updated one at a time, and failed updates are only left out of the count. With
        // 3 selected and 1 failing, the status reads "Recolored 2 tags".
        foreach (var item in selected)
        {
            var result = await _libraryService.UpdateTagColorAsync(item.Id, newColor);
            if (result.IsSuccess) updated++;
        }

        if (updated > 0)
        {
            TagsChanged = true;
            ShowStatus($"Recolored {updated} tag{(updated != 1 ? "s" : "")}");
            await LoadTagsAsync();
        }
    }

    private async void OnCategoryClick(object sender, RoutedEventArgs e)
    {
        var selected = TagList.SelectedItems.Cast<TagListItem>().ToList();
        if (selected.Count == 0) return;

        // The chosen text must parse as a TagCategory; if TryParse fails, the method returns
        // without changing anything.
        var options = new[] { "Type", "Mood", "Color", "Pack", "Custom" };
        // The first selected tag's category is the initial choice.
        var dialog = new InputDialog(Strings.ChangeCategoryTitle, Strings.SelectCategoryPrompt, selected[0].Category.ToString(), options) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        if (!Enum.TryParse<TagCategory>(dialog.ResultText, out var newCategory)) return;

        int updated = 0;
        foreach (var item in selected)
        {
            var result = await _libraryService.UpdateTagCategoryAsync(item.Id, newCategory);
            if (result.IsSuccess) updated++;
        }

        if (updated > 0)
        {
            TagsChanged = true;
            ShowStatus($"Updated category for {updated} tag{(updated != 1 ? "s" : "")}");
            await LoadTagsAsync();
        }
    }

    private async void OnMergeClick(object sender, RoutedEventArgs e)
    {
        var selected = TagList.SelectedItems.Cast<TagListItem>().ToList();
        if (selected.Count < 2) return;

        var names = selected.Select(t => t.Name).ToArray();
        var dialog = new InputDialog(Strings.MergeTagsTitle, string.Format(Strings.MergeTagsPrompt, selected.Count), selected[0].Name, names) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // The target is found by exact name among the selection; if two selected tags share a
        // name, FirstOrDefault takes the first.
        var target = selected.FirstOrDefault(t => t.Name == dialog.ResultText);
        if (target == null) return;

        var sourceIds = selected.Where(t => t.Id != target.Id).Select(t => t.Id).ToList();
        // Counts only the tags being merged away. With a target plus sources holding 4 and 6
        // assets, the confirmation shows 2 tags and 10 occurrences.
        var totalOccurrences = selected.Where(t => t.Id != target.Id).Sum(t => t.AssetCount);

        if (!ConfirmDialog.AskDanger(this, Strings.ConfirmMergeTitle, string.Format(Strings.ConfirmMergeTagsBody, selected.Count - 1, target.Name, totalOccurrences), Strings.Merge, Strings.Cancel))
            return;

        var result = await _libraryService.MergeTagsAsync(target.Id, sourceIds);
        if (result.IsSuccess)
        {
            TagsChanged = true;
            // result.Value is the count reported by MergeTagsAsync, not the size of the selection.
            ShowStatus($"Merged {result.Value} tag(s) into '{target.Name}'");
            await LoadTagsAsync();
        }
        else
        {
            ShowStatus(result.Error!, true);
        }
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var selected = TagList.SelectedItems.Cast<TagListItem>().ToList();
        if (selected.Count == 0) return;

        var totalAssetTags = selected.Sum(t => t.AssetCount);
        // Up to five names are quoted and joined with commas; with six or more, TagsCountMany is
        // formatted with the count instead.
        var names = selected.Count <= 5
            ? string.Join(", ", selected.Select(t => $"'{t.Name}'"))
            : string.Format(Strings.TagsCountMany, selected.Count);

        if (!ConfirmDialog.AskDanger(this, Strings.ConfirmDeleteTitle, string.Format(Strings.ConfirmDeleteTagsBody, names, totalAssetTags), "Delete", "Cancel"))
            return;

        int deleted = 0;
        foreach (var item in selected)
        {
            var result = await _libraryService.DeleteTagAsync(item.Id);
            if (result.IsSuccess) deleted++;
        }

        if (deleted > 0)
        {
            TagsChanged = true;
            ShowStatus($"Deleted {deleted} tag{(deleted != 1 ? "s" : "")}");
            await LoadTagsAsync();
        }
    }

    private async void OnDeleteEmptyClick(object sender, RoutedEventArgs e)
    {
        // The count comes from the loaded rows and is used only for the prompt; the status shows
        // the number the service reports, which it determines itself.
        var emptyCount = _allItems.Count(t => t.AssetCount == 0);
        if (emptyCount == 0)
        {
            ShowStatus("No empty tags found");
            return;
        }

        if (!ConfirmDialog.AskDanger(this, Strings.DeleteEmptyTags, string.Format(Strings.DeleteEmptyTagsConfirm, emptyCount), "Delete", "Cancel"))
            return;

        var result = await _libraryService.DeleteEmptyTagsAsync();
        if (result.IsSuccess)
        {
            TagsChanged = true;
            ShowStatus($"Deleted {result.Value} empty tag{(result.Value != 1 ? "s" : "")}");
            await LoadTagsAsync();
        }
    }

    /// <summary>
    /// The clicked circle's DataContext is its row's TagListItem, so only that tag is recoloured,
    /// whatever the selection.
    /// </summary>
    private async void OnColorCircleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not TagListItem item) return;

        var pickerDialog = new ColorPickerDialog(item.Color) { Owner = this };
        if (pickerDialog.ShowDialog() != true) return;

        var result = await _libraryService.UpdateTagColorAsync(item.Id, pickerDialog.SelectedColor);
        if (result.IsSuccess)
        {
            TagsChanged = true;
            ShowStatus($"Color updated for '{item.Name}'");
            await LoadTagsAsync();
        }
    }

    private void ShowStatus(string text, bool isError = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            isError ? "#F38BA8" : "#A6E3A1"));
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    /// <summary>
    /// Setting DialogResult closes the modal window and hands TagsChanged to the ShowDialog caller.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => DialogResult = TagsChanged;

    /// <summary>
    /// A null, empty or unparseable hex string gives a fixed fallback brush; ConvertFromString's
    /// exception is swallowed.
    /// </summary>
    private static SolidColorBrush ParseBrush(string? hex)
    {
        try
        {
            if (!string.IsNullOrEmpty(hex))
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
        }

        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#585B70"));
    }

    private static string GetSourceLabel(Tag tag)
    {
        // Tags that are on no assets get an empty label.
        if (tag.AssetTags.Count == 0) return "";

        var sources = tag.AssetTags.Select(at => at.Source).Distinct().ToList();
        // A single distinct source gives that source's name; two or more give "Mixed".
        return sources.Count == 1 ? sources[0].ToString() : "Mixed";
    }
}

/// <summary>
/// Row data bound to TagList, holding a precomputed brush and counts. It raises no change
/// notifications, so edits appear only when LoadTagsAsync rebuilds the rows.
/// </summary>
public class TagListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public SolidColorBrush ColorBrush { get; set; } = Brushes.Gray;
    public TagCategory Category { get; set; }
    public int AssetCount { get; set; }
    public string SourceLabel { get; set; } = "";
}
