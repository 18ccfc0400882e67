using System.Windows;
using System.Windows.Input;
using PelveNor.Desktop.Locale;
using PelveNor.Licensing.Client;
using PelveNor.Licensing.Shared;

namespace PelveNor.Desktop.Dialogs;

/// <summary>
/// Takes a licence key and hands it to the licence service, which asks the licence server. The
/// dialog closes with true only when the service then reports the app licensed, so callers may
/// read IsLicensed right after ShowDialog.
/// </summary>
public partial class ActivateLicenseDialog : Window
{
    private readonly ILicenseService _licenseService;
    private CancellationTokenSource? _cts;

    public ActivateLicenseDialog(ILicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
        Title = Strings.ActivateLicense;
        TitleText.Text = Strings.ActivateLicense;
        PromptText.Text = Strings.EnterLicenseKey;
        HintText.Text = Strings.ActivateOnlineHint;
        FingerprintLabel.Text = Strings.YourMachineFingerprint;
        FingerprintBox.Text = _licenseService.MachineFingerprint;
        ActivateBtn.Content = Strings.Activate;
        CancelBtn.Content = Strings.Cancel;
        KeyBox.Focus();
    }

    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            KeyBox.Focus();
            return;
        }

        ActivateBtn.IsEnabled = false;
        KeyBox.IsEnabled = false;
        ShowStatus("Activating...", isError: false);
        _cts = new CancellationTokenSource();
        try
        {
            var status = await _licenseService.ActivateAsync(key, _cts.Token);
            if (status == LicenseStatus.Valid && _licenseService.IsLicensed)
            {
                DialogResult = true;
                return;
            }
            ShowStatus(DescribeFailure(status), isError: true);
        }
        catch (OperationCanceledException)
        {
            // The window is closing; nothing to show.
            return;
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, isError: true);
        }
        ActivateBtn.IsEnabled = true;
        KeyBox.IsEnabled = true;
        KeyBox.Focus();
    }

    private static string DescribeFailure(LicenseStatus status) => status switch
    {
        LicenseStatus.Expired => "This license key has expired.",
        LicenseStatus.WrongMachine => "This license key is already activated on another computer.",
        LicenseStatus.Revoked => "This license key has been revoked.",
        LicenseStatus.NotActivated => "The license server could not activate this key. Check your internet connection and try again.",
        // Valid here means the server accepted the key but the licence is not in force (e.g. a
        // trial-tier key), so it unlocks nothing.
        LicenseStatus.Valid => "This license key does not unlock PelveNor Pro.",
        _ => "This license key is not valid.",
    };

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0x8B, 0xA8))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA6, 0xAD, 0xC8));
        StatusText.Visibility = Visibility.Visible;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    protected override void OnClosed(EventArgs e)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
