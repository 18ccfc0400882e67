/*
 * Manages watched folders through ILibraryService: lists them with per-folder asset counts, adds
 * and imports one, removes one with or without its assets, and switches auto-import per row.
 * Adding first registers the folder; when License is set, the folder is then scanned at once,
 * capped by the trial's remaining count, while SetBusy locks the add, remove and close buttons and
 * _busy stops a selection change from re-enabling Remove. Adds and removals end by reloading the
 * list from the service, and every saved change sets FoldersChanged. WatchedFolderItem is the row
 * shown for each folder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.Locale;
using PelveNor.Licensing.Client;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Lists the watched folders with their asset counts; adds a folder (images only, or with
/// videos) and imports it, removes one with or without its assets, and switches auto-import.
/// FoldersChanged tells the caller to refresh the grid.
/// </summary>
public partial class WatchedFoldersDialog : Window
{
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// True only while an added folder is being imported; read by the selection handler, SetBusy
    /// and the close button.
    /// </summary>
    private bool _busy;

    public bool FoldersChanged { get; private set; }

    /// <summary>
    /// The licence whose trial limit caps the import of an added folder. Without it an added
    /// folder is only registered, and its files come in with the next rescan (which applies the
    /// cap), so this dialog can never import past the trial limit.
    /// </summary>
    public ILicenseService? License { get; init; }

    public WatchedFoldersDialog(ILibraryService libraryService)
    {
        _libraryService = libraryService;
        InitializeComponent();
        Title = Strings.WatchedFolders;
        TitleText.Text = Strings.WatchedFolders;
        AddBtn.Content = Strings.AddFolder;
        AddWithVideosBtn.Content = Strings.AddFolderWithVideos;
        RemoveBtn.Content = Strings.Remove + "...";
        CloseBtn.Content = Strings.Close;
        // Loaded after the window exists, as TagManagerDialog does.
        Loaded += async (_, _) => await LoadFoldersAsync();
    }

    private async Task LoadFoldersAsync()
    {
        var folders = await _libraryService.GetWatchedFoldersAsync();
        // Counts are keyed by folder id; a folder absent from the map shows 0 through
        // GetValueOrDefault.
        var counts = await _libraryService.GetWatchedFolderAssetCountsAsync();
        FolderList.ItemsSource = folders.Select(f => new WatchedFolderItem
        {
            Id = f.Id,
            Path = f.Path,
            AutoImport = f.AutoImport,
            AssetCount = counts.GetValueOrDefault(f.Id),
        }).ToList();
        // With folders present the status line is left as it was, so an import or removal message
        // stays visible after the reload.
        if (folders.Count == 0) ShowStatus(Strings.StatusNoWatchedFolders);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => RemoveBtn.IsEnabled = !_busy && FolderList.SelectedItem is WatchedFolderItem;

    private async void OnAddClick(object sender, RoutedEventArgs e) => await AddFolderAsync(includeVideos: false);
    private async void OnAddWithVideosClick(object sender, RoutedEventArgs e) => await AddFolderAsync(includeVideos: true);

    private async Task AddFolderAsync(bool includeVideos)
    {
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = includeVideos ? Strings.AddFolderWithVideos : Strings.AddFolder };
        // A cancelled picker returns before anything is stored.
        if (picker.ShowDialog(this) != true) return;

        var added = await _libraryService.AddWatchedFolderAsync(picker.FolderName);
        if (!added.IsSuccess)
        {
            ShowStatus(added.Error ?? "The folder could not be added.", isError: true);
            return;
        }
        // Set as soon as registration succeeds, even if the scan below fails, because the folder
        // itself is now stored.
        FoldersChanged = true;

        if (License is null)
        {
            ShowStatus("Folder added. Rescan to import its files.");
            await LoadFoldersAsync();
            return;
        }

        SetBusy(true);
        try
        {
            // The trial counts the whole library, as the watcher and the rescan do.
            int? remaining = null;
            if (!License.IsLicensed)
            {
                // The remaining count is taken against every asset in the library; if the trial
                // allows three more, the scan gets limit 3. A licensed user keeps remaining at
                // null, so the scan has no cap.
                remaining = License.AssetsRemainingInTrial((await _libraryService.GetAllAssetsAsync()).Count);
                if (remaining <= 0)
                {
                    ShowStatus(Strings.StatusTrialLimitReached, isError: true);
                    return;
                }
            }

            var imported = 0;
            var videosSkipped = false;
            // A Progress created on the UI thread posts each report back to it, so the counter and
            // status line can be updated here; the final count shown comes from scan.Value, not
            // from this counter.
            var progress = new Progress<Asset>(_ => ShowStatus($"{Strings.StatusImporting} {++imported}"));
            // The skipped-video callback only raises a flag; the message is chosen after the scan
            // returns.
            var scan = await _libraryService.ScanFolderAsync(
                added.Value!.Id,
                progress: progress,
                limit: remaining,
                onMovsSkippedNoFfmpeg: _ => videosSkipped = true,
                includeVideos: includeVideos);

            if (!scan.IsSuccess)
                ShowStatus(scan.Error ?? "The folder could not be scanned.", isError: true);
            else if (videosSkipped)
                ShowStatus($"Imported {scan.Value} asset(s). Videos were skipped because FFmpeg is not installed (Tools → Download FFmpeg, then rescan).", isError: true);
            else
                ShowStatus($"Imported {scan.Value} asset(s).");
        }
        finally
        {
            // Runs on every path after SetBusy(true), the trial-limit return included, so the
            // buttons come back and the list reloads.
            SetBusy(false);
            await LoadFoldersAsync();
        }
    }

    private async void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is not WatchedFolderItem item) return;

        // 0 = cancel, 1 = remove the folder and keep its assets, 2 = remove the assets too.
        var choice = ConfirmDialog.AskChoice(this, Strings.WatchedFolders,
            $"Stop watching '{item.Path}'?\n\nIts {item.AssetCount} asset(s) can stay in the library or be removed from it. Files on disk are not touched.",
            "⚠",
            (Strings.Cancel, "#313244"),
            ("Keep Assets", "#F9E2AF"),
            ("Remove Assets", "#F38BA8"));
        // Any value of 0 or below means cancel, so nothing is removed.
        if (choice <= 0) return;

        // Only the third button deletes the folder's assets.
        var result = await _libraryService.RemoveWatchedFolderAsync(item.Id, deleteAssets: choice == 2);
        if (!result.IsSuccess)
        {
            ShowStatus(result.Error ?? "The folder could not be removed.", isError: true);
            return;
        }
        FoldersChanged = true;
        // The count shown is the one from the last load, captured before removal.
        ShowStatus(choice == 2 ? $"Removed the folder and {item.AssetCount} asset(s)." : "Removed the folder.");
        await LoadFoldersAsync();
    }

    private async void OnAutoImportClick(object sender, RoutedEventArgs e)
    {
        // Takes the check box whose DataContext is a folder row; by the time Click arrives the box
        // has already toggled, so IsChecked holds the wanted new value.
        if (sender is not CheckBox { DataContext: WatchedFolderItem item } box) return;
        var autoImport = box.IsChecked == true;
        var result = await _libraryService.UpdateWatchedFolderAsync(item.Id, autoImport);
        if (result.IsSuccess)
        {
            // The row changes only after the service saves it, so the failure branch can restore
            // the box from the row.
            item.AutoImport = autoImport;
            FoldersChanged = true;
        }
        else
        {
            // Puts the box back to the stored state.
            box.IsChecked = item.AutoImport;
            ShowStatus(result.Error ?? "The setting could not be saved.", isError: true);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        AddBtn.IsEnabled = !busy;
        AddWithVideosBtn.IsEnabled = !busy;
        // Remove comes back only when a folder is selected, matching OnSelectionChanged.
        RemoveBtn.IsEnabled = !busy && FolderList.SelectedItem is WatchedFolderItem;
        CloseBtn.IsEnabled = !busy;
    }

    private void ShowStatus(string text, bool isError = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            isError ? "#F38BA8" : "#A6E3A1"));
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();

    /// <summary>Closing waits for an import in progress, which has no cancel.</summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Close leaves DialogResult unset, so the caller reads FoldersChanged rather than
        // ShowDialog's result.
        if (!_busy) Close();
    }
}

/// <summary>
/// One row of the folder list; its properties raise no change notification, so new values show only
/// when LoadFoldersAsync assigns a fresh list.
/// </summary>
public class WatchedFolderItem
{
    public int Id { get; set; }
    public string Path { get; set; } = "";
    public bool AutoImport { get; set; }
    public int AssetCount { get; set; }
    /// <summary>
    /// One gives "1 asset", zero gives "0 assets".
    /// </summary>
    public string CountText => AssetCount == 1 ? "1 asset" : $"{AssetCount} assets";
}
