/*
 * Looks up a sale by the number typed in the box, or by an id given at construction, and fills the
 * detail panel with its totals, payments, status, profit figures and item rows. The Enter key and
 * the search button both lead to SearchAsync, which resolves the number to an id. LoadByIdAsync
 * then fetches the sale with its returns, and Show turns it into text and colors through
 * SalesAnalytics.Breakdown. Failures appear in ErrorText and are not rethrown, and the _busy flag
 * stops a second search from starting while one is still awaiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Consultar uma venda inteira pelo número: total, formas de pagamento, e,
/// o principal, quanto se ganhou.
/// </summary>
public partial class SaleDetailForm : UserControl
{
    private readonly ISaleService _sales;
    /// <summary>
    /// Loaded only once, in the Loaded handler; a null value leaves the form empty until the user
    /// searches.
    /// </summary>
    private readonly int? _initialSaleId;
    /// <summary>
    /// Only SearchAsync sets and checks this flag, so the initial load by id runs without it.
    /// </summary>
    private bool _busy;

    public SaleDetailForm(ISaleService sales, int? saleId = null)
    {
        _sales = sales;
        _initialSaleId = saleId;

        InitializeComponent();

        // WPF can raise Loaded again when the control re-enters the visual tree, and each time
        // this reloads the initial sale. The try/catch keeps an exception out of the event
        // dispatcher.
        Loaded += async (_, _) =>
        {
            if (_initialSaleId is not { } id) return;

            try
            {
                await LoadByIdAsync(id);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        };
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void NumberBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;

        // Marking the key handled keeps the TextBox and its parents from also processing Enter.
        e.Handled = true;
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        var number = NumberBox.Text.Trim();
        // This check comes before the busy check, so an empty box shows its message even while a
        // search is running.
        if (number.Length == 0)
        {
            ShowError("Informe o número da venda.");
            return;
        }

        if (_busy) return;

        _busy = true;
        try
        {
            // O número da venda é exatamente o descritor: o que o cliente tem na mão.
            var sale = await _sales.FindByNumberAsync(number);
            // The detail panel is not hidden here, so a sale shown earlier stays visible under the
            // error.
            if (sale is null)
            {
                ShowError("Venda não encontrada.");
                return;
            }

            await LoadByIdAsync(sale.Id);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Clearing the error first removes a stale message. Exceptions from the service propagate to
    /// the caller, which reports them.
    /// </summary>
    private async Task LoadByIdAsync(int saleId)
    {
        HideError();

        var info = await _sales.GetReturnInfoAsync(saleId);
        if (info is null)
        {
            ShowError("Venda não encontrada.");
            return;
        }

        Show(info);
    }

    private void Show(SaleReturnInfo info)
    {
        var sale = info.Sale;
        // The returned quantities go into the breakdown, which supplies every total and line shown
        // below.
        var breakdown = SalesAnalytics.Breakdown(sale, info.Returned);

        HideError();
        DetailPanel.Visibility = Visibility.Visible;
        EmptyItems.Visibility = breakdown.Lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyItemsText.Text = "Venda sem itens.";

        SaleTitle.Text = $"Venda {sale.SaleNumber}";
        SaleTotal.Text = Money(breakdown.Total);

        var meta = new List<string> { sale.SoldAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture) };
        if (sale.Seller is not null) meta.Add(sale.Seller.Name);
        // A missing customer and the generic final-consumer record both show as "Consumidor".
        if (sale.Customer is { IsConsumidorFinal: false }) meta.Add(sale.Customer.Nome);
        else meta.Add("Consumidor");
        if (breakdown.Change > 0) meta.Add($"troco {Money(breakdown.Change)}");
        SaleMeta.Text = string.Join(" · ", meta);

        // A payment's own name wins over the enum label, so two payments read like "Pago: Pix R$
        // 50,00 + Dinheiro R$ 20,00".
        SalePayments.Text = sale.Payments.Count == 0
            ? "Sem pagamento registrado."
            : "Pago: " + string.Join(" + ", sale.Payments.Select(p =>
                (string.IsNullOrWhiteSpace(p.MethodName) ? EnumLabels.Payment(p.Method) : p.MethodName)
                + " " + Money(p.Amount)));

        // Cancellation is checked before returns, so a cancelled sale with returned items still
        // shows as cancelled.
        if (sale.Status == SaleStatus.Cancelled)
        {
            SetStatus("Cancelada", DangerBg, DangerFg);
            CancelNote.Visibility = Visibility.Visible;
            CancelNote.Text = string.IsNullOrWhiteSpace(sale.CancelReason)
                ? "Venda cancelada. Ela não entra no faturamento."
                : $"Venda cancelada em {sale.CancelledAt?.ToLocalTime():dd/MM/yyyy HH:mm}: {sale.CancelReason}. Não entra no faturamento.";
        }
        else if (breakdown.Lines.Any(x => x.Returned > 0))
        {
            SetStatus("Com devolução", WarnBg, WarnFg);
            CancelNote.Visibility = Visibility.Visible;
            CancelNote.Text = "Houve devolução de itens. O lucro abaixo é o da venda original, antes da devolução.";
            CancelNote.Foreground = WarnFg;
        }
        else
        {
            SetStatus("Finalizada", OkBg, OkFg);
            CancelNote.Visibility = Visibility.Collapsed;
            // CancelNote is shared across sales, so this restores the danger color that an earlier
            // "Com devolução" display may have left on it.
            CancelNote.Foreground = DangerFg;
        }

        SubtotalText.Text = Money(breakdown.Subtotal);
        DiscountText.Text = Money(breakdown.Discount);
        CostText.Text = Money(breakdown.Cost);
        FeesText.Text = Money(breakdown.Fees);
        ProfitText.Text = Money(breakdown.NetProfit);
        // Zero profit gets the profit color here, while LineRow gives zero its own neutral color.
        ProfitText.Foreground = breakdown.NetProfit < 0 ? LossBrush : ProfitBrush;
        MarginText.Text = breakdown.NetMarginPercent.ToString("0.0", Culture) + "%";
        MarginText.Foreground = breakdown.NetProfit < 0 ? LossBrush : ProfitBrush;

        ItemsList.ItemsSource = breakdown.Lines.Select(line => new LineRow(line)).ToList();
        // The box is rewritten with the sale's stored number, which also fills it when the sale
        // was loaded by id.
        NumberBox.Text = sale.SaleNumber;
    }

    private void SetStatus(string text, Brush background, Brush foreground)
    {
        StatusText.Text = text;
        StatusText.Foreground = foreground;
        StatusBadge.Background = background;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// With pt-BR, 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2", Culture);

    /// <summary>
    /// Whole numbers print without decimals, and others keep up to three, so 2.5 gives "2,5" and
    /// 0.1234 gives "0,123".
    /// </summary>
    private static string Qty(decimal value, bool weight) => !weight && value == decimal.Truncate(value)
        ? value.ToString("0", Culture)
        : value.ToString("0.###", Culture);

    /// <summary>
    /// Holds ready-formatted strings and a brush for one item row, so the ItemsList template only
    /// binds and does no formatting.
    /// </summary>
    private sealed class LineRow
    {
        public LineRow(SaleBreakdownLine line)
        {
            Name = line.Description;

            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(line.Code)) meta.Add("cód. " + line.Code);
            if (!string.IsNullOrWhiteSpace(line.Category)) meta.Add(line.Category);
            Meta = string.Join(" · ", meta);

            Quantity = Qty(line.Quantity, line.SoldByWeight);
            // An em dash marks lines with nothing returned, so zero returns don't show as a
            // number.
            Returned = line.Returned > 0 ? Qty(line.Returned, line.SoldByWeight) : "—";
            UnitPrice = Money(line.UnitPrice);
            LineTotal = Money(line.LineTotal);
            UnitCost = Money(line.UnitCost);
            Cost = Money(line.Cost);
            Profit = Money(line.Profit);
            Margin = line.MarginPercent.ToString("0.0", Culture) + "%";
            // Profit maps to one of three colors: loss, profit, or neutral for exactly zero. The
            // outer brush needs the class prefix because this property has the same name.
            ProfitBrush = line.Profit < 0
                ? LossBrush
                : line.Profit > 0 ? SaleDetailForm.ProfitBrush : NeutralBrush;
        }

        public string Name { get; }
        public string Meta { get; }
        public string Quantity { get; }
        public string Returned { get; }
        public string UnitPrice { get; }
        public string LineTotal { get; }
        public string UnitCost { get; }
        public string Cost { get; }
        public string Profit { get; }
        public string Margin { get; }
        public Brush ProfitBrush { get; }
    }

    /// <summary>
    /// Money, quantities and dates follow pt-BR whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The brushes are static, so every form instance shares them, and freezing them makes them
    /// read-only so they can be shared.
    /// </summary>
    private static readonly Brush ProfitBrush = Freeze(Color.FromRgb(0x15, 0x80, 0x3d));
    private static readonly Brush LossBrush = Freeze(Color.FromRgb(0xb4, 0x23, 0x18));
    private static readonly Brush NeutralBrush = Freeze(Color.FromRgb(0x1c, 0x16, 0x12));
    private static readonly Brush OkBg = Freeze(Color.FromRgb(0xe3, 0xf4, 0xe8));
    private static readonly Brush OkFg = Freeze(Color.FromRgb(0x1e, 0x7b, 0x3c));
    private static readonly Brush WarnBg = Freeze(Color.FromRgb(0xff, 0xf2, 0xd9));
    private static readonly Brush WarnFg = Freeze(Color.FromRgb(0x9a, 0x62, 0x00));
    private static readonly Brush DangerBg = Freeze(Color.FromRgb(0xfb, 0xe4, 0xe4));
    private static readonly Brush DangerFg = Freeze(Color.FromRgb(0xb4, 0x23, 0x18));

    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
