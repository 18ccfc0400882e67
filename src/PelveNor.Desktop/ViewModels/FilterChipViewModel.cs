namespace PelveNor.Desktop.ViewModels;

/// <summary>
/// An active filter shown as a removable chip above the grid. Remove undoes just this filter;
/// the view model builds the chips from its filter state, so a removed chip disappears on the
/// rebuild that the filter change triggers.
/// </summary>
public sealed class FilterChipViewModel
{
    public string Label { get; }
    public Action Remove { get; }

    public FilterChipViewModel(string label, Action remove)
    {
        Label = label;
        Remove = remove;
    }
}
