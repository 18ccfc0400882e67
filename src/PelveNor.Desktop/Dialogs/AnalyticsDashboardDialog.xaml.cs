/*
 * Fetches the library statistics once the window has loaded and turns them into label and value
 * string pairs for two lists: one flat list of totals and one list of titled sections. Each count
 * is formatted with N0, so it gets the current culture's thousands separators. If the fetch
 * throws, the exception message replaces the loading text and both lists stay unfilled.
 */
using System.Windows;
using System.Windows.Input;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Library figures from ILibraryService.GetLibraryStatsAsync: totals, then the top tags, the most
/// placed assets and the colour, blend-mode, rating and file-type breakdowns.
/// </summary>
public partial class AnalyticsDashboardDialog : Window
{
    private readonly ILibraryService _libraryService;

    public AnalyticsDashboardDialog(ILibraryService libraryService)
    {
        _libraryService = libraryService;
        InitializeComponent();
        Title = Strings.AnalyticsDashboard;
        TitleText.Text = Strings.AnalyticsDashboard;
        CloseBtn.Content = Strings.Close;
        StatusText.Text = Strings.StatusLoadingLibrary;
        // Loading starts from Loaded rather than in the constructor, so the window is already
        // showing the loading text while the query runs.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        LibraryStats stats;
        try
        {
            stats = await _libraryService.GetLibraryStatsAsync();
        }
        catch (Exception ex)
        {
            // Only the fetch is guarded, and returning here leaves TotalsList and SectionsList
            // without items.
            StatusText.Text = ex.Message;
            return;
        }

        TotalsList.ItemsSource = new List<StatRow>
        {
            new(Strings.StatsAssets, stats.TotalAssets.ToString("N0")),
            new(Strings.StatsTags, stats.TotalTags.ToString("N0")),
            new(Strings.StatsCollections, stats.TotalCollections.ToString("N0")),
            new(Strings.StatsFavorites, stats.FavoritedCount.ToString("N0")),
            new(Strings.StatsTagged, stats.TaggedCount.ToString("N0")),
            new(Strings.StatsInCollection, stats.InCollectionCount.ToString("N0")),
        };

        // The number of stars is the array index: a RatingDistribution of length 6 gives rows for
        // five stars down to one star, then the unrated count.
        SectionsList.ItemsSource = new List<StatSection>
        {
            new(Strings.StatsTopTags, stats.TopTags.Select(t => new StatRow(t.Name, t.Count.ToString("N0"))).ToList()),
            new($"{Strings.StatsMostPlaced} ({Strings.StatsTimesPlaced})",
                stats.TopMostUsed.Select(m => new StatRow(m.FileName, m.TimesPlaced.ToString("N0"))).ToList()),
            new(Strings.StatsColors, Breakdown(stats.ColorDistribution)),
            new(Strings.StatsBlendModes, Breakdown(stats.BlendModeDistribution)),
            // Highest rating first; index 0 is "not rated".
            new(Strings.StatsRatings, Enumerable.Range(0, stats.RatingDistribution.Length).Reverse()
                .Select(r => new StatRow(r == 0 ? "Not rated" : new string('★', r), stats.RatingDistribution[r].ToString("N0")))
                .ToList()),
            new(Strings.StatsFileTypes, Breakdown(stats.FileTypeDistribution)),
        };

        // Bytes are divided by 1,048,576 and shown with one decimal, so 5,242,880 becomes "5.0 MB
        // on disk". A total of zero clears the status line instead.
        StatusText.Text = stats.TotalSize > 0 ? $"{stats.TotalSize / (1024.0 * 1024.0):N1} MB on disk" : "";
    }

    /// <summary>Largest first; empty entries are left out so short lists stay readable.</summary>
    private static List<StatRow> Breakdown(Dictionary<string, int> counts) =>
        counts.Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new StatRow(string.IsNullOrEmpty(kv.Key) ? "(none)" : kv.Key, kv.Value.ToString("N0")))
            .ToList();

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Both parts are display strings, so each number is formatted before it reaches a row.
/// </summary>
public record StatRow(string Label, string Value);

/// <summary>
/// One titled group of rows; LoadAsync builds one section for each list of top items and each
/// breakdown.
/// </summary>
public record StatSection(string Title, List<StatRow> Rows);
