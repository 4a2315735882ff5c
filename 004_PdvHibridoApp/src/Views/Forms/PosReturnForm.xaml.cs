/*
 * Runs a point-of-sale screen that returns part of a sale or cancels it whole. On load it fills
 * the return reasons and the recent sales. Picking a sale fetches its return info and builds one
 * editable ItemRow per item, and each quantity edit calls back into UpdateRefund to recompute the
 * total and the return button. Both actions pass EnsurePermission and then RunAsync, which sets
 * the shared _busy flag, calls the service, reloads the list and detail, and reports what to hand
 * the customer. Cancelling first settles the fiscal note through CancelFiscalAsync, and closing
 * sets the window's DialogResult to whether anything changed.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Input;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Devolução parcial de venda, com busca da venda por cupom, lista das vendas recentes e
/// ação de devolver só as quantidades informadas na coluna "Devolver"; também cancela a venda inteira.
///
/// • Os itens da venda aparecem em tabela editável: "Vendido" e "Já devolvido" são informativos;
///   digite em "Devolver" a quantidade de cada item e clique em <c>Devolver</c>.<br />
/// • "Tudo" preenche o restante de uma vez; a busca abre uma venda pelo número do cupom.<br />
/// • Devolução e cancelamento exigem permissão ou autorização do supervisor. <see cref="ISaleService.ReturnAsync"/>
/// </summary>
public partial class PosReturnForm : UserControl
{
    private readonly ISaleService _sales;
    private readonly IStockService _stock;
    private readonly AuthSession _session;
    private readonly SessionManager _sessionManager;
    private readonly IAuthService _auth;
    /// <summary>
    /// Optional register id, copied as is into each return request.
    /// </summary>
    private readonly int? _cashRegisterId;
    /// <summary>
    /// When null, CancelFiscalAsync skips the fiscal step and adds nothing to the final message.
    /// </summary>
    private readonly IFiscalService? _fiscal;

    /// <summary>
    /// Return info of the sale in the detail pane. It is null when no sale is loaded or the lookup
    /// found none, and then the action handlers return early.
    /// </summary>
    private SaleReturnInfo? _info;
    /// <summary>
    /// Rows from the latest ListAsync call, plus any sale found by number inserted at the front.
    /// ApplySaleFilter filters this list in memory.
    /// </summary>
    private List<SaleRow> _recent = [];
    /// <summary>
    /// One row per item of the loaded sale, in item id order. UpdateRefund, FocusFirstQty, "Tudo"
    /// and the return handler all read it.
    /// </summary>
    private List<ItemRow> _items = [];
    /// <summary>
    /// True while RunAsync runs an action. It makes both click handlers return early and keeps the
    /// return button disabled in UpdateRefund.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true after any successful return or cancel and is handed to the window as
    /// DialogResult on close.
    /// </summary>
    private bool _changed;

    public PosReturnForm(ISaleService sales, IStockService stock, AuthSession session,
        SessionManager sessionManager, IAuthService auth, int? cashRegisterId = null,
        IFiscalService? fiscal = null)
    {
        _sales = sales;
        _stock = stock;
        _session = session;
        _sessionManager = sessionManager;
        _auth = auth;
        _cashRegisterId = cashRegisterId;
        _fiscal = fiscal;
        InitializeComponent();

        // Reasons load before the recent sales, and focus moves to the search box only after both
        // awaits finish.
        Loaded += async (_, _) =>
        {
            await LoadReasonsAsync();
            await LoadRecentAsync();
            SaleSearchBox.Focus();
        };
    }

    /// <summary>Mensagem da última devolução/cancelamento registrado.</summary>
    public string? ResultMessage { get; private set; }

    // ----------------------------------------------------------------- Dados

    private async Task LoadReasonsAsync()
    {
        // Only reasons of the Return kind are loaded. The first is preselected when any exist, so
        // a reason is chosen by default.
        var reasons = await _stock.ListReasonsAsync(StockReasonKind.Return);
        ReasonBox.ItemsSource = reasons;
        if (reasons.Count > 0) ReasonBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Reloads up to 80 sales, with the first three arguments null, and reapplies the current
    /// search text. After an action, selectId reselects the same sale among the new rows, which
    /// fires SelectionChanged and reloads its detail.
    /// </summary>
    private async Task LoadRecentAsync(int? selectId = null)
    {
        var sales = await _sales.ListAsync(null, null, null, 80);
        _recent = [.. sales.Select(s => new SaleRow(s))];
        ApplySaleFilter();
        if (selectId is { } id)
        {
            // If the sale is not among the shown rows, the selection becomes null. RunAsync checks
            // for that and loads the detail itself.
            SalesList.SelectedItem = SalesList.Items.OfType<SaleRow>().FirstOrDefault(r => r.Id == id);
        }
    }

    /// <summary>Filtra a lista de vendas pelo número do cupom digitado no campo da busca.</summary>
    private void ApplySaleFilter()
    {
        var term = SaleSearchBox.Text.Trim();
        // Case-insensitive substring match on the sale number: the term "12" keeps "0012" and
        // "1203". An empty term shows _recent itself, with no copy.
        var shown = term.Length == 0
            ? _recent
            : _recent.Where(r => r.Number.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();

        SalesList.ItemsSource = shown;
        // The empty-result caption points to Enter, which the key handler below turns into a
        // database lookup.
        SalesCaption.Text = term.Length == 0 ? "Vendas recentes"
            : shown.Count == 0 ? "Nenhuma recente. Tecle Enter para buscar."
            : $"{shown.Count} venda(s)";
    }

    /// <summary>
    /// Each keystroke refilters only the in-memory list. The database is queried only on Enter when
    /// no row is shown.
    /// </summary>
    private void SaleSearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplySaleFilter();

    /// <summary>
    /// Setinhas movem a seleção na lista filtrada; Enter entra no cupom marcado, pulando para o
    /// primeiro item a devolver; sem marcação, marca a primeira venda da lista; com a lista vazia,
    /// busca o número digitado no banco.
    /// </summary>
    private async void SaleSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When KeyNav.MoveSelection reports that it handled the key, the key is consumed so
        // nothing else reacts to it.
        if (KeyNav.MoveSelection(SalesList, e.Key, 10))
        {
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) return;
        e.Handled = true;

        // A selected row is already loaded through SelectionChanged, so Enter only moves focus
        // into the item quantities.
        if (SalesList.SelectedItem is SaleRow && SalesList.Items.Count > 0)
        {
            FocusFirstQty();
            return;
        }

        // With rows shown but none selected, Enter selects the first one, which loads it. A second
        // Enter then enters its items.
        if (SalesList.Items.Count > 0)
        {
            SalesList.SelectedIndex = 0;
            return;
        }

        // Reached only when the filter shows no rows.
        var term = SaleSearchBox.Text.Trim();
        if (term.Length == 0) return;

        var sale = await _sales.FindByNumberAsync(term);
        if (sale is null)
        {
            ShowMessage($"Venda \"{term}\" não encontrada.", false);
            return;
        }

        var row = new SaleRow(sale);
        // The found sale goes to the front of _recent, so filtering by the same text still finds
        // it until LoadRecentAsync replaces the list. The list shows only this row.
        _recent.Insert(0, row);
        SalesList.ItemsSource = new List<SaleRow> { row };
        SalesCaption.Text = "Resultado da busca";
        SalesList.SelectedItem = row; // SelectionChanged já carrega o preview da venda
    }

    /// <summary>Enter na lista de vendas também entra no cupom selecionado.</summary>
    private void SalesList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the list goes to the first returnable quantity box instead of the ListView's
        // own Enter handling.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        FocusFirstQty();
    }

    private async void SalesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting any row loads its return info. A cleared selection leaves the detail as it
        // was.
        if (SalesList.SelectedItem is SaleRow row) await LoadSaleAsync(row.Id);
    }

    /// <summary>
    /// Fetches return info, builds the rows, fills the header, payments and status, then sets the
    /// buttons and ends with UpdateRefund so the refund panel matches the new rows. HideMessage
    /// runs first, so an older message does not stay over a newly chosen sale.
    /// </summary>
    private async Task LoadSaleAsync(int saleId)
    {
        HideMessage();
        _info = await _sales.GetReturnInfoAsync(saleId);
        if (_info is null)
        {
            ClearDetail("Venda não encontrada.");
            return;
        }

        var sale = _info.Sale;
        var finalized = sale.Status == SaleStatus.Finalized;

        // Rows are returnable only when the sale is finalized. An item with no entry in Returned
        // counts as 0 returned. Each row gets UpdateRefund as its change callback.
        _items = [.. sale.Items.OrderBy(i => i.Id).Select(i =>
            new ItemRow(sale, i, _info.Returned.GetValueOrDefault(i.Id), finalized, UpdateRefund))];

        ItemsList.ItemsSource = _items;
        EmptyItems.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyItemsText.Text = "Venda sem itens.";

        SaleTitle.Text = $"Venda {sale.SaleNumber}";
        SaleTotal.Text = sale.TotalAmount.ToString("C", Culture);
        // Parts are joined with a middle dot: date, then seller, then the customer unless it is
        // the final consumer, then the discount only when above zero.
        var meta = new List<string> { sale.SoldAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture) };
        if (sale.Seller is not null) meta.Add($"vendedor {sale.Seller.Name}");
        if (sale.Customer is { IsConsumidorFinal: false }) meta.Add($"cliente {sale.Customer.Nome}");
        if (sale.DiscountAmount > 0) meta.Add($"desconto {sale.DiscountAmount.ToString("C", Culture)}");
        SaleMeta.Text = string.Join(" · ", meta);
        // Each payment shows its stored method name, or the enum label when the name is blank,
        // followed by its amount. The parts are joined with " + ", and change is appended only
        // when above zero.
        SalePayments.Text = "Pago: " + string.Join(" + ", sale.Payments.Select(p =>
            $"{(string.IsNullOrWhiteSpace(p.MethodName) ? EnumLabels.Payment(p.Method) : p.MethodName)} {p.Amount.ToString("C", Culture)}")) +
            (sale.ChangeAmount > 0 ? $" (troco {sale.ChangeAmount.ToString("C", Culture)})" : string.Empty);

        // Status comes from quantities summed over all items, and a cancelled sale takes
        // precedence. For example, sold 3 + 2 = 5 with 2 returned gives partial return, 5 returned
        // gives fully returned, and 0 returned gives finalized.
        var sold = _items.Sum(i => i.Sold);
        var returned = _items.Sum(i => i.Returned);
        if (sale.Status == SaleStatus.Cancelled)
        {
            SetStatus("Cancelada", DangerBg, DangerFg);
            SalePayments.Text += !string.IsNullOrWhiteSpace(sale.CancelReason)
                ? $"\nCancelada em {sale.CancelledAt?.ToLocalTime():dd/MM/yyyy HH:mm}: {sale.CancelReason}"
                : string.Empty;
        }
        else if (returned > 0 && returned >= sold) SetStatus("Devolvida", WarnBg, WarnFg);
        else if (returned > 0) SetStatus("Devolução parcial", WarnBg, WarnFg);
        else SetStatus("Finalizada", OkBg, OkFg);

        // "Tudo" is enabled when at least one row can return. The return button itself is enabled
        // by UpdateRefund, from typed quantities.
        var canAct = _items.Any(i => i.CanReturn);
        ReturnAllButton.IsEnabled = canAct;
        CancelSaleButton.IsEnabled = _info.CanCancel;
        // When cancelling is blocked, the tooltip shows the reason given by the service.
        CancelSaleButton.ToolTip = _info.CanCancel
            ? "Estorna a venda toda: estoque volta, sai do faturamento e do caixa"
            : _info.CancelBlockedReason;
        ReturnButton.ToolTip = canAct
            ? "Devolve só as quantidades informadas na coluna Devolver"
            : sale.Status == SaleStatus.Cancelled ? "Venda cancelada." : "Todos os itens já foram devolvidos.";
        UpdateRefund();
    }

    /// <summary>
    /// Resets the detail pane to its empty state with the given text and disables all three
    /// actions. Because _info is null afterwards, the action handlers and UpdateRefund stop acting.
    /// </summary>
    private void ClearDetail(string text)
    {
        _info = null;
        _items = [];
        ItemsList.ItemsSource = null;
        EmptyItems.Visibility = Visibility.Visible;
        EmptyItemsText.Text = text;
        SaleTitle.Text = "Selecione uma venda";
        SaleMeta.Text = SalePayments.Text = string.Empty;
        SaleTotal.Text = "—";
        StatusBadge.Visibility = Visibility.Collapsed;
        ReturnButton.IsEnabled = CancelSaleButton.IsEnabled = ReturnAllButton.IsEnabled = false;
        RefundPanel.Visibility = Visibility.Collapsed;
    }

    private void SetStatus(string text, Brush bg, Brush fg)
    {
        StatusText.Text = text;
        StatusText.Foreground = fg;
        StatusBadge.Background = bg;
        StatusBadge.Visibility = Visibility.Visible;
    }

    /// <summary>Soma do estorno dos itens preenchidos — incluindo o rateio do desconto da venda.</summary>
    private void UpdateRefund()
    {
        // Only rows with a positive, valid quantity count, and any invalid row disables the button
        // even if other rows are fine. With rows "1" and "abc", count is 1 and bad is true: the
        // label shows the first row's refund, but the button stays off.
        var lines = _items.Where(i => i.Quantity > 0 && !i.HasError).ToList();
        var bad = _items.Any(i => i.HasError);
        var refund = lines.Sum(i => i.Refund);
        var count = lines.Count;

        ReturnButton.IsEnabled = count > 0 && !bad && !_busy;
        ReturnButtonText.Text = count > 0
            ? $"Devolver {refund.ToString("C", Culture)}"
            : "Devolver itens";

        // The explanation needs a loaded sale to work out the refund split.
        if (_info is null || count == 0)
        {
            RefundPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var sale = _info.Sale;
        var notes = new List<string>();
        // The notes list the refund order. Each part is added only when its SaleRefunds amount for
        // this sale is above zero.
        if (SaleRefunds.OnAccount(sale) > 0) notes.Add("primeiro abate o fiado da venda");
        if (SaleRefunds.CashKept(sale) > 0) notes.Add($"depois dinheiro (até {SaleRefunds.CashKept(sale).ToString("C", Culture)})");
        if (SaleRefunds.PaidElsewhere(sale) > 0) notes.Add("o restante é estorno no cartão/PIX");

        RefundText.Text = $"{count} item(ns) · {refund.ToString("C", Culture)} a devolver" +
            (sale.DiscountAmount > 0 ? " (já com o desconto da venda)" : string.Empty) +
            (notes.Count > 0 ? ". Ordem do estorno: " + string.Join(", ", notes) + "." : ".");
        RefundPanel.Visibility = Visibility.Visible;
    }

    /// <summary>"Tudo": preenche o restante de cada item.</summary>
    private void ReturnAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting QtyText raises each row's notifications and runs UpdateRefund once per row. For
        // example, sold 5 with 2 returned fills "3".
        foreach (var item in _items.Where(i => i.CanReturn))
            item.QtyText = FormatQty(item.Remaining);
    }

    /// <summary>Foco em uma caixa de quantidade seleciona o conteúdo e marca a linha do item.</summary>
    private void CellBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Selecting all lets a typed digit replace the starting "0".
        box.SelectAll();
        ItemsList.SelectedItem = box.DataContext;
    }

    /// <summary>Coloca o cursor na caixa do primeiro item que aceita devolução.</summary>
    private void FocusFirstQty()
    {
        var first = _items.FirstOrDefault(i => i.CanReturn);
        if (first is null) return;
        // UpdateLayout makes the rows generate so ContainerFromItem can return one. Focus is
        // skipped when no container or text box is found.
        ItemsList.UpdateLayout();
        if (ItemsList.ItemContainerGenerator.ContainerFromItem(first) is ListViewItem container &&
            FindChild<TextBox>(container) is { } box)
            box.Focus();
    }

    // ------------------------------------------------------ Devolução / cancelamento

    private async void ReturnButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _info is null) return;
        // Checks run in this order: a reason is chosen, at least one valid quantity exists, then
        // permission or a supervisor. Only after all three does RunAsync send the request.
        if (ReasonBox.SelectedValue is not int reasonId)
        {
            ShowMessage("Selecione o motivo da devolução.", false);
            return;
        }

        // The same selection as UpdateRefund, so the request carries exactly the lines summed in
        // the button label.
        var lines = _items.Where(i => i.Quantity > 0 && !i.HasError).ToList();
        if (lines.Count == 0)
        {
            ShowMessage("Informe a quantidade a devolver em pelo menos um item.", false);
            return;
        }

        if (!EnsurePermission("sales.return", "Devolução de venda exige permissão ou supervisor."))
            return;

        await RunAsync(async () =>
        {
            // Each line sends the sale item id and the rounded Quantity. Blank notes become null,
            // and the user id is 0 when there is no current user.
            var result = await _sales.ReturnAsync(new SaleReturnRequest
            {
                SaleId = _info!.Sale.Id,
                UserId = _session.CurrentUser?.Id ?? 0,
                ReasonId = reasonId,
                Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                CashRegisterId = _cashRegisterId,
                Items = [.. lines.Select(i => new SaleReturnLine { SaleItemId = i.Item.Id, Quantity = i.Quantity })]
            });
            return (result, $"Devolução da venda {_info.Sale.SaleNumber} registrada.");
        });
    }

    private async void CancelSaleButton_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second action while one runs, and blocks sales the service marked as not
        // cancellable.
        if (_busy || _info is null || !_info.CanCancel) return;

        var sale = _info.Sale;
        // The reason combines the selected reason name and the notes. With both it is "Name:
        // notes", with one it is that one; reason "Damaged" and notes "box torn" give "Damaged:
        // box torn".
        var reason = (ReasonBox.SelectedItem as StockReason)?.Name ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(NotesBox.Text))
            reason = string.IsNullOrWhiteSpace(reason) ? NotesBox.Text.Trim() : $"{reason}: {NotesBox.Text.Trim()}";

        // Fewer than 3 characters after trimming is rejected, for example notes "ok" with no
        // reason selected.
        if (reason.Trim().Length < 3)
        {
            ShowMessage("Informe o motivo do cancelamento.", false);
            return;
        }

        // The dialog defaults to No, and any answer other than Yes stops here.
        var confirm = MessageBox.Show(Window.GetWindow(this),
            $"Cancelar a venda {sale.SaleNumber} de {sale.TotalAmount.ToString("C", Culture)}?\n\n" +
            $"Todos os itens voltam ao estoque e a venda sai do faturamento e do caixa.\nMotivo: {reason}",
            "Cancelar venda", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        // Permission is checked after confirmation, so the supervisor dialog appears only for a
        // confirmed cancel.
        if (!EnsurePermission("sales.cancel_sale", "Cancelar venda exige permissão ou supervisor."))
            return;

        // A NFC-e precisa sair da SEFAZ antes de a venda virar cancelada: primeiro a fiscal, depois a operacional.
        var fiscalNote = await CancelFiscalAsync(sale.Id, reason);
        // Null means the operator chose to stop after a fiscal problem, and the sale is left as it
        // was. Otherwise the returned text, possibly empty, is appended to the final message.
        if (fiscalNote is null) return;

        await RunAsync(async () =>
        {
            var result = await _sales.CancelAsync(new SaleCancelRequest
            {
                SaleId = sale.Id,
                UserId = _session.CurrentUser?.Id ?? 0,
                Reason = reason
            });
            return (result, $"Venda {sale.SaleNumber} cancelada.{fiscalNote}");
        });
    }

    /// <summary>
    /// Cancela ou descarta a NFC-e da venda antes do cancelamento operacional.
    /// Retorna o trecho que vai na mensagem final, ou <c>null</c> quando o operador decide não cancelar a venda.
    /// </summary>
    private async Task<string?> CancelFiscalAsync(int saleId, string reason)
    {
        // With no fiscal service there is nothing to cancel, and an empty note is added.
        if (_fiscal is null) return string.Empty;

        FiscalDocument? document;
        try
        {
            document = await _fiscal.GetBySaleAsync(saleId);
        }
        catch (Exception ex)
        {
            // If the note cannot be looked up, the failure is logged and the operator decides
            // whether the cancel goes on.
            Serilog.Log.Warning(ex, "Falha ao consultar a NFC-e da venda {SaleId}", saleId);
            var proceed = MessageBox.Show(Window.GetWindow(this),
                $"Nao foi possivel consultar a NFC-e da venda:\n{ex.Message}\n\n" +
                "Cancelar a venda no sistema mesmo assim? Se houver nota autorizada, ela continua valida na SEFAZ.",
                "NFC-e nao consultada", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            // Yes continues and adds a warning to the final message. Any other answer shows the
            // error and returns null, which aborts the cancel.
            if (proceed != MessageBoxResult.Yes)
            {
                ShowMessage("Nao foi possivel consultar a NFC-e da venda.", false);
                return null;
            }
            return " Atencao: a NFC-e nao foi consultada; verifique se continua valida na SEFAZ.";
        }

        // No fiscal document, or one already cancelled, needs no fiscal step.
        if (document is null || document.Status == FiscalDocumentStatus.Cancelled) return string.Empty;

        // Shown while the fiscal call is awaited, and replaced by the final or error message.
        ShowMessage("Cancelando a NFC-e na SEFAZ...", true);
        FiscalResult fiscal;
        try
        {
            fiscal = await _fiscal.CancelForSaleAsync(saleId, reason);
        }
        catch (Exception ex)
        {
            // An exception is turned into a failed result, so thrown and returned failures reach
            // the same prompt below.
            fiscal = FiscalResult.Fail(ex.Message);
        }

        if (fiscal.Success)
        {
            // The wording depends on the status read before the call: an authorized note was
            // cancelled, and any other status was discarded.
            return document.Status == FiscalDocumentStatus.Authorized
                ? " NFC-e cancelada na SEFAZ."
                : " NFC-e descartada.";
        }

        var decide = MessageBox.Show(Window.GetWindow(this),
            $"A NFC-e {document.Number} nao foi cancelada:\n{fiscal.Message}\n\n" +
            "Cancelar a venda no sistema mesmo assim? A nota continua valida na SEFAZ; fale com o contador sobre a nota de devolucao.",
            "NFC-e nao cancelada", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // Declining returns null, so the operational cancel never runs and the fiscal error stays
        // on screen.
        if (decide != MessageBoxResult.Yes)
        {
            ShowMessage(fiscal.Message, false);
            return null;
        }

        return " Atencao: a NFC-e continua valida na SEFAZ.";
    }

    // ---------------------------------------------------------------- Núcleo

    private async Task RunAsync(Func<Task<(OpResult Result, string Summary)>> action)
    {
        // Setting _busy first makes repeat clicks return early. The action returns the service
        // result together with the summary to show on success.
        _busy = true;
        ReturnButton.IsEnabled = CancelSaleButton.IsEnabled = false;
        // The id is captured before the action because the reloads below replace _info.
        var saleId = _info!.Sale.Id;
        try
        {
            var (result, summary) = await action();
            // On failure the typed quantities and notes stay, so the operator can correct them and
            // retry. The finally block restores the buttons.
            if (!result.Success)
            {
                ShowMessage(result.Message, false);
                return;
            }

            _changed = true;
            ResultMessage = summary;
            NotesBox.Text = string.Empty;
            // _busy is cleared before reloading so the UpdateRefund run by LoadSaleAsync can
            // enable the return button again.
            _busy = false;

            await LoadRecentAsync(saleId);
            // When the sale is no longer among the shown rows, the selection is null and
            // SelectionChanged loads nothing, so the detail is loaded directly.
            if (SalesList.SelectedItem is null) await LoadSaleAsync(saleId);

            // result.Data adds refund instructions only when it is a SaleRefundResult. Otherwise
            // only the summary and a trailing space appear.
            ShowMessage(summary + " " + RefundInstructions(result.Data as SaleRefundResult), true);
        }
        finally
        {
            // Runs after both failure and success: clears _busy, recomputes the return button and
            // restores the cancel button from the current info.
            _busy = false;
            UpdateRefund();
            if (_info is not null) CancelSaleButton.IsEnabled = _info.CanCancel;
        }
    }

    /// <summary>Orienta o caixa sobre o que devolver ao cliente, conforme o resultado do estorno.</summary>
    private static string RefundInstructions(SaleRefundResult? refund)
    {
        // Each amount above zero adds one part, and the parts are joined with semicolons. For
        // example, 30 from the register and 20 to card give two parts under "Cliente:". With no
        // part the result is an empty string.
        if (refund is null) return string.Empty;

        var parts = new List<string>();
        if (refund.CashFromRegister > 0)
            parts.Add($"entregar {refund.CashFromRegister.ToString("C", Culture)} em dinheiro do caixa");
        if (refund.CashUnregistered > 0)
            parts.Add($"entregar {refund.CashUnregistered.ToString("C", Culture)} em dinheiro (sem caixa aberto, não lançado)");
        if (refund.ToRefundElsewhere > 0)
            parts.Add($"estornar {refund.ToRefundElsewhere.ToString("C", Culture)} no cartão/PIX");
        if (refund.FiadoAbated > 0)
            parts.Add($"{refund.FiadoAbated.ToString("C", Culture)} abatido do fiado");

        return parts.Count == 0 ? string.Empty : $"Cliente: {string.Join("; ", parts)}.";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window when it was opened with ShowDialog. Nothing
        // happens when the control has no window.
        var window = Window.GetWindow(this);
        if (window is not null) window.DialogResult = _changed;
    }

    private bool EnsurePermission(string permissionCode, string reason)
    {
        // With the permission in the current session no dialog appears. Otherwise the action goes
        // on only when the supervisor window returns true; cancelling or closing it returns false.
        if (_sessionManager.HasPermission(permissionCode)) return true;

        var window = new SupervisorAuthWindow(_auth, permissionCode, reason)
        {
            Owner = Window.GetWindow(this)
        };
        return window.ShowDialog() == true;
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // FindResource throws when neither the Success nor the Danger key is found in the resource
        // lookup.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessageText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 3 gives "3" and 1.5 gives "1.5", using the
    /// culture's decimal mark.
    /// </summary>
    private static string FormatQty(decimal qty) => qty.ToString("0.###", Culture);

    /// <summary>
    /// The current culture is captured once, when the type initializes, and used for all currency
    /// and quantity text in the form and its rows.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    private static readonly Brush OkBg = Frozen("#E3F4E8");
    private static readonly Brush OkFg = Frozen("#1E7B3C");
    private static readonly Brush WarnBg = Frozen("#FFF2D9");
    private static readonly Brush WarnFg = Frozen("#9A6200");
    private static readonly Brush DangerBg = Frozen("#FBE4E4");
    private static readonly Brush DangerFg = Frozen("#B42318");

    /// <summary>
    /// Frozen brushes cannot change, so the static fields can be shared by every row, and WPF lets
    /// them be used across threads.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>Primeiro descendente do tipo pedido na árvore visual — acha a caixa de quantidade da linha do ListView.</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search: each child is tested, then its whole subtree, before the next
        // sibling. Returns null when nothing matches.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    // --------------------------------------------------------------- Modelos

    /// <summary>Linha da seleção de vendas.</summary>
    private sealed class SaleRow
    {
        /// <summary>
        /// A snapshot of display text taken when the row is built, so a status change shows only
        /// after the rows are rebuilt.
        /// </summary>
        public SaleRow(Sale sale)
        {
            Id = sale.Id;
            Number = sale.SaleNumber;
            Meta = $"{sale.SoldAt.ToLocalTime():dd/MM HH:mm} · {sale.Items.Count} item(ns)" +
                   (sale.Customer is { IsConsumidorFinal: false } ? $" · {sale.Customer.Nome}" : string.Empty);
            TotalLabel = sale.TotalAmount.ToString("C", Culture);
            // Only cancelled sales get a badge. The others keep BadgeText null, which collapses
            // it.
            if (sale.Status == SaleStatus.Cancelled)
            {
                BadgeText = "Cancelada";
                BadgeBg = DangerBg;
                BadgeFg = DangerFg;
            }
        }

        public int Id { get; }
        public string Number { get; }
        public string Meta { get; }
        public string TotalLabel { get; }
        /// <summary>"Cancelada" quando a venda foi estornada; <c>null</c> nas normais.</summary>
        public string? BadgeText { get; }
        public Brush? BadgeBg { get; }
        public Brush? BadgeFg { get; }
        public Visibility BadgeVisibility => BadgeText is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Linha editável do item da venda — <c>Devolver</c> é o que o usuário digita; o resto é
    /// informativo. Mantida como texto; valor inválido fica marcado como erro.
    /// </summary>
    private sealed class ItemRow : INotifyPropertyChanged
    {
        private readonly Sale _sale;
        /// <summary>
        /// The form's UpdateRefund, run after every accepted text change.
        /// </summary>
        private readonly Action _onChanged;
        /// <summary>
        /// Starts at "0", so Quantity is 0 and HasError is false until the user types.
        /// </summary>
        private string _qtyText = "0";

        public ItemRow(Sale sale, SaleItem item, decimal returned, bool saleFinalized, Action onChanged)
        {
            _sale = sale;
            Item = item;
            Returned = returned;
            // Item and Returned are assigned first because Remaining reads both. For example, sold
            // 2 and returned 2 give Remaining 0, so the row cannot return.
            CanReturn = saleFinalized && Remaining > 0;
            _onChanged = onChanged;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public SaleItem Item { get; }

        public decimal Sold => Item.Quantity;
        public decimal Returned { get; }
        /// <summary>
        /// Clamped at zero, so returned data above the sold quantity shows no negative remainder.
        /// </summary>
        public decimal Remaining => Math.Max(0m, Sold - Returned);
        public bool CanReturn { get; }

        /// <summary>
        /// Falls back to the product id when the product isn't loaded.
        /// </summary>
        public string ProductName => Item.Product?.Description ?? $"Produto {Item.ProductId}";
        public string Meta => $"cód. {Item.Product?.InternalCode} · {Item.UnitPrice.ToString("C", Culture)} cada";
        public string SoldLabel => FormatQty(Sold);
        public string ReturnedLabel => Returned > 0 ? FormatQty(Returned) : "—";
        public string QtyHint => CanReturn ? $"Até {FormatQty(Remaining)}" : "Nada a devolver";

        /// <summary>Texto da caixa editável da coluna "Devolver".</summary>
        public string QtyText
        {
            get => _qtyText;
            set
            {
                // Skipping unchanged text avoids repeat notifications and a needless refund
                // recomputation.
                if (_qtyText == value) return;
                _qtyText = value;
                OnPropertyChanged();
                // HasError and RefundLabel are derived from the text, so they are raised too.
                // _onChanged then lets the form recompute totals.
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(RefundLabel));
                _onChanged();
            }
        }

        /// <summary>Quantidade a devolver, já arredondada ou zerada quando o valor é inválido.</summary>
        public decimal Quantity =>
            FormInputHelpers.TryParseDecimal(QtyText, out var qty) && qty > 0 ? decimal.Round(qty, 3) : 0m;

        /// <summary>Quantidade preenchida maior que o restante, ou mal formada — caixa fica em vermelho.</summary>
        public bool HasError => !string.IsNullOrWhiteSpace(QtyText) &&
            (!FormInputHelpers.TryParseDecimal(QtyText, out var qty) || qty < 0 || qty > Remaining + 0.0001m);

        /// <summary><see cref="Quantity"/> com o desconto da venda já rateado — o que o cliente recebe.</summary>
        public decimal Refund => HasError ? 0m : SaleRefunds.ItemRefund(_sale, Item, Quantity);

        /// <summary>
        /// Shows a dash for zero, blank or invalid text. With Remaining 2, "2.5" is an error and
        /// shows a dash, while "2.00005" passes the 0.0001 tolerance and Quantity rounds it to 2.
        /// </summary>
        public string RefundLabel => Quantity > 0 && !HasError ? Refund.ToString("C", Culture) : "—";

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed, as in the
        /// first call in the QtyText setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
