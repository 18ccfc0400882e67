/*
 * Lets the user fetch the tagging models through a ClipModelManager and shows per-file progress
 * while they download. If model files already exist, they are deleted first. The outcome is
 * exposed through DownloadSucceeded and returned as the DialogResult. Each click creates a
 * CancellationTokenSource, which the Close and Cancel buttons cancel, and which OnClosed cancels
 * and disposes whenever the window closes.
 */
using System.Windows;
using System.Windows.Input;
using PelveNor.Core.Tagging;

namespace PelveNor.Desktop.Dialogs;

public partial class ModelDownloadDialog : Window
{
    private readonly ClipModelManager _modelManager;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Taken from the manager's result once the awaited download returns, so it stays false if the
    /// call throws. The close handlers pass it on as DialogResult.
    /// </summary>
    public bool DownloadSucceeded { get; private set; }

    public ModelDownloadDialog(ClipModelManager modelManager)
    {
        InitializeComponent();
        _modelManager = modelManager;

        // Only relabels the UI here; deleting the old files happens in OnDownloadClick.
        if (_modelManager.ModelsExist)
        {
            StatusText.Text = "Models already downloaded";
            DownloadBtn.Content = "Redownload";
            DetailText.Text = "Click Redownload to replace existing model files.";
        }
    }

    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        DownloadBtn.IsEnabled = false;
        // Each click gets a fresh source, and its token is passed to DownloadModelsAsync so the
        // close paths can cancel that run.
        _cts = new CancellationTokenSource();

        if (_modelManager.ModelsExist)
        {
            StatusText.Text = "Removing old models...";
            // The old files are gone before the download begins, so no model files exist until
            // DownloadModelsAsync finishes.
            _modelManager.DeleteModels();
        }

        StatusText.Text = "Downloading...";
        DetailText.Text = "";
        ProgressBar.Value = 0;

        // Subscribed only for this run; the finally block unsubscribes so repeated clicks do not
        // stack handlers.
        _modelManager.DownloadProgress += OnProgress;

        try
        {
            var success = await _modelManager.DownloadModelsAsync(_cts.Token);
            DownloadSucceeded = success;

            if (success)
            {
                StatusText.Text = "Download complete!";
                ProgressBar.Value = 100;
                DetailText.Text = "Models are ready. AI tagging will be available on next import.";
                CancelBtn.Content = "Close";
            }
            else
            {
                StatusText.Text = "Download failed";
                // Falls back to generic text when the manager recorded no error.
                DetailText.Text = _modelManager.LastError ?? "Unknown error. Check your internet connection.";
            }
        }
        catch (Exception ex)
        {
            // Any exception is shown as its message instead of escaping the async void handler.
            StatusText.Text = "Download failed";
            DetailText.Text = ex.Message;
        }
        finally
        {
            _modelManager.DownloadProgress -= OnProgress;
            DownloadBtn.IsEnabled = true;
            // After a success the button reads "Done" and is disabled below; otherwise it reads
            // "Retry" and stays enabled for another attempt.
            DownloadBtn.Content = DownloadSucceeded ? "Done" : "Retry";

            if (DownloadSucceeded)
            {
                DownloadBtn.IsEnabled = false;
            }
        }
    }

    private void OnProgress(string fileName, double progress)
    {
        // BeginInvoke queues the update on the window's dispatcher so the controls are touched on
        // the UI thread. For example, progress 0.42 sets the bar to 42 and the detail text to a
        // whole-number percent.
        Dispatcher.BeginInvoke(() =>
        {
            ProgressBar.Value = progress * 100;
            StatusText.Text = $"Downloading {fileName}...";
            DetailText.Text = $"{progress:P0}";
        });
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        DialogResult = DownloadSucceeded;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        DialogResult = DownloadSucceeded;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Runs on every close route, including the window's own close button, so a running
        // download is cancelled before the source is disposed.
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
