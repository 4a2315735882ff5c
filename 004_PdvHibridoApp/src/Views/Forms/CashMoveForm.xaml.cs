/*
 * Records either a cash withdrawal or a cash supply on one register, chosen by a flag fixed at
 * construction. The constructor uses the flag to pick the hint, default description, button text,
 * icon and button style. Submitting checks for a logged-in user and a positive amount, then calls
 * WithdrawAsync or SupplyAsync with the description. It shows the service's message and closes the
 * parent form on success, while a busy flag and the disabled button block a second submit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Registro de sangria (retirada) ou suprimento (entrada de troco) no caixa atual.
/// </summary>
public partial class CashMoveForm : UserControl
{
    private readonly ICashRegisterService _cash;
    private readonly AuthSession _session;
    private readonly int _registerId;
    /// <summary>
    /// Set once in the constructor; it decides the texts and which service method the submit calls.
    /// </summary>
    private readonly bool _isWithdraw;
    private bool _busy;

    public CashMoveForm(ICashRegisterService cash, AuthSession session, int registerId, bool isWithdraw)
    {
        _cash = cash;
        _session = session;
        _registerId = registerId;
        _isWithdraw = isWithdraw;
        InitializeComponent();

        TitleHint.Text = isWithdraw
            ? "Retirada de dinheiro da gaveta (ex.: levar ao cofre, pagar fornecedor). Diminui o valor esperado no fechamento."
            : "Entrada de dinheiro na gaveta (ex.: reforço de troco). Aumenta o valor esperado no fechamento.";

        // A default description the user may edit; it is sent as it stands in the box when
        // submitting.
        DescBox.Text = isWithdraw ? "Sangria de caixa" : "Reforço de troco";
        SubmitText.Text = isWithdraw ? "Registrar sangria" : "Registrar suprimento";
        SubmitIcon.Kind = isWithdraw
            ? MaterialDesignThemes.Wpf.PackIconKind.BankMinus   // ícone de retirada
            : MaterialDesignThemes.Wpf.PackIconKind.BankPlus;   // ícone de depósito
        // A retirada ganha o botão vermelho.
        SubmitButton.Style = (Style)FindResource(isWithdraw ? "DangerButton" : "PrimaryButton");

        Loaded += (_, _) => AmountBox.Focus();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops a double submit while the service call is still pending.
        if (_busy) return;
        var userId = _session.CurrentUser?.Id ?? 0;
        if (userId <= 0)
        {
            ShowMessage("Usuário não autenticado.", false);
            return;
        }

        // Zero and negative amounts are rejected here, while opening a register accepts zero.
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0m)
        {
            ShowMessage("Informe um valor maior que zero.", false);
            AmountBox.Focus();
            return;
        }

        _busy = true;
        SubmitButton.IsEnabled = false;
        try
        {
            var result = _isWithdraw
                ? await _cash.WithdrawAsync(_registerId, userId, amount, DescBox.Text)
                : await _cash.SupplyAsync(_registerId, userId, amount, DescBox.Text);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
                this.CloseParentFormAsSaved();
        }
        finally
        {
            // Runs even when the service fails or throws, so the button becomes usable again.
            _busy = false;
            SubmitButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
