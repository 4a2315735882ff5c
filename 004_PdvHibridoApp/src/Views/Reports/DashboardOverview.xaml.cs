/*
 * Loads a dashboard report for the date range chosen in the filter bar and shows it on KPI cards
 * and charts. RefreshAsync runs whenever the filters change. A version counter makes sure only the
 * newest request gets drawn, and a failure shows an error text instead. Render works out the
 * period length and the comparison text, then formats the KPIs, chart series and payment legend.
 * It also trims the hourly chart with TrimHours. Root_SizeChanged changes the number of KPI
 * columns and stacks each pair of charts when the control gets narrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Views.Charts;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Visão geral: KPI em destaque, gráfico de faturamento + formas de pagamento, top produtos e
/// movimento por hora.
/// </summary>
public partial class DashboardOverview : UserControl, IReportPanel
{
    private readonly IReportService _reports;
    /// <summary>
    /// Goes up on every refresh; a response is drawn only if no newer refresh began while it was
    /// loading.
    /// </summary>
    private int _version;

    public DashboardOverview(IReportService reports)
    {
        _reports = reports;
        InitializeComponent();

        RevenueCard.SparkColor = ChartPalette.Colors[0];   // Faturamento
        ProfitCard.SparkColor = ChartPalette.Colors[2];    // Lucro
        SalesCard.SparkColor = ChartPalette.Colors[1];     // Vendas
        TicketCard.SparkColor = ChartPalette.Colors[4];    // Ticket médio
        TopCard.SparkColor = ChartPalette.Colors[3];       // Mais vendido

        // RefreshAsync catches its own exceptions, so this async handler does not let failures
        // escape into the event.
        Filters.Changed += async (_, _) => await RefreshAsync();
    }

    /// <summary>Quando dentro da página de Relatórios, não usa rolagem própria (rola junto com a página).</summary>
    public bool EmbeddedInPage
    {
        set => Scroller.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
    }

    public async Task RefreshAsync()
    {
        // The version and both dates are captured before the await, so later filter edits cannot
        // mix two ranges into one request.
        var version = ++_version;
        var from = Filters.From;
        var to = Filters.To;

        try
        {
            var report = await _reports.DashboardAsync(from, to);
            // A newer refresh has started; this result is stale and is dropped.
            if (version != _version) return;

            ErrorText.Visibility = Visibility.Collapsed;
            Render(report);
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Não foi possível carregar a visão geral: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void Render(DashboardReport r)
    {
        // Counts days inclusively: 08/01 to 14/01 gives 6 + 1 = 7, so it is compared with 01/01 to
        // 07/01.
        var days = (r.To - r.From).Days + 1;
        CompareText.Text = days == 1
            ? "Comparado ao dia anterior"
            : $"Comparado aos {days} dias anteriores ({r.From.AddDays(-days):dd/MM} a {r.From.AddDays(-1):dd/MM})";

        // KPIs
        RevenueCard.Show(ReportFormat.Money(r.Revenue.Current), r.Revenue, "vs. período anterior");
        // With zero revenue the margin would mean nothing, so a no-sales note is shown instead.
        var profitSub = r.Revenue.Current == 0
            ? "sem vendas no período"
            : $"margem líquida {r.NetMarginPercent.ToString("0.0", ReportFormat.Culture)}%";
        ProfitCard.Show(ReportFormat.Money(r.NetProfit.Current), r.NetProfit, profitSub);
        SalesCard.Show(r.SalesCount.Current.ToString("N0", ReportFormat.Culture), r.SalesCount, "vs. período anterior");
        TicketCard.Show(ReportFormat.Money(r.AverageTicket.Current), r.AverageTicket, "vs. período anterior");

        if (r.TopProduct == null)
            TopCard.Show("—", r.TopProductQuantity, "sem vendas no período");
        else
            TopCard.Show(r.TopProduct,
                r.TopProductQuantity,
                $"{r.TopProductQuantity.Current.ToString("#,##0.###", ReportFormat.Culture)} un. vendidas",
                r.TopProduct);

        // Faturamento: diário + resumo de lucro. Por hora se o relatório for horário.
        RevenueChartTitle.Text = r.Hourly ? "Faturamento e lucro por hora" : "Faturamento e lucro";
        var profitHint = r.Revenue.Current == 0
            ? "sem vendas no período"
            : $"lucro {ReportFormat.Money(r.NetProfit.Current)} · margem {r.NetMarginPercent.ToString("0.0", ReportFormat.Culture)}%";
        RevenueChartSubtitle.Text = r.Hourly
            ? $"{r.From:dd/MM/yyyy} · {profitHint}"
            : $"Últimos {days} dias · {profitHint}";
        RevenueChart.Points = r.RevenueSeries;
        RevenueChart.Compare = r.ProfitSeries;     // linha do lucro líquido por cima do faturamento
        // The empty-state overlay appears only when both current revenue and net profit are zero.
        RevenueEmpty.Visibility = r.Revenue.Current == 0 && r.NetProfit.Current == 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Formas de pagamento
        PaymentChart.Items = r.PaymentMix;
        // Each legend percent is share of this total, e.g. 300 and 100 give "75%" and "25%"; a
        // zero total shows "0%" rather than dividing by zero. The legend brush uses the same index
        // as the item.
        var paymentTotal = r.PaymentMix.Sum(x => x.Value);
        PaymentLegend.ItemsSource = r.PaymentMix
            .Select((m, i) => new
            {
                m.Name,
                Value = ReportFormat.Money(m.Value),
                Percent = paymentTotal > 0 ? (m.Value / paymentTotal * 100).ToString("0.#", ReportFormat.Culture) + "%" : "0%",
                Brush = ChartPalette.BrushAt(i)
            })
            .ToList();

        // Top produtos
        TopChart.Items = r.TopProducts;
        TopEmpty.Visibility = r.TopProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Movimento por hora
        HourChart.Items = TrimHours(r.HourlyMovement);
    }

    /// <summary>Apara o eixo de horas às janelas com movimento (com 1h de folga), mantendo ao menos das 6h às 20h.</summary>
    private static System.Collections.Generic.IReadOnlyList<NamedValue> TrimHours(IReadOnlyList<NamedValue> hours)
    {
        // Gets the list positions of hours with positive movement; the position is treated as the
        // hour of day.
        var withData = hours
            .Select((h, i) => (h, i))
            .Where(x => x.h.Value > 0)
            .Select(x => x.i)
            .ToList();

        // The window runs from one hour before the first activity to one hour after the last, but
        // always covers 6 to 20. Activity at 8 and 14 gives 6..20. Activity at 3 and 22 gives
        // 2..23. No activity gives 6..20.
        var start = Math.Min(6, withData.Count > 0 ? Math.Max(0, withData.Min() - 1) : 6);
        var end = Math.Max(20, withData.Count > 0 ? Math.Min(23, withData.Max() + 1) : 20);

        return hours.Skip(start).Take(end - start + 1).ToList();
    }

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = e.NewSize.Width;
        // Width breakpoints: under 720 gives 1 KPI column, under 1200 gives 2, under 1500 gives 3,
        // otherwise 5.
        KpiGrid.Columns = w < 720 ? 1 : w < 1200 ? 2 : w < 1500 ? 3 : 5;

        Stack(RowCharts, RevenueCardHost, PaymentCardHost, stacked: w < 1050, "2*", "*");
        Stack(RowBottom, TopCardHost, HourCardHost, stacked: w < 900, "*", "*");
    }

    /// <summary>
    /// When stacked, it collapses the second column to zero and moves the second element to row 1,
    /// column 0. Otherwise it puts the two side by side with widths w1 and w2. The grid needs at
    /// least two column definitions.
    /// </summary>
    private static void Stack(Grid grid, UIElement first, UIElement second, bool stacked, string w1, string w2)
    {
        var conv = new GridLengthConverter();
        grid.ColumnDefinitions[0].Width = (GridLength)conv.ConvertFromString(w1)!;
        grid.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : (GridLength)conv.ConvertFromString(w2)!;

        Grid.SetColumn(second, stacked ? 0 : 1);
        Grid.SetRow(second, stacked ? 1 : 0);
        Grid.SetColumn(first, 0);
        Grid.SetRow(first, 0);
    }
}
