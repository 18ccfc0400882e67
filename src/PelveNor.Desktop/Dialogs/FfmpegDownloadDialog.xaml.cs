using System.Windows;
using System.Windows.Input;
using PelveNor.Core.Services;
using PelveNor.Desktop.Locale;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Downloads FFmpeg through FfmpegManager with progress, the same way ModelDownloadDialog fetches
/// the CLIP models. ShowDialog returns true only after a successful download.
/// </summary>
public partial class FfmpegDownloadDialog : Window
{
    private readonly FfmpegManager _ffmpeg;
    private CancellationTokenSource? _cts;

    public bool DownloadSucceeded { get; private set; }

    public FfmpegDownloadDialog(FfmpegManager ffmpeg)
    {
        InitializeComponent();
        _ffmpeg = ffmpeg;
        Title = Strings.FfmpegTitle;
        TitleText.Text = Strings.FfmpegTitle;
        DescriptionText.Text = Strings.FfmpegDescription;
        CancelBtn.Content = Strings.Cancel;
        DownloadBtn.Content = Strings.Download;
        StatusText.Text = _ffmpeg.IsAvailable ? "FFmpeg is already installed" : Strings.ReadyToDownload;
    }

    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        DownloadBtn.IsEnabled = false;
        // A fresh source per attempt, so a Retry never gets a token that was already cancelled.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        StatusText.Text = Strings.Downloading;
        DetailText.Text = "";
        ProgressBar.Value = 0;

        // Attached for this attempt only, so a Retry does not receive each report twice.
        _ffmpeg.DownloadProgress += OnProgress;
        try
        {
            DownloadSucceeded = await _ffmpeg.DownloadAsync(_cts.Token) && _ffmpeg.IsAvailable;
        }
        finally
        {
            _ffmpeg.DownloadProgress -= OnProgress;
        }

        if (DownloadSucceeded)
        {
            StatusText.Text = Strings.FfmpegDownloadComplete;
            ProgressBar.Value = 100;
            DetailText.Text = "";
            CancelBtn.Content = Strings.Close;
            DownloadBtn.Content = "Done";
        }
        else
        {
            StatusText.Text = "Download failed";
            // DownloadAsync reports every failure through LastError rather than throwing.
            DetailText.Text = _ffmpeg.LastError ?? "Unknown error. Check your internet connection.";
            DownloadBtn.Content = "Retry";
            DownloadBtn.IsEnabled = true;
        }
    }

    private void OnProgress(string fileName, double progress)
    {
        // Raised on the download's thread; BeginInvoke keeps the download from waiting on the UI.
        Dispatcher.BeginInvoke(() =>
        {
            ProgressBar.Value = progress * 100;
            StatusText.Text = string.Format(Strings.FfmpegDownloadStatus, fileName);
            DetailText.Text = $"{progress:P0}";
        });
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        // Setting DialogResult closes the window; the owner's ShowDialog returns true on success.
        DialogResult = DownloadSucceeded;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops a download still running when the window closes some other way.
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
