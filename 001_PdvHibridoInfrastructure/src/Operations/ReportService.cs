using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Operations;

/// <summary>
/// Leituras agregadas para a tela de relatórios. Cada consulta abre/fecha o
/// <see cref="PdvDbContext"/> (mesmo padrão dos demais serviços). Margem e dashboard
/// ficam no Core (<see cref="SalesAnalytics"/>); aqui só escolhe-se o período.
///
/// <para>O início do dia usa a data/hora local de hoje + fuso (mesmo alinhamento de
/// <see cref="CashRegisterService"/>), sem <c>DateTimeOffset.Now.Date</c>.</para>
/// </summary>
public sealed class ReportService : IReportService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public ReportService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<ReportSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Vendas concluídas do dia e do mês, selecionadas por id; os totais, o ticket médio
        // e o produto líder do dia são calculados em memória.
        var today = DateTimeOffset.Now;
        // Midnight is taken in the current local offset, and the month start uses the same offset.
        // Both windows are therefore compared as instants against SoldAt.
        var dayStart = new DateTimeOffset(today.Year, today.Month, today.Day, 0, 0, 0, today.Offset);
        var dayEnd = dayStart.AddDays(1);
        var monthStart = new DateTimeOffset(today.Year, today.Month, 1, 0, 0, 0, today.Offset);

        // The id list is loaded in full and sent back as an IN filter. Its size grows with the
        // number of sales in the window.
        var todayIds = await SaleIdsInPeriodAsync(db, dayStart, dayEnd, ct);

        // Itens + produto das vendas de hoje — alimentam os totais do dia e o ranking
        // "produto líder de hoje".
        var sales = await db.Sales.AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .Where(x => todayIds.Contains(x.Id))
            .ToListAsync(ct);

        // MaxValue as the end means the month window has no upper bound. Any completed sale dated
        // after the current month is counted in the month totals.
        var monthIds = await SaleIdsInPeriodAsync(db, monthStart, DateTimeOffset.MaxValue, ct);

        // Do mês só interessam total e contagem, então não precisa de Items.
        var monthSales = await db.Sales.AsNoTracking()
            .Where(x => monthIds.Contains(x.Id))
            .ToListAsync(ct);

        var revenueToday = sales.Sum(x => x.TotalAmount);
        var revenueMonth = monthSales.Sum(x => x.TotalAmount);
        var todayCount = sales.Count;
        // This applies banker's rounding to two places. For example, 100 over 3 sales gives 33.33,
        // and an exact half-cent goes to the even digit. Zero sales gives 0 instead of dividing by
        // zero.
        var avgTicket = todayCount > 0
            ? decimal.Round(revenueToday / todayCount, 2, MidpointRounding.ToEven)
            : 0m;

        // Produto líder do dia: agrupado por produto, ordenado pela quantidade vendida.
        string? topProduct = null;
        if (sales.Count > 0)
        {
            // The group key also contains the description. Items of one product whose Product is
            // missing form a separate group labelled with the id. When quantities tie, the group
            // met first wins, because ordering is stable.
            topProduct = sales.SelectMany(s => s.Items)
                .GroupBy(i => new { i.ProductId, Desc = i.Product?.Description ?? $"#{i.ProductId}" })
                .OrderByDescending(g => g.Sum(x => x.Quantity))
                .Select(g => g.Key.Desc)
                .FirstOrDefault();
        }

        return new ReportSummary
        {
            RevenueToday = decimal.Round(revenueToday, 2, MidpointRounding.ToEven),
            SalesToday = todayCount,
            RevenueMonth = decimal.Round(revenueMonth, 2, MidpointRounding.ToEven),
            SalesMonth = monthSales.Count,
            AverageTicketToday = avgTicket,
            TopProductToday = topProduct,
        };
    }

    /// <summary>
    /// Ids das vendas concluídas do período, lidos via *projeção leve* — só Id e SoldAt.
    /// O filtro de data roda em memória sobre esse conjunto.
    /// </summary>
    private static async Task<List<int>> SaleIdsInPeriodAsync(
        PdvDbContext db, DateTimeOffset from, DateTimeOffset endExclusive, CancellationToken ct)
    {
        // Projeção leve: só os 2 campos necessários à janela, não a entidade inteira. O filtro
        // de data fica em memória, comparando instantes (independente do fuso gravado), com
        // início inclusivo e fim exclusivo.
        var candidates = await db.Sales.AsNoTracking()
            .Where(x => x.Status == SaleStatus.Finalized)
            .Select(x => new { x.Id, x.SoldAt })
            .ToListAsync(ct);
        // Start is inclusive and end is exclusive. A sale exactly at the next midnight belongs to
        // the next day.
        return candidates.Where(x => x.SoldAt >= from && x.SoldAt < endExclusive).Select(x => x.Id).ToList();
    }

    public async Task<IReadOnlyList<Sale>> SalesOfDayAsync(DateTimeOffset day, CancellationToken ct = default)
    {
        var start = new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, day.Offset);
        var end = start.AddDays(1);
        // SalesOfDayAsync subtracts one tick from the next midnight, and SalesPeriodAsync then
        // applies EndOfDay to that value. The result is the same next-midnight exclusive end, so
        // the window covers exactly one calendar day in the offset of the given day.
        return await SalesPeriodAsync(start, end.AddTicks(-1), ct);
    }

    public async Task<IReadOnlyList<Sale>> SalesPeriodAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
    {
        // `to` é um dia inclusivo: EndOfDay o converte no início do dia seguinte (fim exclusivo),
        // preservando vendas até o último tick do dia.
        var endExclusive = EndOfDay(to);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // 1) Ids das vendas concluídas cujo SoldAt cai na janela.
        var ids = await SaleIdsInPeriodAsync(db, from, endExclusive, ct);
        // 2) Carrega essas vendas com itens, pagamentos e vendedor.
        return await db.Sales.AsNoTracking()
            .Include(x => x.Items).Include(x => x.Payments).Include(x => x.Seller)
            .Where(x => ids.Contains(x.Id))
            .OrderByDescending(x => x.Id)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<ProductSoldRow>> ProductsSoldAsync(DateTimeOffset from, DateTimeOffset to, int top = 50, CancellationToken ct = default)
    {
        // Zero or negative values fall back to 50, and anything above 200 is clamped to 200. For
        // example, 500 becomes 200.
        top = top <= 0 ? 50 : Math.Min(top, 200);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var ids = await SaleIdsInPeriodAsync(db, from, EndOfDay(to), ct);
        var rows = await db.SaleItems.AsNoTracking().Include(x => x.Product)
            .Where(x => ids.Contains(x.SaleId)).ToListAsync(ct);
        // Grouping is by ProductId only, and the description comes from the first item of the
        // group.
        return rows.GroupBy(x => x.ProductId).Select(g =>
        {
            var first = g.First();
            var qty = g.Sum(x => x.Quantity);
            var revenue = g.Sum(x => x.TotalAmount);
            // Cost uses the product's current CostPrice, not the cost at the time of sale. An item
            // without a loaded product counts as zero cost, so its estimated profit equals its
            // revenue.
            var cost = g.Sum(x => x.Quantity * (x.Product?.CostPrice ?? 0m));
            return new ProductSoldRow
            {
                ProductId = g.Key,
                Description = first.Product?.Description ?? $"#{g.Key}",
                Quantity = decimal.Round(qty, 3),
                Revenue = decimal.Round(revenue, 2),
                EstimatedProfit = decimal.Round(revenue - cost, 2),
            };
        }).OrderByDescending(x => x.Revenue).Take(top).ToList();
    }

    public async Task<MarginReport> MarginAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Ids do período pela projeção leve; o cálculo da margem fica no Core
        // (SalesAnalytics.Margin), que precisa das vendas com itens, produtos e pagamentos.
        var ids = await SaleIdsInPeriodAsync(db, from, EndOfDay(to), ct);
        var sales = await db.Sales.AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .Include(x => x.Payments)
            .Where(x => ids.Contains(x.Id)).ToListAsync(ct);
        return SalesAnalytics.Margin(sales);
    }

    /// <summary>
    /// Vendas com detalhamento completo (itens/produtos/formas/cliente) para o arquivo contábil.
    /// Filtra por data em memória — mesma decisão de <see cref="SalesPeriodAsync"/>;
    /// <c>AsSplitQuery</c> evita o produto cartesiano do Include múltiplo.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> SalesDetailedAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await LoadDetailedAsync(db, from, to, ct);
    }

    /// <summary>
    /// Consolidação do dashboard: <paramref name="from"/>–<paramref name="to"/> (dia inclusivo),
    /// com comparação contra a janela imediatamente anterior de mesma duração. Delega a montagem
    /// ao Core (<see cref="SalesAnalytics.Dashboard"/>) sobre as vendas com detalhamento completo
    /// dos dois períodos.
    /// </summary>
    public async Task<DashboardReport> DashboardAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Reversed dates are swapped instead of rejected. Days counts both ends, so a range from
        // the 1st to the 7th gives 7, and the previous window runs from the 7 days before the 1st
        // through the day before it.
        if (to.Date < from.Date) (from, to) = (to, from);
        var days = (to.Date - from.Date).Days + 1;

        // current é a janela pedida; previous é a janela imediatamente anterior, do mesmo
        // tamanho (base da comparação do Core).
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var current = await LoadDetailedAsync(db, from, to, ct);
        // The previous window ends on the day before from, so the two periods never overlap.
        // LoadDetailedAsync adds the final day back as an exclusive end.
        var previous = await LoadDetailedAsync(db, from.Date.AddDays(-days), from.Date.AddDays(-1), ct);
        return SalesAnalytics.Dashboard(current, previous, from.Date, to.Date);
    }

    /// <summary>
    /// Vendas com detalhamento completo (itens/produtos/formas/cliente) no período informado —
    /// materializado por método nomeado para o dashboard e o espelho contábil compartilharem o
    /// mesmo recorte.
    /// </summary>
    private static async Task<List<Sale>> LoadDetailedAsync(
        PdvDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // This conversion uses the DateTime's Kind. A Utc value gets offset zero, while a Local or
        // Unspecified value gets the machine's local offset. The resulting offset decides which
        // instant counts as midnight.
        var fromDt = new DateTimeOffset(from.Date);
        // The end is midnight after the date of to, exclusive, so to is an inclusive day. Any
        // time-of-day part of from or to is discarded.
        var ids = await SaleIdsInPeriodAsync(db, fromDt, new DateTimeOffset(to.Date).AddDays(1), ct);
        return await db.Sales.AsNoTracking().AsSplitQuery()
            .Include(x => x.Items).ThenInclude(i => i.Product).ThenInclude(p => p!.Category)
            .Include(x => x.Payments).Include(x => x.Seller).Include(x => x.Customer)
            .Where(x => ids.Contains(x.Id)).OrderByDescending(x => x.Id)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<CashSummary>> CashClosingsAsync(DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default)
    {
        var start = from ?? DateTimeOffset.MinValue;
        // With no to, every later closing is included.
        var end = to is null ? DateTimeOffset.MaxValue : EndOfDay(to.Value);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var closed = await db.CashRegisters.AsNoTracking().Include(x => x.User)
            .Where(x => x.Status == CashRegisterStatus.Closed).OrderByDescending(x => x.Id).ToListAsync(ct);

        var result = new List<CashSummary>();
        // Filtering happens before Take, and the list is ordered by Id descending. The result is
        // therefore the 100 highest-Id closings inside the window, not the first 100 closings
        // overall. Registers with no ClosedAt are always excluded.
        foreach (var reg in closed.Where(x => x.ClosedAt.HasValue && x.ClosedAt.Value >= start && x.ClosedAt.Value < end).Take(100))
        {
            // Summaries are built one at a time on the same context, because a DbContext does not
            // support concurrent operations.
            result.Add(await CashRegisterService.BuildSummaryAsync(db, reg, ct));
        }
        return result;
    }

    public async Task<IReadOnlyList<PurchaseOrder>> PurchasesPeriodAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
    {
        var end = EndOfDay(to);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var all = await db.PurchaseOrders.AsNoTracking().Include(x => x.Supplier).Include(x => x.Items)
            .OrderByDescending(x => x.Id).ToListAsync(ct);
        // Every purchase order is loaded with its supplier and items before the date filter runs
        // in memory. The descending Id order of the query is kept in the result.
        return all.Where(x => x.OrderedAt >= from && x.OrderedAt < end).ToList();
    }

    public async Task<IReadOnlyList<GoodsReceipt>> ReceiptsPeriodAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
    {
        var end = EndOfDay(to);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var all = await db.GoodsReceipts.AsNoTracking().Include(x => x.Supplier).Include(x => x.Items)
            .OrderByDescending(x => x.Id).ToListAsync(ct);
        // This follows the same pattern as purchases. All receipts are materialized, then filtered
        // by ReceivedAt with an exclusive end at the midnight after to.
        return all.Where(x => x.ReceivedAt >= from && x.ReceivedAt < end).ToList();
    }

    /// <summary>
    /// "Posição de estoque" — consulta viva: todos os produtos ativos que controlam estoque,
    /// com a categoria, ordenados pela descrição.
    /// </summary>
    public async Task<IReadOnlyList<Product>> StockPositionAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // This query has no paging. Every active product that tracks stock is returned.
        return await db.Products.AsNoTracking()
            .Include(x => x.Category)
            .Where(x => x.Active && x.TracksStock)
            .OrderBy(x => x.Description)
            .ToListAsync(ct);
    }

    /// <summary>Fim exclusivo do dia informado: meia-noite do dia seguinte, no mesmo fuso.</summary>
    private static DateTimeOffset EndOfDay(DateTimeOffset day) =>
        new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, day.Offset).AddDays(1);
}
