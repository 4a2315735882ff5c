/*
 * Lets the user type a license key, optionally prefilled, and send it to the license service for
 * activation. The service's reply message is shown styled with the Success or Danger resource
 * brush. A successful activation closes the hosting form as saved.
 */
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.License;

namespace PdvHibrido.App.Views.Forms;

public partial class LicenseActivateForm : UserControl
{
    private readonly ILicenseService _licenseService;
    private readonly string _prefillKey;
    private bool _busy;

    public LicenseActivateForm(ILicenseService licenseService, string prefillKey)
    {
        _licenseService = licenseService;
        _prefillKey = prefillKey;
        InitializeComponent();

        // A blank or whitespace prefill leaves the box with its markup default text.
        if (!string.IsNullOrWhiteSpace(_prefillKey))
        {
            LicenseKeyBox.Text = _prefillKey;
        }

        // Focus waits for Loaded so it runs once the control is part of the window.
        Loaded += (_, _) => LicenseKeyBox.Focus();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // `_busy` and the disabled button stop a second activation from starting while the first
        // await is pending. The finally block resets both, even after an exception or a successful
        // close.
        if (_busy)
        {
            return;
        }

        _busy = true;
        ActivateButton.IsEnabled = false;
        try
        {
            var result = await _licenseService.ActivateAsync(LicenseKeyBox.Text);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            _busy = false;
            ActivateButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
