/*
 * Shows purchase orders and goods receipts in two tabbed lists, with summary figures, status
 * chips, text search and a slide-in detail drawer. ReloadAsync fetches both lists from the
 * purchase service and wraps each entity in a display row. It then recomputes the summary figures
 * and reapplies the current tab, chip and search filter. Selecting a row fills the drawer. The
 * drawer records which order it shows and a print action; the receive, cancel, print and refresh
 * paths all read that shared state. Saving a form or cancelling an order ends with a full reload,
 * so lists, figures and an open order drawer are rebuilt from fresh data.
 */
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Printing;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PdvHibrido.App.Views;

/// <summary>
/// Compras — pedidos ao fornecedor e entradas de mercadoria. O pedido de compra
/// compromete; a entrada de mercadoria é o que mexe no estoque. A tela tem KPIs,
/// abas, chips de situação, busca, lista e painel de detalhe deslizante.
/// </summary>
public partial class PurchasesView : UserControl
{
    private readonly IPurchaseService _purchases;
    private readonly ISupplierService _suppliers;
    private readonly IProductService _products;
    private readonly IFinanceService _finance;
    private readonly AuthSession _session;

    private List<OrderRow> _orders = [];
    private List<ReceiptRow> _receipts = [];
    /// <summary>
    /// Holds the Tag of the checked status chip; ApplyFilter knows "open", "done" and "cancelled",
    /// and any other value shows every order.
    /// </summary>
    private string _statusFilter = "open";
    /// <summary>
    /// Set only after InitializeComponent, so Checked and TextChanged events raised while the XAML
    /// loads are ignored before the named controls exist.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Id of the order shown in the drawer, or null when the drawer is closed or shows a receipt;
    /// receive, cancel and the refresh in ReloadAsync act only when it is set.
    /// </summary>
    private int? _drawerOrderId;
    /// <summary>
    /// Print closure built when the drawer is filled, so Ctrl+P and the print button reprint the
    /// document as it was loaded; cleared by CloseDrawer.
    /// </summary>
    private Action? _drawerPrint;

