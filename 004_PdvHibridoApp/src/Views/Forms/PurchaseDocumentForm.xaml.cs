/*
 * Builds a purchase order or a goods receipt from editable item rows and sends it to the purchase
 * service. The mode fixed in the constructor chooses the button text, the hint, whether the
 * payable panel is shown, and which service call saves. With an order id, loading fills the rows
 * with each pending order item at its pending quantity and unit cost and locks the supplier; rows
 * left at zero are dropped at save. Each row keeps quantity and cost as text, and TryRead parses
 * them both for the running total and at save. After a successful receipt the form can also create
 * a payable for the total, and the combined outcome goes into ResultMessage before the form
 * closes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Pedido de compra ou entrada de mercadoria (avulsa ou contra um pedido).</summary>
public enum PurchaseDocumentMode
{
    Order,
    Receipt,
}

/// <summary>
/// Novo pedido de compra, ou entrada de mercadoria; com <c>orderId</c>, a entrada recebe o que
/// falta do pedido. A entrada pode lançar a conta a pagar do total.
/// </summary>
public partial class PurchaseDocumentForm : UserControl
{
    private readonly PurchaseDocumentMode _mode;
    private readonly IPurchaseService _purchases;
    private readonly ISupplierService _suppliers;
    private readonly IProductService _products;
    private readonly IFinanceService _finance;
    private readonly AuthSession _session;
    /// <summary>
    /// Null for a standalone order or receipt; set when receiving against an existing order.
    /// </summary>
    private readonly int? _orderId;
    /// <summary>
    /// Being observable, the list updates on add and remove. Text edits inside a row raise no
    /// notification, so the total is refreshed from the list's TextChanged handler.
    /// </summary>
    private readonly ObservableCollection<ItemRow> _items = new();
    /// <summary>
    /// Set only when _orderId resolves to an order; its Id is what the receipt is linked to.
    /// </summary>
    private PurchaseOrder? _order;
    private bool _busy;

    public PurchaseDocumentForm(PurchaseDocumentMode mode, IPurchaseService purchases, ISupplierService suppliers,
        IProductService products, IFinanceService finance, AuthSession session, int? orderId)
    {
        _mode = mode;
        _purchases = purchases;
        _suppliers = suppliers;
        _products = products;
        _finance = finance;
        _session = session;
        _orderId = orderId;
        InitializeComponent();
        ItemsList.ItemsSource = _items;
        var isOrder = mode == PurchaseDocumentMode.Order;
        SaveButton.Content = isOrder ? "Criar pedido" : "Registrar entrada";
        HintText.Text = isOrder
            ? "O pedido não mexe no estoque; a mercadoria entra quando o pedido for recebido."
            : "A entrada soma as quantidades ao estoque e atualiza o custo conforme os parâmetros.";
        PayablePanel.Visibility = isOrder ? Visibility.Collapsed : Visibility.Visible;
        // The payable due date defaults to 30 days from today.
        DueBox.SelectedDate = DateTime.Today.AddDays(30);
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Mensagem do serviço depois de salvar; a tela de compras a mostra.</summary>
    public string? ResultMessage { get; private set; }

    private async Task LoadAsync()
    {
        SupplierBox.ItemsSource = await _suppliers.ListAsync(null, true);
        // Products are sorted by description using current-culture, case-insensitive ordering.
        ProductBox.ItemsSource = (await _products.ListAsync(activeOnly: true))
            .OrderBy(p => p.Description, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new ProductOption(p))
            .ToList();

        if (_orderId is { } id)
        {
            _order = await _purchases.GetOrderAsync(id);
            if (_order is null)
            {
                // When the order is not found, saving is disabled, but the supplier and product
                // lists stay loaded.
                ShowMessage("Pedido não encontrado.", false);
                SaveButton.IsEnabled = false;
                return;
            }
            HintText.Text = $"Recebimento do pedido {_order.Number}. Ajuste as quantidades recebidas; zero deixa o item pendente.";
            // Left unselected when no listed supplier has the order's id; saving then stops at the
            // supplier check.
            SupplierBox.SelectedItem = SupplierBox.Items.OfType<Supplier>().FirstOrDefault(s => s.Id == _order.SupplierId);
            SupplierBox.IsEnabled = false;
            // Only items with a pending quantity and a loaded product become rows. Each row starts
            // at the pending quantity and keeps the order item id, so the receipt can be matched
            // against it.
            foreach (var item in _order.Items.Where(i => i.QuantityPending > 0 && i.Product is not null))
                _items.Add(new ItemRow(item.Product!, item.QuantityPending, item.UnitCost, item.Id, item.QuantityPending));
        }
        RefreshTotal();
    }

    private void ProductBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a product pre-fills the cost with PurchaseMath.SuggestedCost, formatted with
        // two decimals; the user can overwrite it.
        if (ProductBox.SelectedItem is ProductOption option)
            CostBox.Text = PurchaseMath.SuggestedCost(option.Product).ToString("0.00", CultureInfo.CurrentCulture);
    }

    private void AddItem_Click(object sender, RoutedEventArgs e)
    {
        if (ProductBox.SelectedItem is not ProductOption option)
        {
            ShowMessage("Selecione o produto.", false);
            return;
        }
        // Manual lines need a quantity greater than zero. Zero is still accepted later, when a
        // row's text is edited in the list.
        if (!FormInputHelpers.TryParseDecimal(QuantityBox.Text, out var quantity) || quantity <= 0m)
        {
            ShowMessage("Informe a quantidade.", false);
            QuantityBox.Focus();
            return;
        }
        // A zero cost is allowed; only a negative or unparsable cost is rejected.
        if (!FormInputHelpers.TryParseDecimal(CostBox.Text, out var cost) || cost < 0m)
        {
            ShowMessage("Custo unitário inválido.", false);
            CostBox.Focus();
            return;
        }
        // A manual row has no order item link and shows a dash as pending. Adding the same product
        // again creates a separate row.
        _items.Add(new ItemRow(option.Product, quantity, cost, null, null));
        QuantityBox.Clear();
        MessageText.Visibility = Visibility.Collapsed;
        RefreshTotal();
        ProductBox.Focus();
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is ItemRow row)
        {
            _items.Remove(row);
            RefreshTotal();
        }
    }

    /// <summary>
    /// TextChanged bubbles up from the text boxes inside the list, so any edit to a row
    /// recalculates the total.
    /// </summary>
    private void ItemsList_TextChanged(object sender, TextChangedEventArgs e) => RefreshTotal();

    /// <summary>
    /// Rows that fail to parse count as zero. Each line is rounded to cents before summing; for
    /// example, 3 × 1.333 = 3.999 counts as 4.00.
    /// </summary>
    private decimal Total => _items.Sum(i => i.TryRead(out var q, out var c) ? decimal.Round(q * c, 2) : 0m);

    private void RefreshTotal() => TotalText.Text = $"{_items.Count} item(ns) · Total {Total.ToString("C", CultureInfo.CurrentCulture)}";

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (SupplierBox.SelectedItem is not Supplier supplier)
        {
            ShowMessage("Selecione o fornecedor.", false);
            return;
        }
        // One unparsable or negative row blocks the whole save, even though the running total
        // simply skips it.
        if (_items.Any(i => !i.TryRead(out _, out _)))
        {
            ShowMessage("Há item com quantidade ou custo inválido.", false);
            return;
        }
        // Na entrada contra pedido, quantidade zero deixa o item pendente e não é enviada.
        var lines = _items.Select(i => { i.TryRead(out var q, out var c); return (Row: i, Quantity: q, Cost: c); })
            .Where(x => x.Quantity > 0m)
            .ToList();
        // Reached when every row has quantity zero, such as a receipt where nothing arrived.
        if (lines.Count == 0)
        {
            ShowMessage("Informe ao menos um item.", false);
            return;
        }
        var userId = _session.CurrentUser?.Id ?? 0;
        var notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
        // A payable is created only in receipt mode and only when its box is ticked.
        var createPayable = _mode == PurchaseDocumentMode.Receipt && PayableBox.IsChecked == true;
        if (createPayable && DueBox.SelectedDate is null)
        {
            ShowMessage("Informe o vencimento da conta a pagar.", false);
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Uses the same per-line rounding as Total, but only over the lines being sent; the
            // sum is then rounded once more.
            var total = decimal.Round(lines.Sum(x => decimal.Round(x.Quantity * x.Cost, 2)), 2);
            // An order sends product, quantity and cost. A receipt also sends the order id (null
            // for a standalone receipt) and each line's order item id.
            var result = _mode == PurchaseDocumentMode.Order
                ? await _purchases.CreateOrderAsync(supplier.Id, userId,
                    lines.Select(x => (x.Row.Product.Id, x.Quantity, x.Cost)).ToList(), notes)
                : await _purchases.CreateReceiptAsync(supplier.Id, userId, _order?.Id,
                    lines.Select(x => (x.Row.Product.Id, x.Quantity, x.Cost, x.Row.OrderItemId)).ToList(), notes);
            ShowMessage(result.Message, result.Success);
            // On failure the form stays open with the service message, and no payable is
            // attempted.
            if (!result.Success) return;

            ResultMessage = result.Message;
            if (createPayable)
            {
                // The receipt number is used when the service returned a GoodsReceipt in Data;
                // otherwise a generic reference is used.
                var reference = result.Data is GoodsReceipt receipt ? $"Entrada {receipt.Number}" : "Entrada de mercadoria";
                // The DateTimeOffset constructor treats the picker's date as local time and
                // applies the local offset.
                var payable = await _finance.CreatePayableAsync(supplier.Id, $"{reference} - {supplier.DisplayName}",
                    new DateTimeOffset(DueBox.SelectedDate!.Value), total, null, notes);
                // A failed payable does not undo the receipt. Its message is appended, and the
                // form still closes as saved.
                ResultMessage += payable.Success ? " Conta a pagar lançada." : " Conta a pagar não lançada: " + payable.Message;
            }
            this.CloseParentFormAsSaved();
        }
        finally
        {
            // Runs even after the form has been closed as saved, and re-enables the button when
            // the save failed.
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

    /// <summary>Linha editável: quantidade e custo ficam como texto até salvar.</summary>
    private sealed class ItemRow(Product p, decimal quantity, decimal cost, int? orderItemId, decimal? pending)
    {
        public Product Product => p;
        public int? OrderItemId => orderItemId;
        public string Code => p.InternalCode;
        public string Description => p.Description;
        public string PendingLabel => pending?.ToString("0.###", CultureInfo.CurrentCulture) ?? "—";
        public string QuantityText { get; set; } = quantity.ToString("0.###", CultureInfo.CurrentCulture);
        public string CostText { get; set; } = cost.ToString("0.00", CultureInfo.CurrentCulture);

        /// <summary>
        /// c is reset first because a failed quantity check short-circuits the cost parse. Zero
        /// passes for both values, which lets pending order items be skipped.
        /// </summary>
        public bool TryRead(out decimal q, out decimal c)
        {
            c = 0m;
            return FormInputHelpers.TryParseDecimal(QuantityText, out q) && q >= 0m
                && FormInputHelpers.TryParseDecimal(CostText, out c) && c >= 0m;
        }
    }
}
