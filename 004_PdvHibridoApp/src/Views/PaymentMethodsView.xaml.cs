/*
 * Lists every payment method, active and inactive, and lets the user create, edit or toggle one
 * through IPaymentMethodService. ReloadAsync keeps the full list in _items and wraps each item in
 * a display Row. Shortcut labels F1, F2 and so on go to active methods in list order, up to
 * PosCheckoutForm.MaxShortcuts. Each confirmed form or successful toggle reloads the list, which
 * also renumbers the shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views;

/// <summary>Painel de cadastro de formas de pagamento (novo / editar / inativar).</summary>
public partial class PaymentMethodsView : UserControl
{
    private readonly IPaymentMethodService _service;
    private IReadOnlyList<PaymentMethodOption> _items = Array.Empty<PaymentMethodOption>();
    private bool _busy;

    public PaymentMethodsView(IPaymentMethodService service)
    {
        _service = service;
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _items = await _service.ListAsync(activeOnly: false);
        // The counter is captured by the lambda, and ToList runs it once in list order. With a
        // limit of at least two, a list of active, inactive, active is labelled F1, —, F2.
        var shortcut = 0;
        ItemsList.ItemsSource = _items.Select(x => new Row(
            x,
            x.Active && shortcut < PosCheckoutForm.MaxShortcuts ? $"F{++shortcut}" : "—")).ToList();
    }

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // A new method goes after the highest existing sort order; orders 1, 2 and 5 give 6, and
        // an empty list gives 1.
        var nextOrder = _items.Count == 0 ? 1 : _items.Max(x => x.SortOrder) + 1;
        var form = new PaymentMethodEditForm(_service, existing: null, nextSortOrder: nextOrder);
        if (EntityFormWindow.ShowFor(this, "Nova forma de pagamento", form, 520, 460) == true)
        {
            await ReloadAsync();
            ShowMessage("Forma de pagamento salva.", success: true);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not Row row)
        {
            ShowMessage("Selecione uma forma de pagamento para editar.", success: false);
            return;
        }
        // Editing passes the method's current sort order, so its position is kept.
        var form = new PaymentMethodEditForm(_service, row.Source, row.Source.SortOrder);
        if (EntityFormWindow.ShowFor(this, "Editar forma de pagamento", form, 520, 460) == true)
        {
            await ReloadAsync();
            ShowMessage("Forma de pagamento salva.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The busy check stops overlapping toggle requests for the same click sequence.
        if (_busy || ItemsList.SelectedItem is not Row row)
        {
            ShowMessage("Selecione uma forma de pagamento.", success: false);
            return;
        }
        _busy = true;
        try
        {
            var result = await _service.ToggleActiveAsync(row.Source.Id);
            ShowMessage(result.Message, result.Success);
            // Reloading after a successful toggle matters beyond the status label, because
            // shortcut numbering depends on which methods are active.
            if (result.Success)
                await ReloadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed class Row
    {
        public Row(PaymentMethodOption source, string shortcut)
        {
            Source = source;
            Shortcut = shortcut;
            Name = source.Name;
            KindLabel = EnumLabels.Payment(source.Kind);
            // The fee shows at most two decimals with trailing zeros dropped, so 2.50 becomes 2.5%
            // and 3.00 becomes 3%. Methods that do not allow a fee show a dash.
            FeeLabel = source.AllowsFee ? source.FeePercent.ToString("0.##") + "%" : "—";
            StatusLabel = source.Active ? "Ativa" : "Inativa";
        }

        public PaymentMethodOption Source { get; }
        public string Shortcut { get; }
        public string Name { get; }
        public string KindLabel { get; }
        public string FeeLabel { get; }
        public string StatusLabel { get; }
    }
}
