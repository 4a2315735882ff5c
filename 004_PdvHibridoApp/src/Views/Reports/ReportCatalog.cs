/*
 * Builds the fixed list of report definitions and the queries behind them. Each definition pairs a
 * group, title, description, icon and filter kinds with a static query method, and the list is
 * created once when the class is first used. Every query takes the shared ReportServices and the
 * user's ReportQuery and returns a ReportTableData. That result holds column definitions, rows as
 * object arrays in column order, and sometimes summary metrics. Sales and margin reports aggregate
 * the sales returned by q.Sales() through SalesAnalytics. Account reports filter receivables or
 * payables by q.Status, and purchase and stock reports load their data through s.Reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Os relatórios disponíveis (vendas, financeiro, compras e estoque). Cada um descreve o que mostra e como o consulta.
/// </summary>
public static class ReportCatalog
{
    /// <summary>
    /// Status codes compared against q.Status by FilterAccounts. This value matches no arm there,
    /// so like a null or unrecognised status it gets the default filter, which keeps only open
    /// titles.
    /// </summary>
    public const string AccountOpen = "open";
    /// <summary>
    /// Selects titles that are still open and whose due date, as a local calendar date, falls
    /// before today.
    /// </summary>
    public const string AccountOverdue = "overdue";
    /// <summary>
    /// Selects titles whose local due date lies between q.From and q.To inclusive, whatever their
    /// status.
    /// </summary>
    public const string AccountDueInPeriod = "period";
    /// <summary>
    /// Turns account filtering off, so settled titles are listed as well.
    /// </summary>
    public const string AccountAll = "all";
    /// <summary>
    /// Stock status codes read only by StockPosition. Any other q.Status value there shows every
    /// product in the chosen category.
    /// </summary>
    public const string StockLow = "low";
    /// <summary>
    /// Keeps products whose stock is zero or negative.
    /// </summary>
    public const string StockZero = "zero";

    /// <summary>
    /// The order of this list is the order the reports appear within each group. Each entry names
    /// its filter kinds and the query that builds it. Only the stock position report sets
    /// UsesPeriod to false.
    /// </summary>
    public static IReadOnlyList<ReportDefinition> All { get; } = new List<ReportDefinition>
    {
        // ---- Vendas --------------------------------------------------------------------------------------------------------
        new(ReportGroup.Sales, "Vendas do período",
            "Cada venda finalizada com operador, cliente, formas de pagamento e total. Duplo clique abre os itens, o preço e o lucro.",
            MaterialDesignThemes.Wpf.PackIconKind.CashRegister, ReportFilterKind.Payment, SalesPeriod),
        new(ReportGroup.Sales, "Vendas por produto",
            "Quantidade e faturamento de cada produto, com participação no total.",
            MaterialDesignThemes.Wpf.PackIconKind.PackageVariantClosed, ReportFilterKind.Category, SalesByProduct),
        new(ReportGroup.Sales, "Vendas por forma de pagamento",
            "Quanto entrou em cada forma de pagamento, taxas e valor líquido.",
            MaterialDesignThemes.Wpf.PackIconKind.CreditCardOutline, ReportFilterKind.None, SalesByPayment),
        new(ReportGroup.Sales, "Vendas por dia",
            "Quantidade de vendas, faturamento e ticket médio dia a dia.",
            MaterialDesignThemes.Wpf.PackIconKind.CalendarBlankOutline, ReportFilterKind.None, SalesByDay),
        new(ReportGroup.Sales, "Vendas por horário",
            "Movimento por faixa de horário, para planejar produção e equipe.",
            MaterialDesignThemes.Wpf.PackIconKind.ClockOutline, ReportFilterKind.None, SalesByHour),

        // ---- Financeiro ----------------------------------------------------------------------------------------------------
        new(ReportGroup.Finance, "Margem líquida (DRE)",
            "Faturamento, custo das mercadorias, taxas das formas de pagamento e lucro líquido.",
            MaterialDesignThemes.Wpf.PackIconKind.ChartLine, ReportFilterKind.Category, NetMargin),
        new(ReportGroup.Finance, "Margem por produto",
            "Lucro e margem de cada produto pelo custo cadastrado.",
            MaterialDesignThemes.Wpf.PackIconKind.PercentOutline, ReportFilterKind.Category, MarginByProduct),
        new(ReportGroup.Finance, "Fechamentos de caixa",
            "Caixas abertos no período: vendas, sangrias, suprimentos e diferenças.",
            MaterialDesignThemes.Wpf.PackIconKind.CashRegister, ReportFilterKind.None, CashClosings),
        new(ReportGroup.Finance, "Contas a receber",
            "Títulos de clientes (fiado/prazo) por situação e vencimento.",
            MaterialDesignThemes.Wpf.PackIconKind.TrendingUp, ReportFilterKind.AccountStatus, Receivables),
        new(ReportGroup.Finance, "Contas a pagar",
            "Títulos de fornecedores por situação e vencimento.",
            MaterialDesignThemes.Wpf.PackIconKind.TrendingDown, ReportFilterKind.AccountStatus, Payables),

        // ---- Compras e estoque ---------------------------------------------------------------------------------------------
        new(ReportGroup.Purchasing, "Pedidos de compra",
            "Pedidos emitidos no período, por fornecedor e situação.",
            MaterialDesignThemes.Wpf.PackIconKind.ClipboardListOutline, ReportFilterKind.None, Purchases),
        new(ReportGroup.Purchasing, "Entradas de mercadoria",
            "Notas/entradas recebidas no período.",
            MaterialDesignThemes.Wpf.PackIconKind.PackageDown, ReportFilterKind.None, GoodsReceipts),
        new(ReportGroup.Purchasing, "Vendidos x estoque",
            "Saída no período comparada ao estoque atual, com cobertura em dias.",
            MaterialDesignThemes.Wpf.PackIconKind.ChartBoxOutline, ReportFilterKind.Category, SoldVersusStock),
        new(ReportGroup.Purchasing, "Posição de estoque",
            "Estoque atual, mínimo e valor em estoque pelo custo.",
            MaterialDesignThemes.Wpf.PackIconKind.Warehouse, ReportFilterKind.Category | ReportFilterKind.StockStatus, StockPosition, UsesPeriod: false)
    };

    // ============================== Consultas ==============================

    private static async Task<ReportTableData> SalesPeriod(ReportServices s, ReportQuery q)
    {
        // The sales for the chosen period come from the query object itself, not from
        // ReportServices.
        IEnumerable<Sale> sales = await q.Sales();
        // A null or empty payment means no filter. Otherwise a sale stays only if at least one of
        // its payment lines has exactly that name, so a sale split across two methods appears
        // under either one.
        if (!string.IsNullOrEmpty(q.Payment))
            sales = sales.Where(x => SalesAnalytics.PaymentLines(x).Any(p => p.Name == q.Payment));
        // The list is built once so the row count, the sums and the rows all come from the same
        // set, and the Where is not run again for each of them.
        var rows = sales.ToList();

        // Each row carries nine values for eight columns, and the sale Id trails after the Total.
        // The Pagamento cell joins the distinct payment names with " + ", so two card lines and
        // one cash line show as two names. The ticket average is total revenue divided by the sale
        // count, or 0 when there are no sales, which avoids dividing by zero.
        return new ReportTableData
        {
            Title = "Vendas do período",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Nº venda", ColumnKind.Text, 0.9, false),
                new ReportColumn("Data/hora", ColumnKind.DateTime, 1.1, false),
                new ReportColumn("Operador", ColumnKind.Text, 1.1, false),
                new ReportColumn("Cliente", ColumnKind.Text, 1.4, false),
                new ReportColumn("Pagamento", ColumnKind.Text, 1.5, false),
                new ReportColumn("Itens", ColumnKind.Quantity, 0.6, true),
                new ReportColumn("Desconto", ColumnKind.Money, 0.9, true),
                new ReportColumn("Total", ColumnKind.Money, 1.0, true)
            ],
            Rows = rows.Select(x => new object[]
            {
                x.SaleNumber, x.SoldAt, x.Seller?.Name ?? $"#{x.SellerUserId}", x.Customer?.Nome ?? "Consumidor",
                string.Join(" + ", SalesAnalytics.PaymentLines(x).Select(p => p.Name).Distinct()),
                x.Items.Sum(i => i.Quantity), x.DiscountAmount, x.TotalAmount, x.Id
            }).ToList(),
            Metrics =
            [
                new ReportMetric("Vendas", rows.Count.ToString("N0", ReportFormat.Culture), MetricTone.Neutral),
                new ReportMetric("Faturamento", ReportFormat.Money(rows.Sum(x => x.TotalAmount)), MetricTone.Highlight),
                new ReportMetric("Ticket médio",
                    ReportFormat.Money(rows.Count > 0 ? rows.Sum(x => x.TotalAmount) / rows.Count : 0), MetricTone.Neutral),
                new ReportMetric("Descontos", ReportFormat.Money(rows.Sum(x => x.DiscountAmount)), MetricTone.Neutral)
            ]
        };
    }

    /// <summary>
    /// One row per product row from SalesAnalytics.ByProduct. A share column shows each product's
    /// part of the listed revenue.
    /// </summary>
    private static async Task<ReportTableData> SalesByProduct(ReportServices s, ReportQuery q)
    {
        // A null CategoryId is passed through unchanged, and ByProduct decides what that means.
        IReadOnlyList<ProductSalesRow> rows = SalesAnalytics.ByProduct(await q.Sales(), q.CategoryId);
        // The total comes from the rows already filtered by category, so the shares add up to
        // roughly 100 within that category.
        decimal total = rows.Sum(x => x.Revenue);

        // Share is revenue / total * 100 rounded to one decimal with decimal.Round's default
        // banker's rounding. For example, 50 out of 150 gives 33.3. A zero total gives 0 for every
        // row instead of dividing by zero.
        return new ReportTableData
        {
            Title = "Vendas por produto",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Código", ColumnKind.Text, 0.7, false), new ReportColumn("Produto", ColumnKind.Text, 2.2, false),
                new ReportColumn("Categoria", ColumnKind.Text, 1.2, false), new ReportColumn("Quantidade", ColumnKind.Quantity, 0.9, true),
                new ReportColumn("Faturamento", ColumnKind.Money, 1.0, true), new ReportColumn("Participação", ColumnKind.Percent, 0.9, false)
            ],
            Rows = rows.Select(x => new object[]
            {
                x.Code, x.Description, x.Category, x.Quantity, x.Revenue,
                total > 0 ? decimal.Round(x.Revenue / total * 100m, 1) : 0m
            }).ToList()
        };
    }

    /// <summary>
    /// Groups the period's sales by payment method using SalesAnalytics.ByPaymentMethod.
    /// </summary>
    private static async Task<ReportTableData> SalesByPayment(ReportServices s, ReportQuery q)
    {
        // Count, Amount and FeeAmount come from the analytics rows. Only the net value and the
        // share are worked out here.
        IReadOnlyList<PaymentMethodReportRow> rows = SalesAnalytics.ByPaymentMethod(await q.Sales());
        // The share base is the gross amount received, before fees are taken off.
        decimal total = rows.Sum(x => x.Amount);

        // Net is Amount minus FeeAmount, so 1,000.00 received with 25.00 in fees shows 975.00. The
        // share uses the same one-decimal rounding and zero-total guard as the product report.
        return new ReportTableData
        {
            Title = "Vendas por forma de pagamento",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Forma de pagamento", ColumnKind.Text, 2.0, false), new ReportColumn("Transações", ColumnKind.Integer, 0.8, true),
                new ReportColumn("Valor recebido", ColumnKind.Money, 1.0, true), new ReportColumn("Taxas", ColumnKind.Money, 0.9, true),
                new ReportColumn("Valor líquido", ColumnKind.Money, 1.0, true), new ReportColumn("Participação", ColumnKind.Percent, 0.8, false)
            ],
            Rows = rows.Select(x => new object[]
            {
                x.Name, x.Count, x.Amount, x.FeeAmount, x.Amount - x.FeeAmount,
                total > 0 ? decimal.Round(x.Amount / total * 100m, 1) : 0m
            }).ToList()
        };
    }

    /// <summary>
    /// One row per bucket returned by SalesAnalytics.ByDay, which receives q.From and q.To along
    /// with the sales.
    /// </summary>
    private static async Task<ReportTableData> SalesByDay(ReportServices s, ReportQuery q)
    {
        // Whether days without sales get a row depends on ByDay, because nothing is filtered out
        // here.
        IReadOnlyList<PeriodSalesRow> rows = SalesAnalytics.ByDay(await q.Sales(), q.From, q.To);
        // The weekday name comes from ReportFormat.Culture, so it follows that culture's language
        // and not the machine's. This report has no metrics.
        return new ReportTableData
        {
            Title = "Vendas por dia",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Data", ColumnKind.Date, 1.0, false), new ReportColumn("Dia da semana", ColumnKind.Text, 1.0, false),
                new ReportColumn("Vendas", ColumnKind.Integer, 0.8, true), new ReportColumn("Faturamento", ColumnKind.Money, 1.0, true),
                new ReportColumn("Ticket médio", ColumnKind.Money, 1.0, false)
            ],
            Rows = rows.Select(x => new object[]
            {
                x.Bucket, ReportFormat.Culture.DateTimeFormat.GetDayName(x.Bucket.DayOfWeek), x.Sales, x.Revenue, x.AverageTicket
            }).ToList()
        };
    }

    /// <summary>
    /// Groups sales by hour of day through SalesAnalytics.ByHour.
    /// </summary>
    private static async Task<ReportTableData> SalesByHour(ReportServices s, ReportQuery q)
    {
        // Hours with no sales are removed before the total and the rows are built, so only hours
        // with activity are listed.
        var rows = SalesAnalytics.ByHour(await q.Sales()).Where(x => x.Sales > 0).ToList();
        // The share base is the revenue of the hours that remain after filtering.
        decimal total = rows.Sum(x => x.Revenue);
        // The label uses only the hour of the bucket, so a bucket at 14 shows "14:00 – 14:59".
        // Shares use the same rounding and zero guard as the other sales reports.
        return new ReportTableData
        {
            Title = "Vendas por horário",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Horário", ColumnKind.Text, 1.0, false), new ReportColumn("Vendas", ColumnKind.Integer, 0.8, true),
                new ReportColumn("Faturamento", ColumnKind.Money, 1.0, true), new ReportColumn("Ticket médio", ColumnKind.Money, 1.0, false),
                new ReportColumn("Participação", ColumnKind.Percent, 0.8, false)
            ],
            Rows = rows.Select(x => new object[]
            {
                $"{x.Bucket:HH}:00 – {x.Bucket:HH}:59", x.Sales, x.Revenue, x.AverageTicket,
                total > 0 ? decimal.Round(x.Revenue / total * 100m, 1) : 0m
            }).ToList()
        };
    }

    /// <summary>
    /// Lays out a small income statement from the single summary that SalesAnalytics.Margin returns
    /// for the period and optional category.
    /// </summary>
    private static async Task<ReportTableData> NetMargin(ReportServices s, ReportQuery q)
    {
        // The metric text on this report says that cost comes from each product's current cost
        // price, and that with a category the fees are split by the items' share.
        var margin = SalesAnalytics.Margin(await q.Sales(), q.CategoryId);
        // Every line is shown as a percentage of revenue. With revenue of 1,000 and cost of 600,
        // the cost line shows -60.0. Zero revenue gives 0 instead of dividing by zero.
        decimal Pct(decimal v)
            => margin.Revenue > 0 ? decimal.Round(v / margin.Revenue * 100m, 1) : 0m;

        // Cost and fees are negated so deductions appear as negative values with negative
        // percentages. With no sales, the rows and metrics are both left empty, so the table shows
        // nothing rather than a row of zeros.
        var rows = margin.SalesCount == 0
            ? new List<object[]>()
            : new List<object[]>
            {
                new object[] { "Faturamento bruto", margin.Revenue, Pct(margin.Revenue) },
                new object[] { "(−) Custo das mercadorias vendidas", -margin.Cost, Pct(-margin.Cost) },
                new object[] { "(=) Lucro bruto", margin.GrossProfit, Pct(margin.GrossProfit) },
                new object[] { "(−) Taxas das formas de pagamento", -margin.Fees, Pct(-margin.Fees) },
                new object[] { "(=) Lucro líquido", margin.NetProfit, Pct(margin.NetProfit) }
            };

        // The net margin metric uses margin.NetMarginPercent with one decimal and a percent sign.
        // Its tone is Good when net profit is zero or more and Bad otherwise.
        return new ReportTableData
        {
            Title = "Margem líquida (DRE)",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Descrição", ColumnKind.Text, 2.4, false),
                new ReportColumn("Valor", ColumnKind.Money, 1.0, false),
                new ReportColumn("% do faturamento", ColumnKind.Percent, 1.0, false)
            ],
            Rows = rows,
            Metrics = margin.SalesCount == 0
                ? Array.Empty<ReportMetric>()
                :
                [
                    new ReportMetric("Vendas", margin.SalesCount.ToString("N0", ReportFormat.Culture), MetricTone.Neutral),
                    new ReportMetric("Faturamento", ReportFormat.Money(margin.Revenue), MetricTone.Neutral),
                    new ReportMetric("Lucro líquido", ReportFormat.Money(margin.NetProfit), MetricTone.Highlight),
                    new ReportMetric("Margem líquida", margin.NetMarginPercent.ToString("0.0", ReportFormat.Culture) + "%",
                        margin.NetProfit >= 0 ? MetricTone.Good : MetricTone.Bad,
                        "Custo pelo preço de custo atual do produto. Com categoria, as taxas são rateadas pela participação dos itens.")
                ]
        };
    }

    /// <summary>
    /// Uses the same ByProduct rows as the product sales report, but shows cost, profit and margin.
    /// </summary>
    private static async Task<ReportTableData> MarginByProduct(ReportServices s, ReportQuery q)
    {
        // Cost, Profit and MarginPercent are shown exactly as SalesAnalytics produced them.
        // Nothing is recalculated, totalled or summarised here.
        IReadOnlyList<ProductSalesRow> rows = SalesAnalytics.ByProduct(await q.Sales(), q.CategoryId);
        // There are no metrics, so totals come only from the columns marked true in the
        // ReportColumn constructor.
        return new ReportTableData
        {
            Title = "Margem por produto",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Código", ColumnKind.Text, 0.7, false), new ReportColumn("Produto", ColumnKind.Text, 2.0, false),
                new ReportColumn("Categoria", ColumnKind.Text, 1.1, false), new ReportColumn("Qtd", ColumnKind.Quantity, 0.7, true),
                new ReportColumn("Faturamento", ColumnKind.Money, 1.0, true), new ReportColumn("Custo", ColumnKind.Money, 1.0, true),
                new ReportColumn("Lucro", ColumnKind.Money, 1.0, true), new ReportColumn("Margem", ColumnKind.Percent, 0.7, false)
            ],
            Rows = rows.Select(x => new object[] { x.Code, x.Description, x.Category, x.Quantity, x.Revenue, x.Cost, x.Profit, x.MarginPercent }).ToList()
        };
    }

    /// <summary>
    /// Lists cash register sessions that the reports service returns for the period.
    /// </summary>
    private static async Task<ReportTableData> CashClosings(ReportServices s, ReportQuery q)
    {
        // new DateTimeOffset(DateTime) uses the local offset for Local or Unspecified kinds and
        // UTC for Utc kinds. The service therefore receives the period in the machine's time zone
        // unless q.From or q.To are already UTC.
        var cashs = await s.Reports.CashClosingsAsync(new DateTimeOffset(q.From), new DateTimeOffset(q.To));
        // The expected balance and the sales, withdrawal and supply totals come from the closing
        // summary, while Difference is read from the register itself. A missing user falls back to
        // "#" followed by the user id.
        return new ReportTableData
        {
            Title = "Fechamentos de caixa",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Caixa", ColumnKind.Text, 0.6, false), new ReportColumn("Operador", ColumnKind.Text, 1.1, false),
                new ReportColumn("Abertura", ColumnKind.DateTime, 1.1, false), new ReportColumn("Fechamento", ColumnKind.DateTime, 1.1, false),
                new ReportColumn("Vendas", ColumnKind.Money, 1.0, true), new ReportColumn("Sangrias", ColumnKind.Money, 0.9, true),
                new ReportColumn("Suprimentos", ColumnKind.Money, 0.9, true), new ReportColumn("Esperado", ColumnKind.Money, 1.0, false),
                new ReportColumn("Diferença", ColumnKind.Money, 0.9, true)
            ],
            Rows = cashs.Select(c => new object[]
            {
                $"#{c.Register.Id}", c.Register.User?.Name ?? $"#{c.Register.UserId}", c.Register.OpenedAt, c.Register.ClosedAt,
                c.SalesTotal, c.Withdrawals, c.Supplies, c.ExpectedBalance, c.Register.Difference
            }).ToList()
        };
    }

    /// <summary>
    /// Shared by receivables and payables. The status and due-date accessors let both entity types
    /// use one set of rules. Overdue and period filters compare due dates as local calendar dates,
    /// not instants. The period filter ignores status, so settled titles due in the range are
    /// included.
    /// </summary>
    private static IEnumerable<T> FilterAccounts<T>(IEnumerable<T> items, ReportQuery q,
        Func<T, FinancialAccountStatus> status, Func<T, DateTimeOffset> due)
        => q.Status switch
        {
            AccountOverdue => items.Where(x => IsOpen(status(x)) && due(x).LocalDateTime.Date < DateTime.Today),
            AccountDueInPeriod => items.Where(x => due(x).LocalDateTime.Date >= q.From && due(x).LocalDateTime.Date <= q.To),
            AccountAll => items,
            _ => items.Where(x => IsOpen(status(x)))
        };

    /// <summary>
    /// The eight columns used by both account reports. Only the label of the second column changes
    /// between them.
    /// </summary>
    private static ReportColumn[] AccountColumns(string party) =>
    [
        new ReportColumn("Nº", ColumnKind.Text, 0.7, false), new ReportColumn(party, ColumnKind.Text, 1.5, false),
        new ReportColumn("Descrição", ColumnKind.Text, 1.6, false), new ReportColumn("Emissão", ColumnKind.Date, 0.8, false),
        new ReportColumn("Vencimento", ColumnKind.Date, 0.8, false), new ReportColumn("Valor", ColumnKind.Money, 0.9, true),
        new ReportColumn("Em aberto", ColumnKind.Money, 0.9, true), new ReportColumn("Situação", ColumnKind.Text, 0.9, false)
    ];

    /// <summary>
    /// An open title that is past due shows "Vencida" instead of its status label. This test must
    /// match the overdue rules in FilterAccounts and AccountMetrics, or the labels and totals will
    /// disagree.
    /// </summary>
    private static string AccountSituation(FinancialAccountStatus status, DateTimeOffset due)
        => IsOpen(status) && due.LocalDateTime.Date < DateTime.Today ? "Vencida" : EnumLabels.FinancialStatus(status);

    /// <summary>
    /// Builds the summary from tuples so both account reports share it. The open total adds
    /// OpenAmount over every listed row, including settled ones when the filter is "all".
    /// </summary>
    private static ReportMetric[] AccountMetrics(IReadOnlyCollection<(decimal Open, DateTimeOffset Due, FinancialAccountStatus Status)> rows)
    {
        // Example: three rows with open amounts 100, 50 and 0, where only the 50 is open and past
        // due. This gives Em aberto 150 and Vencido 50, a Bad tone and a "1 título(s) vencido(s)"
        // note.
        var overdue = rows.Where(r => IsOpen(r.Status) && r.Due.LocalDateTime.Date < DateTime.Today).ToList();
        // The overdue tone is Bad only when at least one title is overdue. Otherwise it stays
        // Neutral, even though the amount shown is then zero.
        return
        [
            new ReportMetric("Títulos", rows.Count.ToString("N0", ReportFormat.Culture), MetricTone.Neutral),
            new ReportMetric("Em aberto", ReportFormat.Money(rows.Sum(r => r.Open)), MetricTone.Highlight),
            new ReportMetric("Vencido", ReportFormat.Money(overdue.Sum(r => r.Open)), overdue.Count > 0 ? MetricTone.Bad : MetricTone.Neutral, $"{overdue.Count} título(s) vencido(s)")
        ];
    }

    /// <summary>
    /// Lists customer receivables after filtering them by q.Status.
    /// </summary>
    private static async Task<ReportTableData> Receivables(ReportServices s, ReportQuery q)
    {
        // The whole receivable list is loaded and then filtered in memory. Rows are sorted by due
        // instant, earliest first.
        List<Receivable> rows = FilterAccounts(await s.Finance.ListReceivablesAsync(false), q, x => x.Status, x => x.DueDate)
            .OrderBy(x => x.DueDate.UtcDateTime).ToList();
        // A missing customer falls back to "#" followed by the customer id. Metrics are built from
        // the same filtered rows that are displayed.
        return new ReportTableData
        {
            Title = "Contas a receber",
            FilterDescription = q.Description,
            Columns = AccountColumns("Cliente"),
            Rows = rows.Select(x => new object[]
            {
                x.Number, x.Customer?.Nome ?? $"#{x.CustomerId}", x.Description, x.IssueDate, x.DueDate,
                x.OriginalAmount, x.OpenAmount, AccountSituation(x.Status, x.DueDate)
            }).ToList(),
            Metrics = AccountMetrics(rows.Select(x => (x.OpenAmount, x.DueDate, x.Status)).ToList())
        };
    }

    /// <summary>
    /// Mirrors Receivables for supplier payables, using the supplier's DisplayName.
    /// </summary>
    private static async Task<ReportTableData> Payables(ReportServices s, ReportQuery q)
    {
        // Same in-memory filtering and earliest-due-first order as the receivables report.
        List<Payable> rows = FilterAccounts(await s.Finance.ListPayablesAsync(false), q, x => x.Status, x => x.DueDate)
            .OrderBy(x => x.DueDate.UtcDateTime).ToList();
        // A missing supplier falls back to "#" followed by the supplier id. The account columns
        // and metrics are shared with receivables.
        return new ReportTableData
        {
            Title = "Contas a pagar",
            FilterDescription = q.Description,
            Columns = AccountColumns("Fornecedor"),
            Rows = rows.Select(x => new object[]
            {
                x.Number, x.Supplier?.DisplayName ?? $"#{x.SupplierId}", x.Description, x.IssueDate, x.DueDate,
                x.OriginalAmount, x.OpenAmount, AccountSituation(x.Status, x.DueDate)
            }).ToList(),
            Metrics = AccountMetrics(rows.Select(x => (x.OpenAmount, x.DueDate, x.Status)).ToList())
        };
    }

    /// <summary>
    /// Lists purchase orders that the reports service returns for the period, converted to
    /// DateTimeOffset the same way as cash closings.
    /// </summary>
    private static async Task<ReportTableData> Purchases(ReportServices s, ReportQuery q)
    {
        // No category or status filter is applied here, so the service's result is shown as it is.
        IReadOnlyList<PurchaseOrder> orders = await s.Reports.PurchasesPeriodAsync(new DateTimeOffset(q.From), new DateTimeOffset(q.To));
        // The status label comes from EnumLabels.PurchaseStatus. A missing supplier falls back to
        // its id.
        return new ReportTableData
        {
            Title = "Pedidos de compra",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Nº pedido", ColumnKind.Text, 0.8, false), new ReportColumn("Fornecedor", ColumnKind.Text, 2.0, false),
                new ReportColumn("Data", ColumnKind.DateTime, 1.1, false), new ReportColumn("Previsão", ColumnKind.Date, 0.9, false),
                new ReportColumn("Situação", ColumnKind.Text, 1.0, false), new ReportColumn("Total", ColumnKind.Money, 1.0, true)
            ],
            Rows = orders.Select(o => new object[]
            {
                o.Number, o.Supplier?.DisplayName ?? $"#{o.SupplierId}", o.OrderedAt, o.ExpectedAt,
                EnumLabels.PurchaseStatus(o.Status), o.Total
            }).ToList()
        };
    }

    /// <summary>
    /// Lists goods receipts for the period, with the same period conversion as purchases.
    /// </summary>
    private static async Task<ReportTableData> GoodsReceipts(ReportServices s, ReportQuery q)
    {
        // The reports service chooses which receipts fall in the period.
        IReadOnlyList<GoodsReceipt> receipts = await s.Reports.ReceiptsPeriodAsync(new DateTimeOffset(q.From), new DateTimeOffset(q.To));
        // The order column shows the linked order's number, or "#" plus the id when only the id is
        // loaded, or "—" when there is no linked order.
        return new ReportTableData
        {
            Title = "Entradas de mercadoria",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Nº entrada", ColumnKind.Text, 0.8, false), new ReportColumn("Fornecedor", ColumnKind.Text, 2.0, false),
                new ReportColumn("Data", ColumnKind.DateTime, 1.1, false), new ReportColumn("Pedido", ColumnKind.Text, 0.8, false),
                new ReportColumn("Observação", ColumnKind.Text, 1.6, false), new ReportColumn("Total", ColumnKind.Money, 1.0, true)
            ],
            Rows = receipts.Select(r => new object[]
            {
                r.Number, r.Supplier?.DisplayName ?? $"#{r.SupplierId}", r.ReceivedAt,
                r.PurchaseOrder?.Number ?? (r.PurchaseOrderId is { } o ? $"#{o}" : "—"),
                r.Notes, r.TotalAmount
            }).ToList()
        };
    }

    /// <summary>
    /// Compares what each product sold in the period with its current stock, and estimates how many
    /// days the stock will last.
    /// </summary>
    private static async Task<ReportTableData> SoldVersusStock(ReportServices s, ReportQuery q)
    {
        // The sales are awaited once and then reused for the product grouping.
        IReadOnlyList<Sale> saleRows = await q.Sales();
        // ToDictionary requires ByProduct to give at most one row per ProductId, because a
        // duplicate key throws.
        var sold = SalesAnalytics.ByProduct(saleRows, q.CategoryId).ToDictionary(x => x.ProductId);
        // Loads the same product list as the stock position report, not limited to the period.
        IReadOnlyList<Product> products = await s.Reports.StockPositionAsync();

        // The category filter is applied to the products again, and only products that appear in
        // the sales dictionary are kept. Products with no sales in the period are never listed.
        var list = products
            .Where(p => q.CategoryId is not { } c || p.CategoryId == c)
            .Where(p => sold.ContainsKey(p.Id))
            .ToList();

        // There are no metrics. The rows are sorted by coverage, shortest first.
        return new ReportTableData
        {
            Title = "Vendidos x estoque",
            FilterDescription = q.Description,
            Columns =
            [
                new ReportColumn("Código", ColumnKind.Text, 0.7, false), new ReportColumn("Produto", ColumnKind.Text, 2.0, false),
                new ReportColumn("Categoria", ColumnKind.Text, 1.1, false), new ReportColumn("Vendido", ColumnKind.Quantity, 0.8, true),
                new ReportColumn("Média/dia", ColumnKind.Quantity, 0.8, false), new ReportColumn("Estoque atual", ColumnKind.Quantity, 0.9, false),
                new ReportColumn("Mínimo", ColumnKind.Quantity, 0.7, false), new ReportColumn("Cobertura (dias)", ColumnKind.Quantity, 0.9, false)
            ],
            Rows = list.Select(p =>
                {
                    // The lookup is safe because the filter above kept only products present in
                    // the dictionary.
                    decimal amount = sold[p.Id].Quantity;
                    // The average per day divides by q.Days, which must not be zero. For example,
                    // 30 units over 15 days gives 2.00.
                    decimal daily = decimal.Round(amount / q.Days, 2);
                    // Negative stock is treated as zero, so it gives 0 days of cover. With stock 9
                    // and 2.00 a day, cover is 4.5. If the daily average rounds to 0.00 or below,
                    // cover is null because it cannot be calculated.
                    decimal? cover = daily > 0 ? decimal.Round(Math.Max(0, p.StockQuantity) / daily, 1) : null;
                    // The null-forgiving operator lets a null cover sit in the row. The sort then
                    // reads index 7 and puts null covers last by treating them as
                    // decimal.MaxValue.
                    return new object[] { p.InternalCode, p.Description, p.Category?.Name ?? "Sem categoria", amount, daily, p.StockQuantity, p.MinimumStock, cover! };
                }).OrderBy(r => (r[7] as decimal?) ?? decimal.MaxValue).ToList()
        };
    }

    /// <summary>
    /// Shows current stock regardless of period. It is the only definition created with UsesPeriod
    /// set to false.
    /// </summary>
    private static async Task<ReportTableData> StockPosition(ReportServices s, ReportQuery q)
    {
        // Every product comes back from the service, and the category and status filters are
        // applied here in memory.
        IReadOnlyList<Product> products = await s.Reports.StockPositionAsync();
        // Low means stock below the minimum, so it also includes products at zero or negative
        // stock when the minimum is positive. Zero means stock at or below zero, and any other
        // status keeps all products.
        var list = products
            .Where(p => q.CategoryId is not { } c || p.CategoryId == c)
            .Where(p => q.Status switch
            {
                StockZero => p.StockQuantity <= 0,
                StockLow => p.StockQuantity < p.MinimumStock,
                _ => true
            }).ToList();

        // Value at cost treats negative stock as zero. Stock of 10 at 2.50 gives 25.00, while
        // stock of -3 adds nothing.
        decimal cost = list.Sum(p => Math.Max(0, p.StockQuantity) * p.CostPrice);
        // The filter line shows the current time instead of q.Description, because the period does
        // not apply. The below-minimum metric counts only products with positive stock, so it
        // matches StockState and not the broader low filter.
        return new ReportTableData
        {
            Title = "Posição de estoque",
            FilterDescription = $"Posição em {DateTime.Now:dd/MM/yyyy HH:mm}",
            Columns =
            [
                new ReportColumn("Código", ColumnKind.Text, 0.7, false), new ReportColumn("Produto", ColumnKind.Text, 2.0, false),
                new ReportColumn("Categoria", ColumnKind.Text, 1.1, false), new ReportColumn("Estoque", ColumnKind.Quantity, 0.8, false),
                new ReportColumn("Mínimo", ColumnKind.Quantity, 0.7, false), new ReportColumn("Custo", ColumnKind.Money, 0.8, false),
                new ReportColumn("Valor em estoque", ColumnKind.Money, 1.0, true), new ReportColumn("Situação", ColumnKind.Text, 1.0, false)
            ],
            Rows = list.Select(p => new object[]
            {
                p.InternalCode, p.Description, p.Category?.Name ?? "Sem categoria", p.StockQuantity, p.MinimumStock,
                p.CostPrice, Math.Max(0, p.StockQuantity) * p.CostPrice, StockState(p)
            }).ToList(),
            Metrics =
            [
                new ReportMetric("Produtos", list.Count.ToString("N0", ReportFormat.Culture), MetricTone.Neutral),
                new ReportMetric("Valor em estoque (custo)", ReportFormat.Money(cost), MetricTone.Highlight),
                new ReportMetric("Abaixo do mínimo", list.Count(p => p.StockQuantity > 0 && p.StockQuantity < p.MinimumStock).ToString("N0", ReportFormat.Culture), MetricTone.Neutral),
                new ReportMetric("Sem estoque", list.Count(p => p.StockQuantity <= 0).ToString("N0", ReportFormat.Culture),
                    list.Any(p => p.StockQuantity <= 0) ? MetricTone.Bad : MetricTone.Neutral)
            ]
        };
    }

    /// <summary>
    /// A title counts as open only when it is Pending or Partial. Every overdue check in this class
    /// depends on this.
    /// </summary>
    internal static bool IsOpen(FinancialAccountStatus st) => st is FinancialAccountStatus.Pending or FinancialAccountStatus.Partial;

    /// <summary>
    /// Zero or negative stock is checked first. A product with stock 0 and a minimum of 5 is
    /// therefore "Sem estoque", not "Abaixo do mínimo".
    /// </summary>
    internal static string StockState(Product p)
        => p.StockQuantity <= 0 ? "Sem estoque" : p.StockQuantity < p.MinimumStock ? "Abaixo do mínimo" : "OK";
}
