/*
 * Moves part of a receivable's open balance to another customer. The constructor prefills the full
 * open balance and a 30-day due date. Picking the target can replace the due date with the
 * customer's term and shows their credit standing, warning without blocking when the amount would
 * go over the limit. Saving checks the target, then an amount above zero and not above the open
 * balance passed in, then the due date, before one SplitReceivableAsync call guarded by _busy.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Transfere parte do saldo em aberto de uma conta a receber para outro
/// cliente.
/// </summary>
public partial class ReceivableSplitForm : UserControl
{
    private readonly IFinanceService _finance;
    private readonly ICustomerService _customers;
    private readonly int _receivableId;
    /// <summary>
    /// A snapshot from the caller that serves as the upper bound for the amount; this form never
    /// refreshes it.
    /// </summary>
    private readonly decimal _openAmount;

    private Customer? _target;
    private bool _busy;

    public ReceivableSplitForm(
        IFinanceService finance,
        ICustomerService customers,
        int receivableId,
        string sourceLabel,
        decimal openAmount)
    {
        _finance = finance;
        _customers = customers;
        _receivableId = receivableId;
        _openAmount = openAmount;

        InitializeComponent();
        SourceText.Text = $"{sourceLabel}\nSaldo em aberto: {openAmount.ToString("C", CultureInfo.CurrentCulture)}";
        // Prefilled with two decimals and the current culture's separator, so by default the whole
        // balance is moved.
        AmountBox.Text = openAmount.ToString("0.00", CultureInfo.CurrentCulture);
        DueDatePicker.SelectedDate = DateTime.Today.AddDays(30);
    }

    private async void CustomerButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the creation form, the generic final consumer can be picked as the target here.
        var picked = CustomerPickerForm.Pick(this, _customers, excludeConsumidorFinal: false);
        if (picked is null)
        {
            return;
        }

        _target = picked;
        CustomerNameText.Text = picked.DisplayName;
        if (picked.PaymentTermDays > 0)
        {
            DueDatePicker.SelectedDate = DateTime.Today.AddDays(picked.PaymentTermDays);
        }

        // Aviso de credito: o limite do cliente nao bloqueia a transferencia,
        // mas mostrar evita que o operador empurre fiado por cima de um
        // cliente ja estourado sem perceber.
        var culture = CultureInfo.CurrentCulture;
        var credit = await _customers.GetCreditStatusAsync(picked.Id);
        // The warning uses the amount typed when the customer is picked; editing the amount
        // afterwards does not update it.
        FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount);
        // A limit of 0 or less means no limit and never warns. With a limit of 500, 450 already
        // owed and 80 moved, 530 > 500 triggers the warning.
        var over = credit.CreditLimit > 0 && credit.OpenAmount + amount > credit.CreditLimit;
        CreditText.Text = credit.CreditLimit <= 0
            ? $"Ja deve {credit.OpenAmount.ToString("C", culture)} · sem limite de credito cadastrado"
            : $"Ja deve {credit.OpenAmount.ToString("C", culture)} · limite {credit.CreditLimit.ToString("C", culture)} · disponivel {credit.Available.ToString("C", culture)}" +
              (over ? "\nAtencao: com esta transferencia o cliente passa do limite." : string.Empty);
        CreditText.Foreground = (System.Windows.Media.Brush)FindResource(over ? "Danger" : "TextMuted");
        CreditText.Visibility = Visibility.Visible;
    }

    private async void SplitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (_target is null)
        {
            ShowMessage("Escolha o cliente que vai assumir o valor.", false);
            return;
        }

        // With an open balance of 120, 120 is accepted, while 120.01 and 0 are rejected.
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0 || amount > _openAmount)
        {
            ShowMessage($"Informe um valor entre R$ 0,01 e {_openAmount.ToString("C", CultureInfo.CurrentCulture)}.", false);
            return;
        }

        if (DueDatePicker.SelectedDate is not { } due)
        {
            ShowMessage("Informe o vencimento.", false);
            return;
        }

        _busy = true;
        SplitButton.IsEnabled = false;
        try
        {
            // Notes are sent as typed, with no trimming and no blank-to-null conversion.
            OpResult result = await _finance.SplitReceivableAsync(
                _receivableId,
                _target.Id,
                amount,
                new DateTimeOffset(due),
                NotesBox.Text);

            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            // Runs even if the call throws, so the button is always enabled again after a failed
            // attempt.
            _busy = false;
            SplitButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
