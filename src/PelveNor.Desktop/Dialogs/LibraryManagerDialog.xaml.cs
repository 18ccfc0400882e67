/*
 * Lets the user search, rename, redescribe, merge and delete libraries through ILibraryService,
 * keeping an in-memory list that the search box filters without another service call. The list is
 * fetched once the window has loaded. Each action asks for input or confirmation, calls the
 * service, and passes the outcome to ReportAsync, which on success sets LibrariesChanged, shows a
 * green status line and reloads the list so names and counts stay current. Button enablement
 * follows the selection count, and closing sets DialogResult to LibrariesChanged, so ShowDialog
 * returns true only when at least one change was saved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveNor.Core.Services;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Manages libraries (collections) the way TagManagerDialog manages tags: search, rename, edit
/// the description, merge several into one, delete. LibrariesChanged tells the caller to reload.
/// </summary>
public partial class LibraryManagerDialog : Window
{
    private readonly ILibraryService _libraryService;
    /// <summary>Every library as last loaded; the search narrows this list without reloading.</summary>
    private List<LibraryListItem> _allItems = [];

    public bool LibrariesChanged { get; private set; }

    public LibraryManagerDialog(ILibraryService libraryService)
    {
        _libraryService = libraryService;
        InitializeComponent();
        Title = Strings.LibraryManager;
        TitleText.Text = Strings.LibraryManager;
        SearchPlaceholder.Text = Strings.SearchLibraries;
        RenameBtn.Content = Strings.Rename;
        DescriptionBtn.Content = Strings.EditDescription;
        MergeBtn.Content = Strings.Merge;
        DeleteBtn.Content = Strings.Delete;
        CloseBtn.Content = Strings.Close;
        Loaded += async (_, _) => await LoadLibrariesAsync();
    }

    private async Task LoadLibrariesAsync()
    {
        var libraries = await _libraryService.GetAllCollectionsWithCountsAsync();
        // Sorted by SortOrder so the list follows the user's library order; a null description
        // becomes "" so the filter's Contains never meets null.
        _allItems = libraries
            .OrderBy(l => l.collection.SortOrder)
            .Select(l => new LibraryListItem
            {
                Id = l.collection.Id,
                Name = l.collection.Name,
                Description = l.collection.Description ?? "",
                AssetCount = l.count,
                CreatedAt = l.collection.CreatedAt,
                // Stored in UTC; shown as the user's local date.
                CreatedDisplay = l.collection.CreatedAt.ToLocalTime().ToString("d"),
            }).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        // An empty or all-space query shows _allItems itself; otherwise it is a case-insensitive
        // match on name or description, so "sky" matches a library named "Skyline".
        var filtered = string.IsNullOrEmpty(query)
            ? _allItems
            : _allItems.Where(l => l.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                   || l.Description.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        LibraryList.ItemsSource = filtered;
        CountText.Text = filtered.Count == 1 ? "1 library" : string.Format(Strings.LibrariesCountMany, filtered.Count);
        // The placeholder tests the raw text, not the trimmed query, so a box holding only spaces
        // hides the placeholder yet still lists every library.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rename and description need exactly one library, merge at least two, delete at least
        // one.
        var count = LibraryList.SelectedItems.Count;
        RenameBtn.IsEnabled = count == 1;
        DescriptionBtn.IsEnabled = count == 1;
        MergeBtn.IsEnabled = count >= 2;
        DeleteBtn.IsEnabled = count >= 1;
    }

    private List<LibraryListItem> Selected() => LibraryList.SelectedItems.Cast<LibraryListItem>().ToList();

    private async void OnRenameClick(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is not LibraryListItem item) return;
        var dialog = new InputDialog(Strings.RenameLibrary, Strings.NewNamePrompt, item.Name) { Owner = this };
        // A cancelled dialog or an unchanged name returns before the service call, so nothing
        // reloads and the status line stays as it was.
        if (dialog.ShowDialog() != true || dialog.ResultText == item.Name) return;

        var result = await _libraryService.RenameCollectionAsync(item.Id, dialog.ResultText);
        await ReportAsync(result.IsSuccess, result.Error, $"Renamed to '{dialog.ResultText}'");
    }

    private async void OnDescriptionClick(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is not LibraryListItem item) return;
        var dialog = new InputDialog(Strings.EditDescriptionTitle, Strings.DescriptionPrompt, item.Description) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        var result = await _libraryService.UpdateCollectionDescriptionAsync(item.Id, dialog.ResultText);
        await ReportAsync(result.IsSuccess, result.Error, $"Description of '{item.Name}' updated");
    }

    private async void OnMergeClick(object sender, RoutedEventArgs e)
    {
        var selected = Selected();
        if (selected.Count < 2) return;

        var names = selected.Select(l => l.Name).ToArray();
        // The selected names are offered as the choices, with the first selected library
        // preselected; the chosen name decides which library survives.
        var dialog = new InputDialog(Strings.MergeLibrariesTitle, string.Format(Strings.MergeLibrariesPrompt, selected.Count), selected[0].Name, names) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // The target is found by exact name; text naming no selected library ends the merge with
        // no message, and if two selected libraries share a name the first one is taken.
        var target = selected.FirstOrDefault(l => l.Name == dialog.ResultText);
        if (target == null) return;
        // Every other selected library is a source; the confirmation shows their count and their
        // combined asset count.
        var sources = selected.Where(l => l.Id != target.Id).ToList();

        if (!ConfirmDialog.AskDanger(this, Strings.ConfirmMergeTitle,
                string.Format(Strings.ConfirmMergeLibrariesBody, sources.Count, target.Name, sources.Sum(l => l.AssetCount)),
                Strings.Merge, Strings.Cancel))
            return;

        var result = await _libraryService.MergeCollectionsAsync(target.Id, sources.Select(l => l.Id));
        await ReportAsync(result.IsSuccess, result.Error, $"Merged {sources.Count} library(ies) into '{target.Name}'");
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var selected = Selected();
        if (selected.Count == 0) return;

        // Names for a few libraries, only the count for more, so the message stays short.
        var names = selected.Count <= 5
            ? string.Join(", ", selected.Select(l => $"'{l.Name}'"))
            : string.Format(Strings.LibrariesCountMany, selected.Count);
        if (!ConfirmDialog.AskDanger(this, Strings.ConfirmDeleteTitle,
                string.Format(Strings.ConfirmDeleteLibrariesBody, names, selected.Sum(l => l.AssetCount)),
                Strings.Delete, Strings.Cancel))
            return;

        // Deletion runs one library at a time and continues past failures, keeping only the first
        // error; with three selected and one failing, the status reads "Deleted 2 library(ies)"
        // and the error is not shown.
        var deleted = 0;
        string? error = null;
        foreach (var item in selected)
        {
            var result = await _libraryService.DeleteCollectionAsync(item.Id);
            if (result.IsSuccess) deleted++;
            else error ??= result.Error;
        }
        await ReportAsync(deleted > 0, error, $"Deleted {deleted} library(ies)");
    }

    /// <summary>Marks the change and reloads after a success; shows the error otherwise.</summary>
    private async Task ReportAsync(bool success, string? error, string successText)
    {
        if (!success)
        {
            // A failure leaves LibrariesChanged and the list untouched.
            ShowStatus(error ?? "The change could not be saved.", isError: true);
            return;
        }
        LibrariesChanged = true;
        ShowStatus(successText);
        // The reload replaces the list's ItemsSource after the status is set, so the success text
        // stays visible.
        await LoadLibrariesAsync();
    }

    private void ShowStatus(string text, bool isError = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            isError ? "#F38BA8" : "#A6E3A1"));
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    /// <summary>
    /// Setting DialogResult closes the window and makes ShowDialog return LibrariesChanged.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => DialogResult = LibrariesChanged;
}
