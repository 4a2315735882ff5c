/*
 * Creates or edits a payment method option. With no existing option, the Id is 0 and the fields
 * start at kind Other, fee 0, sort order `nextSortOrder` and active. Choosing a kind turns the fee
 * box on or off according to `PaymentMethodRules.AllowsFee`. Saving parses the fee and sort order,
 * builds a `PaymentMethodOption` and hands it to the service. On success the parent form closes as
 * saved.
 */
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

public partial class PaymentMethodEditForm : UserControl
{
    private readonly IPaymentMethodService _service;
    private readonly int _editingId;
    private bool _busy;

    public PaymentMethodEditForm(IPaymentMethodService service, PaymentMethodOption? existing, int nextSortOrder)
    {
        _service = service;
        _editingId = existing?.Id ?? 0;
        InitializeComponent();

        // Every enum value is offered, each paired with its display label.
        KindBox.ItemsSource = Enum.GetValues<PaymentMethod>()
            .Select(k => new KindItem(k, EnumLabels.Payment(k)))
            .ToList();

        NameBox.Text = existing?.Name ?? string.Empty;
        KindBox.SelectedValue = existing?.Kind ?? PaymentMethod.Other;
        // Format "0.##" keeps at most two decimals: 3m gives "3", 2.5m gives "2.5" (with the
        // culture's separator), and 1.234m gives "1.23".
        FeeBox.Text = (existing?.FeePercent ?? 0m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        SortBox.Text = (existing?.SortOrder ?? nextSortOrder).ToString(System.Globalization.CultureInfo.CurrentCulture);
        ActiveBox.IsChecked = existing?.Active ?? true;

        Loaded += (_, _) => NameBox.Focus();
    }

    private sealed record KindItem(PaymentMethod Kind, string Label);

    private void KindBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no kind selected, or a kind whose rules disallow a fee, the box is disabled and
        // reset to "0", so a fee of 0 is saved.
        var allows = KindBox.SelectedValue is PaymentMethod kind && PaymentMethodRules.AllowsFee(kind);
        FeeBox.IsEnabled = allows;
        if (!allows)
        {
            FeeBox.Text = "0";
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Only the fee's format is checked here, not its range.
        if (!FormInputHelpers.TryParseDecimal(FeeBox.Text, out var fee))
        {
            ShowMessage("Taxa invalida.", false);
            return;
        }

        // `int.TryParse` rejects decimals and blanks, so "3" passes and "3.5" fails.
        if (!int.TryParse(SortBox.Text, out var sort))
        {
            ShowMessage("Ordem invalida.", false);
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            var option = new PaymentMethodOption
            {
                Id = _editingId,
                Name = NameBox.Text,
                Kind = KindBox.SelectedValue is PaymentMethod kind ? kind : default,
                FeePercent = fee,
                SortOrder = sort,
                Active = ActiveBox.IsChecked == true
            };

            var result = await _service.SaveAsync(option);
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
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success
            ? "Success"
            : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
