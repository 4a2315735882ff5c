/*
 * Fills the cash report panel from a CashReport that already holds the computed totals. Show sets
 * the summary card first, then the closing banner, then binds lists of ReportRow objects to four
 * item controls: drawer check, payments, top products and movements. Each row carries preformatted
 * text and a brush, so the XAML only lays them out. The Money, DiffLabel, DiffBrush and Brush
 * helpers are internal static, so other classes in the assembly can format values and choose
 * colours the same way.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Corpo do relatório de um caixa: card de resumo, conferência da gaveta (abertura, entradas em
/// dinheiro, suprimentos, sangrias, devoluções e esperado), totais por forma de pagamento, produtos
/// mais vendidos e a lista de sangrias/suprimentos. Compartilhado pelo fechamento e pelo relatório
/// parcial (<see cref="CashReportForm"/>). Os valores vêm prontos do
/// <see cref="ICashRegisterService.GetReportAsync"/> — aqui é só exibição. A versão bobina do
/// mesmo relatório é montada por <c>ReceiptPrinter</c> para a impressão.
/// </summary>
public partial class CashReportPanel : UserControl
{
    /// <summary>
    /// Fixed pt-BR culture, so currency and dates look the same on any machine, for example 1234.5m
    /// shows as "R$ 1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public CashReportPanel()
    {
        InitializeComponent();
    }

    /// <summary>Preenche o painel com os números do caixa, escondendo o que não se aplica.</summary>
    public void Show(CashReport report)
    {
        SalesCountText.Text = report.SalesCount.ToString(PtBr);
        SalesTotalText.Text = Money(report.SalesTotal);
        TicketText.Text = Money(report.AverageTicket);
        ExpectedText.Text = Money(report.ExpectedBalance);

        // Shows or hides the banner before the lists are built; it does not depend on them.
        ShowClosing(report);

        // The drawer rows read top to bottom as a sum that ends in the expected balance. Signs
        // come from Row: outflows are passed negated, so they print as "− R$ …" in the Danger
        // brush.
        var drawer = new List<ReportRow>
        {
            Row("(+) Abertura", report.Opening),
            Row("(+) Vendas em dinheiro", report.CashReceived, "Valor recebido em dinheiro, antes do troco"),
        };
        // Change, fiado receipts and cash refunds get a row only when they are nonzero. Supplies
        // and withdrawals always get one.
        if (report.ChangeGiven > 0)
        {
            drawer.Add(Row("(−) Troco devolvido", -report.ChangeGiven));
        }
        drawer.Add(Row("(+) Suprimentos", report.Supplies));
        if (report.ReceivableReceipts != 0)
        {
            drawer.Add(Row("(+) Recebimentos de fiado", report.ReceivableReceipts));
        }
        drawer.Add(Row("(−) Sangrias", -report.Withdrawals));
        if (report.CashRefunds > 0)
        {
            drawer.Add(Row("(−) Devoluções em dinheiro", -report.CashRefunds));
        }
        drawer.Add(new ReportRow("(=) Esperado na gaveta", Money(report.ExpectedBalance), bold: true, Brush("Accent")));
        // The counted and difference rows are added only for a closed register that has a counted
        // amount; a partial report stops at the expected total.
        if (report.IsClosed && report.Reported is { } reported)
        {
            drawer.Add(new ReportRow("Contado no fechamento", Money(reported), bold: true, Brush("TextPrimary")));
            // A missing Difference counts as zero, so it shows as matching. Negative means money
            // is missing and positive means extra, for example -12.50 gives "Diferença (falta)" in
            // Danger.
            var difference = report.Difference ?? 0m;
            drawer.Add(new ReportRow(DiffLabel(difference), Money(difference), bold: true, DiffBrush(difference)));
        }
        DrawerList.ItemsSource = drawer;

        // The hint for each payment method gives the sale count, plus the estimated fee only when
        // it is above zero.
        var payments = report.Payments
            .Select(p => new ReportRow(
                p.Name,
                Money(p.Amount),
                bold: false,
                Brush("TextPrimary"),
                $"{p.Count} venda(s)" + (p.Fees > 0 ? " · taxa estimada " + Money(p.Fees) : string.Empty)))
            .ToList();
        // The summary rows after the methods are added only when they apply. Cancelled sales are
        // listed apart and labelled as left out of both totals.
        if (report.SalesCount > 0)
        {
            payments.Add(new ReportRow("Total vendido", Money(report.SalesTotal), bold: true, Brush("TextPrimary")));
        }
        if (report.DiscountTotal > 0)
        {
            payments.Add(new ReportRow("Descontos concedidos", Money(report.DiscountTotal), bold: false, Brush("TextMuted")));
        }
        if (report.FeesTotal > 0)
        {
            payments.Add(new ReportRow("Taxas das maquininhas (estimadas)", Money(report.FeesTotal), bold: false, Brush("TextMuted")));
        }
        if (report.CancelledCount > 0)
        {
            payments.Add(new ReportRow(
                $"Vendas canceladas ({report.CancelledCount})",
                Money(report.CancelledTotal),
                bold: false,
                Brush("Danger"),
                "Não entram no total nem no dinheiro esperado"));
        }
        PaymentsList.ItemsSource = payments;
        // The empty text appears only when there are neither sales nor cancellations, so a
        // register with only cancelled sales still shows its list.
        NoSalesText.Visibility = report.SalesCount == 0 && report.CancelledCount == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Weighed items always show three decimals in kg, for example 0.5 gives "0,500 kg". Unit
        // items drop trailing zeros, so 3 gives "3 un".
        ProductsList.ItemsSource = report.TopProducts
            .Select(p => new ReportRow(
                p.Description,
                Money(p.Amount),
                bold: false,
                Brush("TextPrimary"),
                p.SoldByWeight ? p.Quantity.ToString("0.000", PtBr) + " kg" : p.Quantity.ToString("0.###", PtBr) + " un"))
            .ToList();
        NoProductsText.Visibility = report.TopProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A zero amount shows "—" in the muted brush. The hint joins date, description and user
        // with " · ", skips blank parts, and drops the description when it only repeats the kind,
        // ignoring case.
        MovementsList.ItemsSource = report.Movements
            .Select(m => new ReportRow(
                m.Kind,
                m.Amount == 0 ? "—" : (m.Amount > 0 ? "+ " : "− ") + Money(Math.Abs(m.Amount)),
                bold: false,
                m.Amount < 0 ? Brush("Danger") : m.Amount > 0 ? Brush("Success") : Brush("TextMuted"),
                string.Join(" · ",
                    new[]
                    {
                        m.At.ToString("dd/MM HH:mm", PtBr),
                        string.Equals(m.Description, m.Kind, StringComparison.OrdinalIgnoreCase) ? null : m.Description,
                        m.UserName,
                    }.Where(x => !string.IsNullOrWhiteSpace(x)))))
            .ToList();

        // The notes panel stays hidden when the notes are null or only whitespace.
        NotesText.Text = report.Register.Notes ?? string.Empty;
        NotesPanel.Visibility = string.IsNullOrWhiteSpace(report.Register.Notes) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Faixa de resultado do fechamento (sem diferença, falta ou sobra).</summary>
    private void ShowClosing(CashReport report)
    {
        // Only a closed register with a counted amount gets the banner. Otherwise it is collapsed
        // and nothing else is set.
        if (!report.IsClosed || report.Reported is not { } reported)
        {
            ClosingBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // The icon, title and colour all come from the same difference. Zero gives a check icon,
        // and any other value gives an alert icon with a "Faltaram" or "Sobraram" title that shows
        // the absolute amount.
        var difference = report.Difference ?? 0m;
        var brush = DiffBrush(difference);
        ClosingBanner.Visibility = Visibility.Visible;
        ClosingIcon.Kind = difference == 0m ? MaterialDesignThemes.Wpf.PackIconKind.CheckCircle : MaterialDesignThemes.Wpf.PackIconKind.AlertCircle;
        ClosingIcon.Foreground = brush;
        ClosingTitle.Foreground = brush;
        ClosingTitle.Text = difference == 0m
            ? "Caixa conferido: sem diferença"
            : difference < 0m
                ? "Faltaram " + Money(-difference) + " na gaveta"
                : "Sobraram " + Money(difference) + " na gaveta";
        ClosingDetail.Text = "Contado " + Money(reported)
                             + " · Esperado " + Money(report.ExpectedBalance)
                             + (report.Register.ClosedAt is { } closedAt
                                 ? " · Fechado em " + closedAt.ToString("dd/MM/yyyy HH:mm", PtBr)
                                 : string.Empty);
    }

    /// <summary>
    /// Format "C" with pt-BR gives the "R$" symbol, a comma as the decimal mark and two decimals.
    /// </summary>
    internal static string Money(decimal value) => value.ToString("C", PtBr);

    internal static string DiffLabel(decimal diff) =>
        diff == 0m ? "Diferença (confere)" :
        diff < 0m ? "Diferença (falta)" :
        "Diferença (sobra)";

    /// <summary>
    /// Same sign rule as DiffLabel: zero is Success, a shortage is Danger and extra money is Warn.
    /// </summary>
    internal static System.Windows.Media.Brush DiffBrush(decimal diff) =>
        Brush(diff == 0m ? "Success" : diff < 0m ? "Danger" : "Warn");

    /// <summary>
    /// Reads from application resources, not the control's own, so static callers work.
    /// FindResource throws if the key does not exist.
    /// </summary>
    internal static System.Windows.Media.Brush Brush(string key) =>
        (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// Negative values keep their sign only as the "− " prefix, with the absolute amount formatted,
    /// and use the Danger brush; zero and positive values use TextPrimary.
    /// </summary>
    private static ReportRow Row(string label, decimal value, string? hint = null) =>
        new(label, value < 0m ? "− " + Money(-value) : Money(value), bold: false, value < 0m ? Brush("Danger") : Brush("TextPrimary"), hint);

    /// <summary>Linha do relatório como a coluna dele a renderiza (rótulo, valor e dica).</summary>
    private sealed class ReportRow
    {
        public ReportRow(string label, string value, bool bold, System.Windows.Media.Brush valueBrush, string? hint = null)
        {
            Label = label;
            Value = value;
            Weight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            ValueBrush = valueBrush;
            Hint = hint;
        }

        public string Label { get; }
        public string Value { get; }
        public System.Windows.FontWeight Weight { get; }
        public System.Windows.Media.Brush ValueBrush { get; }
        public string? Hint { get; }
        /// <summary>
        /// Lets the template collapse the hint line when there is no hint or only whitespace.
        /// </summary>
        public Visibility HintVisibility => string.IsNullOrWhiteSpace(Hint) ? Visibility.Collapsed : Visibility.Visible;
    }
}
