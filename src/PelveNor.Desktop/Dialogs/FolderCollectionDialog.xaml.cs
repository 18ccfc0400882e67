/*
 * Holds a dialog where the user assigns a folder to collections. The caller passes in the existing
 * collection names to list, then reads the public properties once the window closes. Assign copies
 * the selected string items and an optional trimmed new name. If there is neither, it ends the
 * same way as Skip: DialogResult false and Assigned false. Both paths store the skip checkbox
 * state in DontAskAgain, while the close button leaves the properties untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelveNor.Desktop.Dialogs;

public partial class FolderCollectionDialog : Window
{
    public FolderCollectionDialog(IReadOnlyList<string> existingCollections)
    {
        InitializeComponent();
        CollectionList.ItemsSource = existingCollections;
    }

    /// <summary>
    /// Filled only by Assign, so it stays empty after Skip or Close.
    /// </summary>
    public List<string> SelectedCollectionNames { get; } = new();
    public string? NewCollectionName { get; private set; }
    public bool DontAskAgain { get; private set; }
    public bool Assigned { get; private set; }

    private void OnAssignClick(object sender, RoutedEventArgs e)
    {
        SelectedCollectionNames.Clear();
        foreach (var item in CollectionList.SelectedItems)
        {
            if (item is string name)
                SelectedCollectionNames.Add(name);
        }

        // Whitespace-only input counts as no new name, so "   " gives null.
        var newName = NewCollectionBox.Text?.Trim();
        NewCollectionName = string.IsNullOrWhiteSpace(newName) ? null : newName;

        if (SelectedCollectionNames.Count == 0 && NewCollectionName is null)
        {
            DontAskAgain = SkipCheckBox.IsChecked == true;
            Assigned = false;
            DialogResult = false;
            return;
        }

        DontAskAgain = SkipCheckBox.IsChecked == true;
        Assigned = true;
        DialogResult = true;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        DontAskAgain = SkipCheckBox.IsChecked == true;
        Assigned = false;
        DialogResult = false;
    }
}
