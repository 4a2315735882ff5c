/*
 * Creates a payable for a supplier. Once the control loads, the supplier list is fetched and its
 * first entry is preselected. On save, the supplier, description, due date and amount are checked
 * in that order, and the first failure shows a message and stops. Valid input goes to the finance
 * service, whose reply is shown, and on success the parent form closes as saved. `_busy` blocks
 * overlapping saves while the call is awaited.
 */
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

public partial class PayableCreateForm : UserControl
{
    private readonly IFinanceService _finance;
    private readonly ISupplierService _suppliers;
    private bool _busy;

    public PayableCreateForm(IFinanceService finance, ISupplierService suppliers)
    {
        _finance = finance;
        _suppliers = suppliers;
        InitializeComponent();
        // The due date defaults to 30 days after today's local date.
        DueBox.SelectedDate = DateTime.Today.AddDays(30);

        // The list fills asynchronously after the form appears. Until it does, or if no supplier
        // comes back, `SelectedValue` stays null and saving reports a missing supplier.
        Loaded += async (_, _) =>
        {
            var suppliers = (await _suppliers.ListAsync(null, true)).ToList();
            SupplierBox.ItemsSource = suppliers;
            if (suppliers.Count > 0)
            {
                SupplierBox.SelectedIndex = 0;
            }
        };
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // This fails for no selection or for any selected value that is not an int.
        if (SupplierBox.SelectedValue is not int supplierId)
        {
            ShowMessage("Selecione o fornecedor.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(DescBox.Text))
        {
            ShowMessage("Informe a descricao.", false);
            return;
        }

        // The pattern unwraps the nullable picker date into `dueDate`.
        if (DueBox.SelectedDate is not { } dueDate)
        {
            ShowMessage("Informe o vencimento.", false);
            return;
        }

        // Unparsable text and zero or negative amounts are rejected alike, for example "0" or
        // "-5".
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0)
        {
            ShowMessage("Valor invalido.", false);
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // `new DateTimeOffset(DateTime)` gives a non-UTC date the local zone's offset. Blank
            // notes become null, other notes are trimmed, and the description is passed untrimmed.
            var result = await _finance.CreatePayableAsync(supplierId, DescBox.Text, new DateTimeOffset(dueDate),
                amount, null, string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim());
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
            }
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
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
