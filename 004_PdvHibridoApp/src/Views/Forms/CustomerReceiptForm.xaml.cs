/*
 * Records a payment from a customer. On load it either shows the customer it was given or opens
 * the picker. Choosing a customer fetches the credit status and open receivables and prefills the
 * amount with the whole open balance. Receiving validates the input, asks for confirmation of cash
 * when there is no open register, and sends one CustomerReceiptRequest. On success it builds
 * ResultMessage from the per-receivable lines, shows it, and closes as saved. The open register id
 * is fixed at construction and is sent only for cash.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Recebimento de cliente: escolhe o cliente, mostra o saldo devedor e as
/// contas abertas (por vencimento), recebe o valor — dinheiro entra no caixa
/// aberto.
/// </summary>
public partial class CustomerReceiptForm : UserControl
{
    private readonly IFinanceService _finance;
    private readonly ICustomerService _customers;
    private readonly AuthSession _session;
    /// <summary>
    /// Null means the user has no open cash register; this drives both the hint text and the cash
    /// confirmation.
    /// </summary>
    private readonly int? _openCashId;
    private Customer? _customer;
    /// <summary>
    /// Blocks a second submission while a request is in flight, whether it comes from Enter or from
    /// the button.
    /// </summary>
    private bool _busy;

    public CustomerReceiptForm(IFinanceService finance, ICustomerService customers,
        AuthSession session, int? openCashId, Customer? initialCustomer = null)
    {
        _finance = finance;
        _customers = customers;
        _session = session;
        _openCashId = openCashId;
        InitializeComponent();
        PreviewKeyDown += Form_PreviewKeyDown;
        MethodBox.SelectionChanged += (_, _) => UpdateCashHint();
        // Runs once at construction so the hint matches the default method before any change.
        UpdateCashHint();

        Loaded += async (_, _) =>
        {
            // If the picker is cancelled here, the form stays open with no customer, and receiving
            // then asks for one.
            if (initialCustomer is not null)
                await SetCustomerAsync(initialCustomer);
            else
                await PickCustomerAsync();
        };
    }

    /// <summary>Resumo para o toast após registrar o recebimento.</summary>
    public string? ResultMessage { get; private set; }

    private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            // Starts the picker without awaiting it, because the key handler is synchronous.
            _ = PickCustomerAsync();
        }
        else if (e.Key == Key.Enter && !(Keyboard.FocusedElement is ComboBox))
        {
            // Enter inside a ComboBox is left to the ComboBox; anywhere else on the form it
            // submits as the button does.
            e.Handled = true;
            ReceiveButton_Click(sender, e);
        }
    }

    private async void CustomerButton_Click(object sender, RoutedEventArgs e) => await PickCustomerAsync();

    private async Task PickCustomerAsync()
    {
        // The picker is modal and returns synchronously. Cancelling keeps the current customer,
        // and consumidor final is not excluded here.
        var customer = CustomerPickerForm.Pick(this, _customers);
        if (customer is not null) await SetCustomerAsync(customer);
    }

    private async Task SetCustomerAsync(Customer customer)
    {
        _customer = customer;
        CustomerNameText.Text = customer.DisplayName;
        var culture = CultureInfo.CurrentCulture;
        var credit = await _customers.GetCreditStatusAsync(customer.Id);
        OpenText.Text = credit.OpenAmount.ToString("C", culture);
        OverdueText.Text = credit.OverdueAmount.ToString("C", culture);
        // A credit limit of zero or less is shown as "sem limite" instead of an available amount.
        AvailableText.Text = credit.CreditLimit > 0
            ? credit.Available.ToString("C", culture)
            : "sem limite";
        // Sorted by due date and then by Id, so receivables due on the same day keep a stable
        // order.
        var open = await _finance.ListReceivablesAsync(true, customer.Id);
        OpenList.ItemsSource = open
            .OrderBy(r => r.DueDate).ThenBy(r => r.Id)
            .Select(r => new
            {
                r.Number,
                r.Description,
                Vence = r.DueDate.ToString("dd/MM/yyyy"),
                Valor = r.OpenAmount.ToString("C", culture),
            })
            .ToList();
        // Prefills in the current culture, so an open balance of 150.5 shows as "150,50" in pt-BR,
        // which TryParseDecimal reads back.
        AmountBox.Text = credit.OpenAmount.ToString("0.00", culture);
        MessageText.Visibility = Visibility.Collapsed;
        // A zero or negative balance only shows a warning; receiving is still allowed.
        if (credit.OpenAmount <= 0)
            ShowMessage("Este cliente nao tem contas em aberto.", success: false);
        AmountBox.Focus();
        AmountBox.SelectAll();
    }

    /// <summary>
    /// Falls back to Cash when nothing is selected, the tag is missing, or the tag does not parse
    /// as a PaymentMethod.
    /// </summary>
    private PaymentMethod SelectedMethod
        => MethodBox.SelectedItem is ComboBoxItem item
           && item.Tag is string tag
           && Enum.TryParse<PaymentMethod>(tag, out var method)
            ? method
            : PaymentMethod.Cash;

    private void UpdateCashHint()
    {
        CashHintText.Text = SelectedMethod == PaymentMethod.Cash
            ? (_openCashId is int id
                ? $"O valor em dinheiro entra no caixa #{id} e aparece no fechamento."
                : "Voce nao tem caixa aberto: o dinheiro nao entrara em nenhum caixa.")
            : "Recebimento fora do dinheiro nao altera a gaveta do caixa.";
    }

    private async void ReceiveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_customer is null)
        {
            ShowMessage("Escolha o cliente (F2).", success: false);
            return;
        }
        // A blank, unparseable, zero or negative amount is rejected before anything is sent.
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0)
        {
            ShowMessage("Informe o valor recebido.", success: false);
            return;
        }
        var method = SelectedMethod;
        // Cash with no open register needs an explicit Yes. Any other answer returns before _busy
        // is set.
        if (method == PaymentMethod.Cash && _openCashId is null
            && MessageBox.Show(
                "Voce nao tem caixa aberto. O dinheiro recebido nao vai entrar em nenhum caixa.\n\n" +
                "Continuar mesmo assim?",
                "Receber em dinheiro", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _busy = true;
        ReceiveButton.IsEnabled = false;
        try
        {
            // UserId is null when the session has no current user.
            var result = await _finance.ReceiveFromCustomerAsync(new CustomerReceiptRequest
            {
                CustomerId = _customer.Id,
                Amount = amount,
                Method = method,
                CashRegisterId = method == PaymentMethod.Cash ? _openCashId : null,
                Notes = NotesBox.Text,
                UserId = _session.CurrentUser?.Id,
            });
            // On failure the service's message is shown and the form stays open. The finally block
            // re-enables the button.
            if (!result.Success || result.Data is not CustomerReceiptResult receipt)
            {
                ShowMessage(result.Message, success: false);
                return;
            }
            var culture = CultureInfo.CurrentCulture;
            // Each line reads either "quitada" when nothing remains, or, for example, "abatido R$
            // 50,00, resta R$ 30,00" when 50 was applied and 30 is still open.
            var baixadas = string.Join("\n", receipt.Lines.Select(l => l.OpenAfter <= 0
                ? $"{l.Number}: quitada ({l.Applied.ToString("C", culture)})"
                : $"{l.Number}: abatido {l.Applied.ToString("C", culture)}, " +
                  $"resta {l.OpenAfter.ToString("C", culture)}"));
            ResultMessage =
                $"Recebido {receipt.Amount.ToString("C", culture)} de {_customer.Nome}.\n\n{baixadas}" +
                $"\n\nSaldo do cliente: {receipt.RemainingOpen.ToString("C", culture)}" +
                (receipt.EnteredCash ? "\nValor lancado no caixa." : string.Empty);
            MessageBox.Show(ResultMessage, "Recebimento registrado",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Closes only after the user dismisses the message box. The finally block still runs
            // afterwards.
            this.CloseParentFormAsSaved();
        }
        finally
        {
            _busy = false;
            ReceiveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
