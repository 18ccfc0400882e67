using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Threading;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Desktop.Dialogs;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Services;
using PelveNor.Licensing.Client;
using PelveNor.Licensing.Shared;

namespace PelveNor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private Task BulkCreateGroupAsync()
    {
        // Bulk grouping needs at least two selected assets; with fewer than
        // two the command returns without opening the dialog.
        if (SelectedAssets.Count < 2)
            return Task.CompletedTask;

        // The proposed name is the current search text when there is one, otherwise the first
        // selected asset's file name, otherwise an empty string.
        var dialog = new InputDialog(Strings.CreateGroupTitle, Strings.CreateGroupPrompt,
            string.IsNullOrWhiteSpace(SearchQuery) ? SelectedAssets.FirstOrDefault()?.FileName ?? "" : SearchQuery);
        dialog.Owner = System.Windows.Application.Current.MainWindow;
        if (dialog.ShowDialog() != true)
            return Task.CompletedTask;

        // Ids and the cover are copied out before the filter and search are cleared, so the
        // background work does not depend on the selection changing afterwards.
        var ids = SelectedAssets.Select(a => a.Id).ToList();
        var coverId = ids[0];
        // Clearing the folder filter and the search text means the new group can be seen in an
        // unfiltered view once the operation finishes.
        ClearCollectionFilter();
        SearchQuery = string.Empty;

        return RunLongOperationAsync(async () =>
        {
            var group = await _libraryService.CreateGroupAsync(dialog.ResultText, ids);
            // The cover is only set when a group came back; video frames, for one, can't be
            // regrouped, and the reason goes to the status bar.
            if (!group.IsSuccess)
            {
                StatusText = group.Error ?? Strings.SomethingWentWrong;
                return;
            }
            await _libraryService.SetGroupCoverAsync(group.Value!.Id, coverId);
            StatusText = string.Format(Strings.StatusGroupCreated, group.Value.Name);
            await RefreshCurrentViewAsync();
        });
    }

    [RelayCommand]
    private Task BulkAddToGroupAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return Task.CompletedTask;
        // The ids are taken before the view switches to the target group, because changing the
        // view can change what is selected.
        var ids = SelectedAssets.Select(a => a.Id).ToList();
        if (ids.Count == 0)
            return Task.CompletedTask;

        ClearCollectionFilter();
        SearchQuery = string.Empty;
        SelectedGroup = group;

        return RunLongOperationAsync(async () =>
        {
            // All assets move in one call; video frames, and a video's sealed group, are refused
            // as a whole.
            var moved = await _libraryService.AddAssetsToGroupAsync(group.Id, ids);
            StatusText = moved.IsSuccess
                ? string.Format(Strings.StatusAddedToGroup, moved.Value, group.Name)
                : group.IsMovGroup ? Strings.StatusGroupMovSealed : moved.Error ?? Strings.SomethingWentWrong;
            await RefreshCurrentViewAsync();
        });
    }

    [RelayCommand]
    private Task DetectSeriesAsync()
    {
        return RunLongOperationAsync(async () =>
        {
            // When nothing is found the library is left as it was.
            var detected = await _libraryService.DetectSeriesAsync();

            if (detected.Count == 0)
            {
                StatusText = Strings.DetectSeriesNoneFound;
                return;
            }

            // The user confirms the list before anything is grouped; a long list is cut so the
            // dialog stays on screen.
            var list = string.Join("\n", detected.Take(25).Select(s => $"• {s.Stem} ({s.Count})"));
            if (detected.Count > 25) list += $"\n… +{detected.Count - 25}";
            if (!ConfirmDialog.Ask(System.Windows.Application.Current.MainWindow, Strings.DetectSeriesTitle,
                    Strings.DetectSeriesIntro + "\n\n" + list, Strings.DetectSeriesCreateBtn, Strings.Cancel))
                return;

            // One group per series, named after the series' stem.
            var created = 0;
            foreach (var item in detected)
            {
                var result = await _libraryService.CreateGroupAsync(item.Stem, item.AssetIds);
                if (result.IsSuccess) created++;
            }
            StatusText = string.Format(Strings.StatusSeriesGroupsCreated, created);

            // The group selection is cleared after the groups reload, so the grid shows the
            // library with the new group tiles.
            await RefreshCurrentViewAsync();
            SelectedGroup = null;
        });
    }

    [RelayCommand]
    private void OpenGroup(AssetGroupViewModel? group)
    {
        if (group == null)
            return;
        // The grid then shows the group's members in order; CloseGroup goes back.
        SelectedGroup = group;
    }

    [RelayCommand]
    private async Task RenameGroupAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return;
        var dialog = new InputDialog(Strings.RenameGroupDots, Strings.RenameGroupPrompt, group.Name);
        dialog.Owner = System.Windows.Application.Current.MainWindow;
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            var renamed = await _libraryService.RenameGroupAsync(group.Id, dialog.ResultText);
            // The displayed name changes only after the database rename has succeeded; on failure
            // the error message goes to the status bar.
            if (!renamed.IsSuccess)
            {
                StatusText = renamed.Error ?? Strings.SomethingWentWrong;
                return;
            }
            group.Name = renamed.Value!.Name;
            StatusText = string.Format(Strings.StatusGroupRenamed, group.Name);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(AssetGroupViewModel? group)
    {
        if (group == null)
            return;
        // The count read here is the view model's cached AssetCount, which may differ from the
        // database at the moment of deletion.
        var count = group.AssetCount;
        // 0 = cancel, 1 = ungroup and keep the assets, 2 = delete the assets too. A video group is
        // only asked about deleting, since its frames can't stay without it.
        var owner = System.Windows.Application.Current.MainWindow;
        int choice = group.IsMovGroup
            ? (ConfirmDialog.AskDanger(owner, Strings.ConfirmDeleteMovGroupTitle,
                string.Format(Strings.ConfirmDeleteMovGroupMsg, group.Name, count)) ? 2 : 0)
            : ConfirmDialog.AskChoice(owner, Strings.ConfirmDeleteGroupTitle,
                string.Format(Strings.ConfirmDeleteGroupChoiceMsg, group.Name, count), "⚠",
                (Strings.Cancel, "#313244"),
                (Strings.UngroupKeepAssets, "#89B4FA"),
                (Strings.DeleteGroupAndAssets, "#F38BA8"));
        if (choice <= 0)
            return;
        try
        {
            // A video group's frames go with it inside DeleteGroupAsync; other assets deleted with
            // their group leave the library but stay on disk.
            var result = choice == 2 && !group.IsMovGroup
                ? await _libraryService.DeleteGroupWithAssetsAsync(group.Id, deleteFilesFromDisk: false)
                : await _libraryService.DeleteGroupAsync(group.Id);
            if (!result.IsSuccess)
            {
                StatusText = result.Error ?? Strings.SomethingWentWrong;
                return;
            }
            StatusText = group.IsMovGroup ? string.Format(Strings.StatusMovGroupDeleted, result.Value)
                : choice == 2 ? string.Format(Strings.StatusDeletedFromApp, result.Value)
                : string.Format(Strings.StatusGroupDeleted, group.Name);
            if (choice == 2)
            {
                _libraryAssetCount -= result.Value;
                await LoadTagsAsync();
                await LoadCollectionsAsync();
            }
            // The whole current view is refreshed after the deletion instead of removing just this
            // group from the list.
            await RefreshCurrentViewAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SetGroupCoverAsync(AssetViewModel? asset)
    {
        // In group view the cover is applied to the open group; in any other view it goes to
        // whatever group the asset belongs to in the database.
        if (IsGroupViewMode)
        {
            var targetGroup = SelectedGroup;
            if (targetGroup == null || asset == null)
                return;
            try
            {
                // The cover is the asset itself, so the tile shows its thumbnail.
                var result = await _libraryService.SetGroupCoverAsync(targetGroup.Id, asset.Id);
                if (result.IsSuccess) targetGroup.ThumbnailPath = asset.ThumbnailPath;
                StatusText = result.IsSuccess ? Strings.StatusCoverSet : result.Error ?? Strings.SomethingWentWrong;
            }
            catch (Exception ex)
            {
                StatusText = ex.Message;
            }
        }
        else if (asset != null)
        {
            var assetEntity = (await _libraryService.GetAssetByIdAsync(asset.Id)).Value;
            // An asset that is not in any group gets no cover change and shows no message.
            if (assetEntity != null && assetEntity.GroupId.HasValue)
            {
                var result = await _libraryService.SetGroupCoverAsync(assetEntity.GroupId.Value, asset.Id);
                if (!result.IsSuccess)
                {
                    StatusText = result.Error ?? Strings.SomethingWentWrong;
                    return;
                }

                // Only a group that is already loaded in Groups gets its thumbnail updated on
                // screen.
                var groupVm = Groups.FirstOrDefault(g => g.Id == assetEntity.GroupId.Value);
                if (groupVm != null)
                    groupVm.ThumbnailPath = asset.ThumbnailPath;
                StatusText = Strings.StatusCoverSet;
            }
        }
    }

    [RelayCommand]
    private Task BulkRemoveFromGroupAsync()
    {
        // Removal only applies while a group is open; outside group view the command does nothing.
        if (!IsGroupViewMode || SelectedGroup == null)
            return Task.CompletedTask;
        var selected = SelectedAssets.ToList();
        if (selected.Count == 0)
            return Task.CompletedTask;

        return RunLongOperationAsync(async () =>
        {
            // Taking assets out of their group keeps them in the library; a video's frames are
            // refused, since they exist only as that video's group.
            var removed = await _libraryService.RemoveAssetsFromGroupAsync(selected.Select(a => a.Id));
            StatusText = removed.IsSuccess
                ? string.Format(Strings.StatusRemovedFromGroup, removed.Value)
                : SelectedGroup?.IsMovGroup == true ? Strings.StatusGroupMovSealed : removed.Error ?? Strings.SomethingWentWrong;
            await RefreshCurrentViewAsync();
        });
    }


    [RelayCommand]
    private void ActivateLicense()
    {
        // The dialog closes with true only once the licence server accepted the key.
        var dialog = new ActivateLicenseDialog(_licenseService) { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true)
            return;
        UpdateLicenseState();
        UpdateTrialWarning();
        StatusText = Strings.StatusLicenseActivated;
    }

    [RelayCommand]
    private async Task DeactivateLicenseAsync()
    {
        if (!ConfirmDialog.Ask(System.Windows.Application.Current.MainWindow, Strings.ConfirmDeactivation,
                Strings.ConfirmDeactivationMsg, Strings.Deactivate, Strings.Cancel))
            return;

        // The status says deactivated only once the saved key is gone.
        await _licenseService.ClearAsync();
        UpdateLicenseState();
        UpdateTrialWarning();
        StatusText = Strings.StatusLicenseDeactivated;
    }

}

public partial class TagChipViewModel : ObservableObject
{
    public string Name { get; }
    public TagSource Source { get; }
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiUnconfirmed), nameof(DisplayName))]
    private bool _isConfirmed;

    public TagChipViewModel(string name, TagSource source, bool isConfirmed)
    {
        Name = name;
        Source = source;
        _isConfirmed = isConfirmed;
    }

    /// <summary>
    /// Any tag that is not manual and not yet confirmed counts as an unconfirmed AI tag.
    /// </summary>
    public bool IsAiUnconfirmed => Source != TagSource.Manual && !IsConfirmed;
    /// <summary>
    /// Unconfirmed AI tags are shown with a ✦ in front; confirming one changes the display name
    /// through the change notification.
    /// </summary>
    public string DisplayName => IsAiUnconfirmed ? "✦ " + Name : Name;
}
