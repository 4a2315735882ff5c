/*
 * Shows the license status and this machine's identity, and lets the user activate a key or sync
 * online through the injected license service. RefreshAsync is the single place that reads the
 * evaluation and machine info into the UI. It runs on Loaded, on the refresh button, and after a
 * successful activation or any completed sync. It also stores the current key in _cachedKey so the
 * activation form can open prefilled. After each refresh the optional callback is awaited so the
 * host can react to the new state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.License;

namespace PdvHibrido.App.Views;

public partial class LicenseView : UserControl
{
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Optional hook awaited at the end of every refresh; null means nothing else is notified.
    /// </summary>
    private readonly Func<Task>? _onLicenseChanged;
    /// <summary>
    /// Set only around the online sync; activation returns early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last key read from the evaluation cache, passed to the activation form; null until the first
    /// refresh finds a key.
    /// </summary>
    private string? _cachedKey;

    public LicenseView(ILicenseService licenseService, Func<Task>? onLicenseChanged = null)
    {
        _licenseService = licenseService;
        _onLicenseChanged = onLicenseChanged;
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var form = new LicenseActivateForm(_licenseService, _cachedKey);
        // Only a true dialog result triggers a refresh and the success message; cancel or close
        // leaves the view unchanged.
        var ok = EntityFormWindow.ShowFor(this, "Ativar licenca", form, width: 520, height: 280);
        if (ok == true)
        {
            await RefreshAsync();
            ShowAction("Licenca ativada.", success: true);
        }
    }

    private async void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        SetBusy(true);
        try
        {
            var result = await _licenseService.SyncOnlineAsync();
            // A blank service message is replaced by a generic text chosen from Success.
            ShowAction(string.IsNullOrWhiteSpace(result.Message)
                ? (result.Success ? "Sincronizado." : "Falha ao sincronizar.")
                : result.Message, result.Success);
            await RefreshAsync();
        }
        finally
        {
            // The finally block re-enables the buttons even when the sync or the refresh after it
            // throws.
            _busy = false;
            SetBusy(false);
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        var evaluation = await _licenseService.EvaluateAsync(false);
        var machine = _licenseService.GetMachineInfo();
        var cache = evaluation.Cache;

        StatusMessageText.Text = evaluation.UserMessage;
        StatusBanner.Background = (System.Windows.Media.Brush)FindResource("SecondaryBg");
        StatusMessageText.Foreground = (System.Windows.Media.Brush)FindResource(evaluation.Allowed ? "Success" : "Warn");
        // When the license is not allowed, the evaluation code is shown in upper case in place of
        // "ATIVA".
        StatusValueText.Text = evaluation.Allowed ? "ATIVA" : evaluation.Code.ToUpperInvariant();

        ExpiresText.Text = cache?.ExpiresAt != null
            ? $"Validade: {cache.ExpiresAt.Value:dd/MM/yyyy HH:mm}"
            : "Validade: sem expiracao definida";
        LastValidationText.Text = cache?.LastValidation != null
            ? $"Ultima validacao: {cache.LastValidation.Value:dd/MM/yyyy HH:mm}"
            : "Ultima validacao: nunca";
        // An allowed license shows the days left; otherwise the configured tolerance is shown, or
        // 15 when there is no cache or no value.
        OfflineText.Text = evaluation.Allowed
            ? $"Tolerancia offline restante: {evaluation.OfflineDaysRemaining} dia(s)"
            : $"Tolerancia offline: {cache?.OfflineToleranceDays ?? 15} dia(s)";

        _cachedKey = cache?.LicenseKey;
        KeyText.Text = string.IsNullOrWhiteSpace(_cachedKey) ? "Chave: (nenhuma)" : "Chave: " + MaskKey(_cachedKey);
        HostnameText.Text = "Hostname: " + machine.Hostname;
        MacText.Text = "MAC: " + (machine.Mac ?? "(nao detectado)");
        DiskText.Text = "Disco: " + (machine.DiskSerial ?? "(nao detectado)");
        FingerprintText.Text = "Fingerprint: " + machine.Fingerprint;

        if (_onLicenseChanged != null) await _onLicenseChanged();
    }

    private void ShowAction(string message, bool success)
    {
        ActionMessageText.Text = message;
        ActionMessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        ActionMessageText.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        ActivateButton.IsEnabled = !busy;
        SyncButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        Cursor = busy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Keeps the first and last four characters, so "ABCD-1234-WXYZ" (14 chars) becomes
    /// "ABCD****WXYZ"; keys of eight characters or fewer are fully hidden.
    /// </summary>
    private static string MaskKey(string key)
    {
        if (key.Length <= 8) return "****";
        return key[..4] + "****" + key[^4..];
    }
}
