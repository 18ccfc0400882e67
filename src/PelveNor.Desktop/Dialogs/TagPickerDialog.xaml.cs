/*
 * Lets the user pick tags from a list that a search box filters as they type, and optionally
 * create a new tag through CreateTagDialog and the library service. Selection is kept in each
 * TagViewModel's IsSelected flag; _allTags holds every tag and _filteredTags holds the subset
 * bound to TagList. The caller reads SelectedTags, which is filled only when the action button is
 * clicked, and TagsCreated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.ViewModels;

namespace PelveNor.Desktop.Dialogs;

public partial class TagPickerDialog : Window
{
    private readonly ILibraryService? _libraryService;
    /// <summary>
    /// Replaced with new view models after a tag is created, so it can stop being the caller's
    /// list.
    /// </summary>
    private List<TagViewModel> _allTags;
    private List<TagViewModel> _filteredTags;

    public bool TagsCreated { get; private set; }
    public List<TagViewModel> SelectedTags { get; private set; } = new();

    public TagPickerDialog(List<TagViewModel> tags, ILibraryService? libraryService = null,
        string? titleText = null, string? headerText = null, string? actionButtonText = null)
    {
        InitializeComponent();
        _libraryService = libraryService;
        _allTags = tags;
        // Clears selection on the caller's view models so that flags left over from an earlier use
        // do not carry over.
        foreach (var t in _allTags) t.IsSelected = false;
        _filteredTags = _allTags;
        TagList.ItemsSource = _filteredTags;

        if (titleText != null) TitleText.Text = titleText;
        if (headerText != null) HeaderText.Text = headerText;
        if (actionButtonText != null) ActionButton.Content = actionButtonText;

        SearchBox.Focus();
    }

    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Matching ignores case and looks for a substring, so "  Ph " becomes "ph" and matches
        // "Photo" and "Graph"; a blank box shows every tag.
        var term = SearchBox.Text.Trim().ToLowerInvariant();
        _filteredTags = string.IsNullOrEmpty(term)
            ? _allTags
            : _allTags.Where(t => t.Name.ToLowerInvariant().Contains(term)).ToList();
        TagList.ItemsSource = _filteredTags;
    }

    private void OnTagChipClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is TagViewModel tag)
            tag.IsSelected = !tag.IsSelected;
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Only the visible tags are selected, while hidden ones keep their state.
        foreach (var t in _filteredTags) t.IsSelected = true;
    }

    private void OnDeselectAllClick(object sender, RoutedEventArgs e)
    {
        // Unlike select all, this also clears tags hidden by the search.
        foreach (var t in _allTags) t.IsSelected = false;
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Reads from all tags, so selections hidden by the current search are still returned.
        SelectedTags = _allTags.Where(t => t.IsSelected).ToList();
        DialogResult = true;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void OnNewTagClick(object sender, RoutedEventArgs e)
    {
        var dialog = new CreateTagDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // Set as soon as the create dialog is confirmed, before the service call runs.
        TagsCreated = true;

        if (_libraryService != null)
        {
            var result = await _libraryService.CreateTagAsync(dialog.TagName, dialog.TagCategory, dialog.TagColor);
            if (result.IsSuccess)
            {
                var tags = await _libraryService.GetAllTagsAsync();
                // The selection is carried across the reload by name, because the reloaded tags
                // are new objects.
                var selectedNames = _allTags.Where(t => t.IsSelected).Select(t => t.Name).ToHashSet();
                // Also keep the newly created tag selected
                selectedNames.Add(dialog.TagName);
                _allTags = tags.Select(t => new TagViewModel(t) { IsSelected = selectedNames.Contains(t.Name) }).ToList();
                // Applies the current search to the new list; the handler ignores its event args.
                OnSearchChanged(SearchBox, null!);
            }
        }
    }
}
