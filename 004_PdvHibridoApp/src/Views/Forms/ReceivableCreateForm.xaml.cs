/*
 * Records an open receivable for a registered customer. Picking the customer can prefill the due
 * date from the customer's payment term. The save handler then checks customer, description, due
 * date and amount, in that order, before making one call to the finance service. The _busy flag
 * and the disabled button stop a second click from sending a second request while the call is
 * pending. On success the parent form closes as saved; on failure the message stays on screen and
 * the button is enabled again.
 */
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Lanca manualmente uma conta a receber (fiado) em aberto para um cliente
/// cadastrado.
/// </summary>
public partial class ReceivableCreateForm : UserControl
{
    private readonly IFinanceService _finance;
    private readonly ICustomerService _customers;
    /// <summary>
    /// Null until a customer is picked; saving stops with a message while it is null.
    /// </summary>
    private int? _customerId;
    private bool _busy;

    public ReceivableCreateForm(IFinanceService finance, ICustomerService customers)
    {
        _finance = finance;
        _customers = customers;

        InitializeComponent();
        // Default due date is 30 days from today; picking a customer with a positive payment term
        // replaces it.
        DueBox.SelectedDate = DateTime.Today.AddDays(30);
    }

    private void CustomerButton_Click(object sender, RoutedEventArgs e)
    {
        // Cliente avulso nao entra aqui: e so abrir a lista.
        var picked = CustomerPickerForm.Pick(this, _customers, excludeConsumidorFinal: true);
        // Cancelling the picker keeps the previously chosen customer and due date.
        if (picked is null)
        {
            return;
        }

        _customerId = picked.Id;
        CustomerNameText.Text = picked.DisplayName;

        // O cadastro pode sugerir o prazo de recebimento: preenche o
        // vencimento para o operador nao precisar calcular a mao.
        if (picked.PaymentTermDays > 0)
        {
            // A term of 0 or less keeps the date already in the picker. A term of 15 sets today
            // plus 15 days.
            DueBox.SelectedDate = DateTime.Today.AddDays(picked.PaymentTermDays);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (_customerId is not { } customerId)
        {
            ShowMessage("Selecione o cliente.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(DescBox.Text))
        {
            ShowMessage("Informe a descricao.", false);
            return;
        }

        if (DueBox.SelectedDate is not { } due)
        {
            ShowMessage("Informe o vencimento.", false);
            return;
        }

        // Unparsable, zero and negative amounts are all rejected. For example, "0" parses but
        // fails the amount <= 0 test.
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0)
        {
            ShowMessage("Valor invalido.", false);
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // The description is sent as typed, while notes are trimmed and blank notes become
            // null.
            var result = await _finance.CreateReceivableAsync(
                customerId,
                DescBox.Text,
                new DateTimeOffset(due),
                amount,
                method: null, // nunca nasce paga
                string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim());

            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            // Runs even if the service call throws, so the form is never left locked with a
            // disabled button.
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The brush comes from the "Success" or "Danger" resource key; FindResource throws if the
        // key cannot be resolved.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