    /// <summary>
    /// Read once when the type is initialised, so a later change to the thread culture does not
    /// affect dates, money or quantities formatted here.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    public PurchasesView(IPurchaseService purchases, ISupplierService suppliers, IProductService products,
        IFinanceService finance, AuthSession session)
    {
        _purchases = purchases;
        _suppliers = suppliers;
        _products = products;
        _finance = finance;
        _session = session;
        InitializeComponent();
        _ready = true;

        // Loaded can fire again whenever the view is re-attached to the visual tree, and each time
        // the data is fetched anew.
        Loaded += async (_, _) => await ReloadAsync();
        // PreviewKeyDown tunnels, so these shortcuts are seen before the focused list or search
        // box can consume the keys; the checks run in order Esc, Ctrl+P, then F5.
        PreviewKeyDown += async (_, e) =>
        {
            // Esc: se o detalhe está aberto, fecha.
            if (e.Key == Key.Escape && Drawer.Visibility == Visibility.Visible)
            {
                CloseDrawer();
                e.Handled = true;
                return;
            }
            // Ctrl+P imprime o documento aberto.
            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control && Drawer.Visibility == Visibility.Visible && _drawerPrint is not null)
            {
                e.Handled = true;
                _drawerPrint();
                return;
            }
            if (e.Key == Key.F5) { e.Handled = true; await ReloadAsync(); }
        };
    }

    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate tab counts as the receipts tab.
    /// </summary>
    private bool ShowingOrders => OrdersTab.IsChecked == true;

    /// <summary>
    /// Awaits the two lists one after the other, then rebuilds the row caches that ApplyFilter and
    /// ShowOrderAsync read. A drawer showing a receipt is not refreshed, because _drawerOrderId is
    /// null in that case.
    /// </summary>
    private async Task ReloadAsync()
    {
        var orders = await _purchases.ListOrdersAsync();
        var receipts = await _purchases.ListReceiptsAsync();
        _orders = orders.Select(o => new OrderRow(o)).ToList();
        _receipts = receipts.Select(r => new ReceiptRow(r)).ToList();
        UpdateKpis(orders, receipts);
        ApplyFilter();

        // Se o detalhe estava aberto, recarrega com os dados frescos.
        if (Drawer.Visibility == Visibility.Visible && _drawerOrderId is { } id)
            await ShowOrderAsync(id);
    }

    /// <summary>
    /// Works from the raw entities, not the rows, because pending value and receipt totals need the
    /// full objects.
    /// </summary>
    private void UpdateKpis(IReadOnlyList<PurchaseOrder> orders, IReadOnlyList<GoodsReceipt> receipts)
    {
        var open = orders.Where(o => PurchaseMath.IsOpen(o.Status)).ToList();
        var partial = open.Count(o => o.Status == PurchaseOrderStatus.PartiallyReceived);
        OpenOrdersValue.Text = open.Count.ToString(Culture);
        // Picks the hint by count of partially received open orders: 0 gives "aguardando entrega",
        // 1 gives the singular text, and 3 gives "3 recebidos em parte".
        OpenOrdersHint.Text = open.Count == 0 ? "nenhum pedido aguardando"
            : partial == 0 ? "aguardando entrega" : partial == 1 ? "1 recebido em parte" : $"{partial} recebidos em parte";

        // Pending value is the sum of PurchaseMath.PendingValue over open orders only; finalized
        // and cancelled orders add nothing.
        var pendingValue = open.Sum(PurchaseMath.PendingValue);
        PendingValue.Text = pendingValue.ToString("C", Culture);
        PendingHint.Text = "mercadoria pedida e ainda não entregue";

        // The first day of the current local month at midnight; receipt times are converted to
        // local time before the comparison, so a receipt on the 1st at 00:05 counts.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var monthReceipts = receipts.Where(r => r.ReceivedAt.LocalDateTime >= monthStart).ToList();
        MonthReceiptsValue.Text = monthReceipts.Sum(r => r.TotalAmount).ToString("C", Culture);
        MonthReceiptsHint.Text = monthReceipts.Count == 1 ? "1 entrada registrada" : $"{monthReceipts.Count} entradas registradas";

        // "Last" means the highest Id, not the latest ReceivedAt, so a receipt created later with
        // an earlier date still wins.
        var last = receipts.MaxBy(r => r.Id);
        LastReceiptValue.Text = last is null ? "—" : last.ReceivedAt.ToString("dd/MM/yyyy", Culture);
        // If the supplier is null, string concatenation treats it as empty and the hint starts
        // with the separator.
        LastReceiptHint.Text = last is null ? "nenhuma entrada ainda" : last.Supplier?.DisplayName + " · " + last.TotalAmount.ToString("C", Culture);

        OrdersTabText.Text = open.Count > 0 ? $"Pedidos ({open.Count} em aberto)" : "Pedidos";
        ReceiptsTabText.Text = $"Entradas de mercadoria ({receipts.Count})";
    }

    private void ApplyFilter()
    {
        // The OrdersTab Checked event can arrive before OrdersList exists, because the tab is
        // declared earlier in the XAML than the list. That is the reason for the null check
        // alongside _ready.
        if (!_ready || OrdersList is null) return;
        // Search text and each row's SearchText go through the same ProductSearch.Normalize, so
        // they are compared on equal terms.
        var terms = ProductSearch.Normalize(SearchBox.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every term must be a substring (AND match): "arroz 5kg" matches only rows whose text has
        // both terms. With an empty search, All over no terms is true, so every row passes.
        bool TextMatches(string text) => terms.All(text.Contains);

        if (ShowingOrders)
        {
            var filtered = _orders
                .Where(o => _statusFilter switch
                {
                    "open" => PurchaseMath.IsOpen(o.Status),
                    "done" => o.Status == PurchaseOrderStatus.Finalized,
                    "cancelled" => o.Status == PurchaseOrderStatus.Cancelled,
                    _ => true
                })
                .Where(o => TextMatches(o.SearchText))
                .ToList();
            OrdersList.ItemsSource = filtered;
            // The empty-state title changes when the user searched, so an empty result from a
            // search is told apart from an empty status category.
            SetEmptyState(filtered.Count == 0,
                terms.Length > 0 ? "Nenhum pedido encontrado"
               : _statusFilter == "open" ? "Nenhum pedido em aberto"
               : "Nenhum pedido aqui",
                terms.Length > 0 ? "Tente outro termo ou mude o filtro de situação."
               : "Crie um pedido quando encomendar mercadoria de um fornecedor. Quando ela chegar, abra o pedido e use \"Receber mercadoria\" para dar entrada no estoque.");
        }
        else
        {
            var filtered = _receipts.Where(r => TextMatches(r.SearchText)).ToList();
            ReceiptsList.ItemsSource = filtered;
            SetEmptyState(filtered.Count == 0,
                terms.Length > 0 ? "Nenhuma entrada encontrada" : "Nenhuma entrada registrada",
                terms.Length > 0 ? "Tente outro termo de busca."
               : "Use \"Dar entrada\" para lançar a mercadoria recebida no estoque, com ou sem pedido.");
        }
    }

    private void SetEmptyState(bool empty, string title, string hint)
    {
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = title;
        EmptyHint.Text = hint;
    }

    // ---------- abas / filtros ----------

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Same guard as ApplyFilter: the tab can raise Checked during XAML load before the lists
        // are created.
        if (!_ready || OrdersList is null) return;
        OrdersList.Visibility = ShowingOrders ? Visibility.Visible : Visibility.Collapsed;
        ReceiptsList.Visibility = ShowingOrders ? Visibility.Collapsed : Visibility.Visible;
        StatusChips.Visibility = ShowingOrders ? Visibility.Visible : Visibility.Collapsed;
        // The drawer is closed on every tab switch because its content belongs to the list being
        // hidden.
        CloseDrawer();
        ApplyFilter();
    }

    private void StatusChip_Checked(object sender, RoutedEventArgs e)
    {
        // Only a RadioButton with a string Tag changes the filter; the Tag value is stored as is
        // and matched in ApplyFilter.
        if (sender is RadioButton { Tag: string tag })
        {
            _statusFilter = tag;
            ApplyFilter();
        }
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    // ---------- botões de criação ----------

    private async void NewOrderButton_Click(object sender, RoutedEventArgs e)
        => await OpenFormAsync(PurchaseDocumentMode.Order);

    private async void NewReceiptButton_Click(object sender, RoutedEventArgs e)
        => await OpenFormAsync(PurchaseDocumentMode.Receipt);

    /// <summary>
    /// Acts only when the drawer holds an order; the button is shown only for open orders, see
    /// ShowOrderAsync.
    /// </summary>
    private async void ReceiveOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_drawerOrderId is not { } id) return;
        await OpenFormAsync(PurchaseDocumentMode.Receipt, id);
    }

    /// <summary>
    /// The same form handles new orders, standalone receipts and receipts against an order,
    /// depending on mode and orderId.
    /// </summary>
    private async Task OpenFormAsync(PurchaseDocumentMode mode, int? orderId = null)
    {
        var form = new PurchaseDocumentForm(mode, _purchases, _suppliers, _products, _finance, _session, orderId);
        var title = mode == PurchaseDocumentMode.Order ? "Novo pedido de compra" : "Entrada de mercadoria";
        // ShowFor returns a nullable bool; only an explicit true counts as saved, so closing or
        // cancelling the window returns without reloading.
        var saved = EntityFormWindow.ShowFor(this, title, form, width: 960, height: 640) == true;
        if (!saved) return;
        // A standalone receipt switches to the receipts tab so the new entry is visible. That
        // fires Tab_Checked, which closes the drawer before the reload. A receipt against an order
        // keeps the tab and drawer, so the reload refreshes that order.
        if (mode == PurchaseDocumentMode.Receipt && orderId is null)
            ReceiptsTab.IsChecked = true;
        await ReloadAsync();
        // Falls back to a generic "Salvo." when the form sets no ResultMessage.
        ShowMessage(form.ResultMessage ?? "Salvo.", success: true);
    }

    // ---------- detalhe ----------

    private async void OrdersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // CloseDrawer sets SelectedItem to null, which raises this event again; the type pattern
        // fails on null, so nothing reopens.
        if (OrdersList.SelectedItem is OrderRow row) await ShowOrderAsync(row.Id);
    }

    private async void OrdersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OrdersList.SelectedItem is OrderRow { Status: var status, Id: var id }
            && PurchaseMath.IsOpen(status))
        {
            // Sets the id before the form opens, so if the drawer is open, ReloadAsync after
            // saving refreshes this order's detail.
            _drawerOrderId = id;
            await OpenFormAsync(PurchaseDocumentMode.Receipt, id);
        }
    }

    private async void ReceiptsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReceiptsList.SelectedItem is ReceiptRow row) await ShowReceiptAsync(row.Id);
    }

    private async Task ShowOrderAsync(int id)
    {
        var order = await _purchases.GetOrderAsync(id);
        // An order deleted since the list was loaded comes back null; the drawer closes instead of
        // showing stale data.
        if (order is null) { CloseDrawer(); return; }
        _drawerOrderId = id;
        var row = new OrderRow(order);
        // Captures order and row, so printing uses the entity fetched here, not a later reload.
        _drawerPrint = () => ReportPreviewWindow.ShowDocument(this, PurchaseDocument.OrderTitle(order), row.SupplierName,
            (page, padding) => PurchaseDocument.BuildOrder(order, page, padding));

        DetailTitle.Text = "Pedido " + order.Number;
        DetailBadge.Content = row;
        DetailBadge.Visibility = Visibility.Visible;
        DetailSubtitle.Text = row.SupplierName + " · " + order.OrderedAt.ToString("dd/MM/yyyy 'às' HH:mm", Culture);
        DetailTotal.Text = "Total " + order.Total.ToString("C", Culture);

        // Linked receipts come from the cached _receipts of the last reload, matched by OrderId,
        // for example "E-12 (05/03/2024 10:00)".
        var receipts = _receipts.Where(r => r.OrderId == id).Select(r => r.Number + " (" + r.DateLabel + ")").ToList();
        FillMeta(
            ("Fornecedor", row.SupplierName),
            ("Criado por", order.User?.Name ?? "—"),
            ("Recebido", order.Status == PurchaseOrderStatus.Cancelled ? "—" : $"{row.ReceivedLabel} ({PurchaseMath.ReceivedFraction(order):P0})"),
            ("Entradas", receipts.Count == 0 ? "nenhuma ainda" : string.Join(", ", receipts)),
            ("Observações", order.Notes ?? string.Empty));

        var warn = (Brush)FindResource("Warn");
        var ok = (Brush)FindResource("Success");
        var muted = (Brush)FindResource("TextMuted");
        var cancelled = order.Status == PurchaseOrderStatus.Cancelled;
        DetailItems.ItemsSource = order.Items.Select(i =>
        {
            // Orders use the product's PurchaseUnit, while receipt lines below use UnitType,
            // because receipts show what enters stock.
            var unit = i.Product?.PurchaseUnit.ToString() ?? string.Empty;
            // Cases in order: cancelled shows nothing; nothing pending shows fully received;
            // partly received, for example 4 of 10, shows "Recebido 4 · falta 6"; otherwise the
            // whole pending quantity is awaited.
            var line2 = cancelled ? string.Empty
                : i.QuantityPending <= 0 ? "Recebido por completo"
                : i.QuantityReceived > 0 ? $"Recebido {Qty(i.QuantityReceived)} · falta {Qty(i.QuantityPending)} {unit}"
                : $"Aguardando {Qty(i.QuantityPending)} {unit}";
            return new DetailItem(i.Product?.Description ?? $"Produto #{i.ProductId}",
                /*Line1*/ $"{Qty(i.Quantity)} {unit} × {i.UnitCost.ToString("C", Culture)}",
                /*Line2*/ line2,
                /*Line2Brush*/ cancelled ? muted : i.QuantityPending > 0 ? warn : ok,
                /*Amount*/ i.Subtotal.ToString("C", Culture));
        }).ToList();

        // A sidebar só mostra ações que a situação permite.
        bool open = PurchaseMath.IsOpen(order.Status);
        // Cancel visibility comes from PurchaseMath.CanCancel, separately from IsOpen; the action
        // bar is hidden only when neither action applies.
        bool cancellable = PurchaseMath.CanCancel(order);
        ReceiveOrderButton.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        CancelOrderButton.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        DrawerActions.Visibility = open || cancellable ? Visibility.Visible : Visibility.Collapsed;

        Drawer.Visibility = Visibility.Visible;
    }

    private async Task ShowReceiptAsync(int id)
    {
        var receipt = await _purchases.GetReceiptAsync(id);
        if (receipt is null) { CloseDrawer(); return; }
        // Clearing the order id keeps receive, cancel and the reload refresh from targeting the
        // order shown before.
        _drawerOrderId = null;
        _drawerPrint = () => ReportPreviewWindow.ShowDocument(this, PurchaseDocument.ReceiptTitle(receipt), receipt.Supplier?.DisplayName,
            (page, padding) => PurchaseDocument.BuildReceipt(receipt, page, padding));

        DetailTitle.Text = "Entrada " + receipt.Number;
        DetailBadge.Visibility = Visibility.Collapsed;
        DetailSubtitle.Text = receipt.Supplier?.DisplayName + " · " + receipt.ReceivedAt.ToString("dd/MM/yyyy 'às' HH:mm", Culture);
        DetailTotal.Text = "Total " + receipt.TotalAmount.ToString("C", Culture);
        FillMeta(
            ("Fornecedor", receipt.Supplier?.DisplayName ?? "—"),
            ("Recebido por", receipt.User?.Name ?? "—"),
            ("Pedido", receipt.PurchaseOrder?.Number ?? "avulsa (sem pedido)"),
            ("Observações", receipt.Notes ?? string.Empty));

        // A cost rise is drawn in the danger brush and a cost drop in the success brush; an
        // unchanged cost reads "Custo mantido".
        var up = (Brush)FindResource("Danger");
        var down = (Brush)FindResource("Success");
        var same = (Brush)FindResource("TextMuted");
        DetailItems.ItemsSource = receipt.Items.Select(i =>
        {
            var unit = i.Product?.UnitType.ToString() ?? string.Empty;
            var costLine = i.NewCost == i.PreviousCost
                ? "Custo mantido em " + i.NewCost.ToString("C", Culture)
                : $"Custo {i.PreviousCost.ToString("C", Culture)} → {i.NewCost.ToString("C", Culture)}";
            return new DetailItem(i.Product?.Description ?? $"Produto #{i.ProductId}",
                                  /*Line1*/ $"+{Qty(i.Quantity)} {unit} no estoque × {i.UnitCost.ToString("C", Culture)}",
                                  /*Line2*/ costLine,
                                  /*Line2Brush*/ i.NewCost > i.PreviousCost ? up : i.NewCost < i.PreviousCost ? down : same,
                                  /*Amount*/ i.Subtotal.ToString("C", Culture));
        }).ToList();

        // Receipts have no drawer actions, only print and close.
        DrawerActions.Visibility = Visibility.Collapsed;
        Drawer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rows whose value is null or whitespace are skipped, so blank notes or an empty field leave
    /// no empty line.
    /// </summary>
    private void FillMeta(params (string Label, string Value)[] rows)
    {
        // Clears both children and row definitions, so each call rebuilds the grid from scratch.
        MetaGrid.Children.Clear();
        MetaGrid.RowDefinitions.Clear();
        var muted = (Brush)FindResource("TextMuted");
        var primary = (Brush)FindResource("TextPrimary");
        foreach (var (label, value) in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            // The row index is taken from the definitions added so far, so rows stay contiguous
            // even when some inputs are skipped.
            var rowIndex = MetaGrid.RowDefinitions.Count;
            MetaGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, Foreground = muted, FontSize = 12.5, Margin = new Thickness(0, 3, 14, 3) };
            var val = new TextBlock { Text = value, Foreground = primary, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(lbl, rowIndex);
            Grid.SetRow(val, rowIndex);
            // Labels stay in column 0 by default; values go into column 1.
            Grid.SetColumn(val, 1);
            MetaGrid.Children.Add(lbl);
            MetaGrid.Children.Add(val);
        }
    }

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();

    private void PrintDrawer_Click(object sender, RoutedEventArgs e) => _drawerPrint?.Invoke();

    private void CloseDrawer()
    {
        Drawer.Visibility = Visibility.Collapsed;
        _drawerOrderId = null;
        _drawerPrint = null;
        // Clearing the selection lets clicking the same row again raise SelectionChanged and
        // reopen the drawer.
        OrdersList.SelectedItem = null;
        ReceiptsList.SelectedItem = null;
    }

    // ---------- cancelar pedido ----------

    private async void CancelOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_drawerOrderId is not { } id) return;
        // The number comes from the cached rows; if the order is missing from the cache it is null
        // and the prompt shows no number.
        var number = _orders.FirstOrDefault(o => o.Id == id)?.Number;
        if (MessageBox.Show(Window.GetWindow(this), $"Cancelar o pedido {number}? Essa ação não pode ser desfeita.", "Cancelar pedido", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Reloads whether or not the cancel succeeded; on failure the service's message is shown
        // in the danger colour.
        var result = await _purchases.CancelOrderAsync(id);
        ShowMessage(result.Success ? $"Pedido {number} cancelado." : result.Message, result.Success);
        await ReloadAsync();
    }

    /// <summary>
    /// Sets the message text, its colour and its visibility.
    /// </summary>
    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2.500 shows as 2.5 and 3.000 as 3, using
    /// the culture's decimal separator.
    /// </summary>
    private static string Qty(decimal value) => value.ToString("0.###", Culture);

    // ---------- view models ----------

    private static (Brush Bg, Brush Fg) StatusColors(PurchaseOrderStatus status) => status switch
    {
        PurchaseOrderStatus.PartiallyReceived => (Hex("#FFF4E6"), Hex("#D9480F")),
        PurchaseOrderStatus.Finalized => (Hex("#EBFBEE"), Hex("#2B8A3E")),
        PurchaseOrderStatus.Cancelled => (Hex("#F1F3F5"), Hex("#868E96")),
        _ => (Hex("#E7F5FF"), Hex("#1971C2"))
    };

    private static Brush Hex(string color)
    {
        // Freezing makes the brush immutable, so it is cheaper to render and can be shared.
        // StatusColors calls this for each row, so each row gets its own frozen brushes.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Flattens a PurchaseOrder into display strings once, so list binding and filtering do not
    /// touch the entity again.
    /// </summary>
    private sealed class OrderRow
    {
        public OrderRow(PurchaseOrder o)
        {
            Id = o.Id;
            Status = o.Status;
            Number = o.Number;
            SupplierName = o.Supplier?.DisplayName ?? $"Fornecedor #{o.SupplierId}";
            DateLabel = o.OrderedAt.ToString("dd/MM/yyyy", Culture);
            ItemsLabel = o.Items.Count.ToString(Culture);
            // Cancelled orders get fraction 0 and a dash label, whatever quantities were received
            // before cancelling.
            ReceivedFraction = o.Status == PurchaseOrderStatus.Cancelled ? 0 : PurchaseMath.ReceivedFraction(o);
            ReceivedLabel = o.Status == PurchaseOrderStatus.Cancelled ? "—"
                : Qty(PurchaseMath.ReceivedQuantity(o)) + " de " + Qty(PurchaseMath.OrderedQuantity(o));
            TotalLabel = o.Total.ToString("C", Culture);
            StatusLabel = EnumLabels.PurchaseStatus(o.Status);
            (StatusBg, StatusFg) = StatusColors(o.Status);
            // Search covers number, supplier, notes and item descriptions, normalized once here
            // rather than on each keystroke.
            SearchText = ProductSearch.Normalize(string.Join(' ',
                new[] { Number, SupplierName, o.Notes ?? string.Empty }
                    .Concat(o.Items.Select(i => i.Product?.Description ?? string.Empty))));
        }

        public int Id { get; }
        public PurchaseOrderStatus Status { get; }
        public string Number { get; }
        public string SupplierName { get; }
        public string DateLabel { get; }
        public string ItemsLabel { get; }
        public double ReceivedFraction { get; }
        public string ReceivedLabel { get; }
        public string TotalLabel { get; }
        public string StatusLabel { get; }
        public Brush StatusBg { get; }
        public Brush StatusFg { get; }
        public string SearchText { get; }
    }

    private sealed class ReceiptRow
    {
        public ReceiptRow(GoodsReceipt r)
        {
            Id = r.Id;
            // Null for a receipt entered without an order; ShowOrderAsync matches on this id to
            // list an order's receipts.
            OrderId = r.PurchaseOrderId;
            Number = r.Number;
            SupplierName = r.Supplier?.DisplayName ?? $"Fornecedor #{r.SupplierId}";
            DateLabel = r.ReceivedAt.ToString("dd/MM/yyyy HH:mm", Culture);
            // Standalone receipts show "avulsa", and that word is also searchable through
            // SearchText.
            OrderLabel = r.PurchaseOrder?.Number ?? "avulsa";
            ItemsLabel = r.Items.Count.ToString(Culture);
            TotalLabel = r.TotalAmount.ToString("C", Culture);
            SearchText = ProductSearch.Normalize(string.Join(' ',
                new[] { Number, SupplierName, OrderLabel, r.Notes ?? string.Empty }
                    .Concat(r.Items.Select(i => i.Product?.Description ?? string.Empty))));
        }

        public int Id { get; }
        public int? OrderId { get; }
        public string Number { get; }
        public string SupplierName { get; }
        public string DateLabel { get; }
        public string OrderLabel { get; }
        public string ItemsLabel { get; }
        public string TotalLabel { get; }
        public string SearchText { get; }
    }

    /// <summary>
    /// One line of the drawer's item list: title, two detail lines (the second coloured by
    /// Line2Brush) and the formatted amount.
    /// </summary>
    private sealed record DetailItem(string Title, string Line1, string Line2, Brush Line2Brush, string Amount);
}
