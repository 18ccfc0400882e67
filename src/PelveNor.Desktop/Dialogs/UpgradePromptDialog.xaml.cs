/*
 * Tells the user that a feature needs an upgrade, and offers to enter a license key through
 * ActivateLicenseDialog using the same license service.
 */
using PelveNor.Desktop.Dialogs;
using PelveNor.Licensing.Client;

namespace PelveNor.Desktop.Dialogs;

public partial class UpgradePromptDialog : System.Windows.Window
{
    private readonly ILicenseService _licenseService;

    public bool KeyEntered { get; private set; }

    public UpgradePromptDialog(string featureName, string description, ILicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
        FeatureTitle.Text = featureName;
        FeatureDescription.Text = description;
    }

    void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();
    void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;

    void OnEnterKeyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var activateDialog = new ActivateLicenseDialog(_licenseService) { Owner = this };
        bool? result = activateDialog.ShowDialog();
        // If activation is cancelled, this dialog stays open, so the user can try again or close
        // it, which returns false.
        if (result == true)
        {
            KeyEntered = true;
            DialogResult = true;
        }
    }
}
