/*
 * Settles all or part of one payable or receivable. The amount is pre-filled with the open amount,
 * the method is chosen from every payment method except OnAccount, and the finance service is
 * called with the account id given at construction. For receivables the optional cash register id
 * is passed through, and a hint shown only for cash receipts says whether the money goes into that
 * register. The form closes as saved only when the service reports success.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Baixa (total ou parcial) de uma conta a pagar ou a receber. No recebimento, o caixa
/// aberto informado recebe o dinheiro.
/// </summary>
public partial class SettleAccountForm : UserControl
{
    private readonly IFinanceService _finance;
    private readonly AuthSession _session;
    private readonly int _accountId;
    private readonly bool _isPayable;
    /// <summary>
    /// Null when no register is open; it is used only when settling a receivable.
    /// </summary>
    private readonly int? _cashRegisterId;
    private bool _busy;

    public SettleAccountForm(IFinanceService finance, AuthSession session, int accountId, bool isPayable, string title,
        decimal openAmount, int? cashRegisterId = null)
    {
        _finance = finance;
        _session = session;
        _accountId = accountId;
        _isPayable = isPayable;
        _cashRegisterId = cashRegisterId;
        InitializeComponent();

        TitleText.Text = title;
        OpenAmountText.Text = "Em aberto: " + openAmount.ToString("C", CultureInfo.CurrentCulture);
        // Pre-filling the full open amount makes full settlement the default, and a smaller value
        // makes it partial. The form checks only that the value is positive and does not compare
        // it with the open amount.
        AmountBox.Text = openAmount.ToString("0.00", CultureInfo.CurrentCulture);
        SaveButton.Content = isPayable ? "Confirmar pagamento" : "Confirmar recebimento";
        // Fiado não liquida outra conta.
        MethodBox.ItemsSource = Enum.GetValues<PaymentMethod>()
            .Where(m => m != PaymentMethod.OnAccount)
            .Select(m => new { Method = m, Label = EnumLabels.Payment(m) })
            .ToList();
        // Cash is preselected, so the cash hint applies from the start.
        MethodBox.SelectedValue = PaymentMethod.Cash;
        MethodBox.SelectionChanged += (_, _) => UpdateCashHint();
        UpdateCashHint();
        // Focusing and selecting the amount lets typing replace it directly.
        Loaded += (_, _) => { AmountBox.Focus(); AmountBox.SelectAll(); };
    }

    private void UpdateCashHint()
    {
        var cash = MethodBox.SelectedValue is PaymentMethod.Cash;
        // The hint is shown only for a receivable paid in cash; its text is set regardless, so it
        // is ready if the method changes.
        CashHintText.Visibility = !_isPayable && cash ? Visibility.Visible : Visibility.Collapsed;
        CashHintText.Text = _cashRegisterId is { } id
            ? $"O dinheiro entra no caixa #{id}."
            : "Nenhum caixa aberto: o recebimento não entra em caixa.";
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0m)
        {
            ShowMessage("Informe um valor maior que zero.", false);
            AmountBox.Focus();
            return;
        }
        if (MethodBox.SelectedValue is not PaymentMethod method)
        {
            ShowMessage("Selecione a forma de pagamento.", false);
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // The user id stays null with no session user, unlike the 0 used by the other forms.
            var userId = _session.CurrentUser?.Id;
            var notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
            var result = _isPayable
                ? await _finance.SettlePayableAsync(_accountId, amount, method, userId, notes)
                : await _finance.SettleReceivableAsync(_accountId, amount, method, userId, notes, _cashRegisterId);
            ShowMessage(result.Message, result.Success);
            if (result.Success) this.CloseParentFormAsSaved();
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
