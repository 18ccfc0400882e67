/*
 * Shows the current and offered versions with the changelog, and lets the user update now,
 * postpone, or skip this version. Updating disables the buttons, downloads the installer through
 * UpdateService while showing progress, then launches it and shuts the application down. If the
 * launch fails, the user is told where the file was saved. A cancellation token source created for
 * the download is cancelled when the window closes. The caller reads SkippedVersion to tell a skip
 * from a postpone.
 */
using System;
using PelveNor.Desktop.Services;

namespace PelveNor.Desktop.Dialogs;

public partial class UpdateAvailableDialog : System.Windows.Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateInfo _updateInfo;
    /// <summary>
    /// Null until a download starts; OnClosed cancels and disposes it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    public bool SkippedVersion { get; private set; }

    public UpdateAvailableDialog(UpdateService updateService, UpdateInfo updateInfo)
    {
        InitializeComponent();
        _updateService = updateService;
        _updateInfo = updateInfo;

        VersionText.Text = $"v{UpdateService.CurrentVersion}  →  v{updateInfo.Version}";
        ChangelogText.Text = string.IsNullOrWhiteSpace(updateInfo.Changelog)
            ? "No changelog provided."
            : updateInfo.Changelog;
    }

    void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

    void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();

    void OnLaterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    void OnSkipClick(object sender, System.Windows.RoutedEventArgs e)
    {
        SkippedVersion = true;
        DialogResult = false;
        Close();
    }

    async void OnUpdateClick(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateBtn.IsEnabled = false;
        LaterBtn.IsEnabled = false;
        SkipBtn.IsEnabled = false;
        ProgressPanel.Visibility = System.Windows.Visibility.Visible;
        UpdateBtn.Content = "Downloading...";

        _cts = new System.Threading.CancellationTokenSource();

        try
        {
            // Progress<T> created on the UI thread runs its callback there, so the controls can be
            // set directly. p is scaled as a fraction and truncated, so 0.457 becomes 45 and only
            // 1.0 shows the completion text.
            var progress = new Progress<double>(p =>
            {
                int pct = (int)(p * 100);
                ProgressBar.Value = pct;
                ProgressText.Text = pct < 100 ? $"Downloading... {pct}%" : "Download complete. Launching installer...";
            });

            string installerPath = await _updateService.DownloadInstallerAsync(
                _updateInfo.DownloadUrl, progress, _cts.Token);

            if (!UpdateService.LaunchInstaller(installerPath))
            {
                ConfirmDialog.Warn(this, "Update", $"Could not launch the installer.\nThe file was saved to:\n{installerPath}\n\nPlease run it manually.");
                DialogResult = false;
                Close();
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ConfirmDialog.Error(this, "Update Error", $"Download failed:\n{ex.Message}\n\nPlease try again later.");
            // Restores the buttons and label so that the user can retry.
            UpdateBtn.IsEnabled = true;
            LaterBtn.IsEnabled = true;
            SkipBtn.IsEnabled = true;
            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            UpdateBtn.Content = "Update Now";
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
