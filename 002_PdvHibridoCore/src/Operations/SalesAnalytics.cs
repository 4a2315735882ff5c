using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>
/// Estratificações analíticas do histórico de vendas. Funções puras — recebem dados já
/// carregados e devolvem totais; não acessam banco nem dependem da caixa atual. O custo
/// usado é o unitário vigente do produto (CostPrice), não um custo congelado por venda.
/// </summary>
public static class SalesAnalytics
{
    /// <summary>
    /// Pagamentos de uma venda em ordem de registro. O troco (dinheiro) é descontado do
    /// pagamento em espécie — o valor líquido que ficou com a loja, alinhado com o que o
    /// fechamento de caixa conta (CashMovementService.MoneyCashSales).
    /// </summary>
    public static IEnumerable<(string Name, decimal Amount, decimal Fee)> PaymentLines(Sale sale)
    {
        var changeLeft = sale.ChangeAmount;
        foreach (var payment in sale.Payments)
        {
            var amount = payment.Amount;
            if (payment.Method == PaymentMethod.Cash && changeLeft > 0m)
            {
                // Change is taken only from cash payments, in the order they were recorded, and
                // never pushes one below zero. Example: change 15 with cash payments of 10 then 20
                // gives 0 and 15. Change left over once cash runs out is dropped, and card
                // payments are never reduced.
                var deduct = Math.Min(changeLeft, amount);
                amount -= deduct;
                changeLeft -= deduct;
            }

            // An empty or blank MethodName falls back to the enum label, so a named method and an
            // unnamed one of the same enum land in separate report rows.
            yield return (string.IsNullOrWhiteSpace(payment.MethodName) ? EnumLabels.Payment(payment.Method) : payment.MethodName, amount, payment.FeeAmount);
        }
    }

    public static IReadOnlyList<PaymentMethodReportRow> ByPaymentMethod(IEnumerable<Sale> sales) =>
        sales.SelectMany(PaymentLines).GroupBy(x => x.Name)
            .Select(g => new PaymentMethodReportRow { Name = g.Key, Count = g.Count(), Amount = Math.Round(g.Sum(x => x.Amount), 2), FeeAmount = Math.Round(g.Sum(x => x.Fee), 2) })
            .OrderByDescending(x => x.Amount).ToList();

    /// <summary>Vendas de produto agrupadas (categoryId nulo = todas as categorias).</summary>
    public static IReadOnlyList<ProductSalesRow> ByProduct(IEnumerable<Sale> sales, int? categoryId = null) =>
        sales.SelectMany(s => s.Items)
            .Where(i => !categoryId.HasValue || i.Product is { } p && p.CategoryId == categoryId)
            .GroupBy(i => i.ProductId)
            .Select(g =>
            {
                // The cost price and names come from the first item in the group. Cost is quantity
                // times the product's current CostPrice, so reports on past periods change
                // whenever a price is edited. A missing product counts as zero cost.
                var product = g.First().Product;
                return new ProductSalesRow(
                    g.Key,
                    product?.InternalCode ?? string.Empty,
                    product?.Description ?? $"Produto #{g.Key}",
                    product?.Category?.Name ?? "Sem categoria",
                    Math.Round(g.Sum(x => x.Quantity), 3),
                    Math.Round(g.Sum(x => x.TotalAmount), 2),
                    Math.Round(g.Sum(x => x.Quantity * (product?.CostPrice ?? 0m)), 2));
            })
            .OrderByDescending(x => x.Revenue).ToList();

    /// <summary>Total por dia do período (inclusive), com dias sem venda zerados.</summary>
    public static IReadOnlyList<PeriodSalesRow> ByDay(IEnumerable<Sale> sales, DateTime from, DateTime to)
    {
        // Days are keyed by the sale's local calendar date, so a sale made near midnight UTC can
        // fall on a different day than its stored offset suggests.
        var groups = sales.GroupBy(s => s.SoldAt.LocalDateTime.Date).ToDictionary(g => g.Key, g => g.ToList());
        var rows = new List<PeriodSalesRow>();
        // Both ends of the range are inclusive and time of day is ignored. If from is later than
        // to, the list comes back empty.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            var list = groups.GetValueOrDefault(day) ?? new List<Sale>();
            rows.Add(new PeriodSalesRow(day.ToString("dd/MM/yyyy"), day, list.Count, Math.Round(list.Sum(x => x.TotalAmount), 2)));
        }
        return rows;
    }

    /// <summary>Total por faixa horária (00-23), com faixas vazias zeradas.</summary>
    public static IReadOnlyList<PeriodSalesRow> ByHour(IEnumerable<Sale> sales)
    {
        var groups = sales.GroupBy(s => s.SoldAt.LocalDateTime.Hour).ToDictionary(g => g.Key, g => g.ToList());
        return Enumerable.Range(0, 24)
            .Select(h =>
            {
                var list = groups.GetValueOrDefault(h) ?? new List<Sale>();
                // The DateTime only orders the hour buckets. It is built on today's date whatever
                // the real sale dates are.
                return new PeriodSalesRow($"{h:00}h", DateTime.Today.AddHours(h), list.Count, Math.Round(list.Sum(x => x.TotalAmount), 2));
            })
            .ToList();
    }

    /// <summary>
    /// Margem do mix vendido. Sem categoria, o "lucro bruto dos produtos vendidos"
    /// é fiel: soma de itens menos custo unitário atual menos taxas de cartão — as taxas ali
    /// gastas viram despesa real, pela mesma regra do fechamento de caixa. Com categoria,
    /// como o pagamento é da venda e não do item, as taxas entram rateadas pela fração do
    /// subtotal da venda que pertence à categoria.
    /// </summary>
    public static MarginReport Margin(IReadOnlyList<Sale> sales, int? categoryId = null)
    {
        // With no category, revenue is the sale total, so discounts are already taken out. The
        // category branch below adds up item totals before discount instead.
        if (!categoryId.HasValue)
        {
            return new MarginReport
            {
                SalesCount = sales.Count,
                Revenue = Math.Round(sales.Sum(x => x.TotalAmount), 2),
                Cost = Math.Round(sales.SelectMany(x => x.Items).Sum(i => i.Quantity * (i.Product?.CostPrice ?? 0m)), 2),
                Fees = Math.Round(sales.SelectMany(x => x.Payments).Sum(p => p.FeeAmount), 2),
                Methods = ByPaymentMethod(sales)
            };
        }

        decimal revenue = 0m, cost = 0m, fees = 0m;
        var count = 0;
        foreach (var sale in sales)
        {
            // Items whose Product is not loaded never match a category and are silently left out.
            var items = sale.Items.Where(i => i.Product is { } p && p.CategoryId == categoryId).ToList();
            if (items.Count == 0) continue;
            count++;
            var itemsTotal = items.Sum(i => i.TotalAmount);
            revenue += itemsTotal;
            cost += items.Sum(i => i.Quantity * (i.Product?.CostPrice ?? 0m));
            // Fees are split in proportion to the category's share of the subtotal. Example: items
            // 30 out of a subtotal of 120 with fees of 4 gives 1 in fees. A subtotal of zero means
            // no fees are charged to the category.
            var share = sale.SubtotalAmount > 0m ? itemsTotal / sale.SubtotalAmount : 0m;
            fees += sale.Payments.Sum(p => p.FeeAmount) * share;
        }

        // The per-category report leaves Methods unset, unlike the report for all categories.
        return new MarginReport { SalesCount = count, Revenue = Math.Round(revenue, 2), Cost = Math.Round(cost, 2), Fees = Math.Round(fees, 2) };
    }

    /// <summary>
    /// Detalhamento de uma venda para a segunda tela do histórico: cada item com a
    /// sua margem real e o mesmo resumo totais→pagamentos→troco da tela do caixa. Custo
    /// unitário é o vigente do produto (CostPrice), fórmula única de SalesAnalytics.
    /// </summary>
    public static SaleBreakdown Breakdown(Sale sale, IReadOnlyDictionary<int, decimal>? returned = null)
    {
        var lines = sale.Items.Select(item =>
        {
            var unitCost = item.Product?.CostPrice ?? 0m;
            decimal returnedQty = 0m;
            // Returned quantities are looked up by SaleItem id, not product id. A missing entry
            // counts as zero. Returns do not reduce Cost or LineTotal.
            if (returned != null && returned.TryGetValue(item.Id, out var r)) returnedQty = r;
            return new SaleBreakdownLine
            {
                SaleItemId = item.Id,
                Code = item.Product?.InternalCode ?? string.Empty,
                Description = string.IsNullOrWhiteSpace(item.Product?.Description) ? $"Produto #{item.ProductId}" : item.Product!.Description,
                Category = item.Product?.Category?.Name ?? string.Empty,
                SoldByWeight = item.Product?.SoldByWeight ?? false,
                Quantity = item.Quantity,
                Returned = returnedQty,
                UnitPrice = item.UnitPrice,
                LineTotal = item.TotalAmount,
                UnitCost = unitCost,
                Cost = Math.Round(item.Quantity * unitCost, 2)
            };
        }).ToList();

        return new SaleBreakdown
        {
            Subtotal = sale.SubtotalAmount,
            Discount = sale.DiscountAmount,
            Total = sale.TotalAmount,
            Change = sale.ChangeAmount,
            Cost = Math.Round(lines.Sum(x => x.Cost), 2),
            Fees = Math.Round(sale.Payments.Sum(p => p.FeeAmount), 2),
            Lines = lines
        };
    }

    /// <summary>
    /// Panorama do Dashboard: KPIs do período contra o anterior de mesmo tamanho,
    /// qualidade (margem líquida, composição de pagamento, top produtos) e movimento por
    /// hora quando o filtro é um único dia. `from`/`to` são locais.
    /// </summary>
    public static DashboardReport Dashboard(IReadOnlyList<Sale> current, IReadOnlyList<Sale> previous, DateTime from, DateTime to)
    {
        // A single-day filter gives 24 hourly buckets. Otherwise there is one bucket per day, both
        // ends included.
        var hourly = from.Date == to.Date;
        var buckets = hourly
            ? Enumerable.Range(0, 24).Select(h => from.Date.AddHours(h)).ToList()
            : Enumerable.Range(0, (to.Date - from.Date).Days + 1).Select(d => from.Date.AddDays(d)).ToList();
        // The grouping key must truncate to the same granularity as the buckets, to the hour or to
        // the day, or the lookups in SalesOf will miss.
        var byBucket = current
            .GroupBy(s => hourly ? new DateTime(s.SoldAt.LocalDateTime.Year, s.SoldAt.LocalDateTime.Month, s.SoldAt.LocalDateTime.Day, s.SoldAt.LocalDateTime.Hour, 0, 0) : s.SoldAt.LocalDateTime.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        List<Sale> SalesOf(DateTime b) => byBucket.GetValueOrDefault(b) ?? new List<Sale>();
        var revenueTrend = buckets.Select(b => SalesOf(b).Sum(s => s.TotalAmount)).ToList();
        // Profit for each bucket runs the full all-category margin calculation, payment rows
        // included, once per bucket.
        var profitTrend = buckets.Select(b => decimal.Round(Margin(SalesOf(b)).NetProfit, 2)).ToList();
        var countTrend = buckets.Select(b => (decimal)SalesOf(b).Count).ToList();
        // A bucket with no sales shows a ticket of zero instead of dividing by zero.
        var ticketTrend = buckets.Select(b => SalesOf(b).Count > 0 ? SalesOf(b).Sum(s => s.TotalAmount) / SalesOf(b).Count : 0m).ToList();

        var revenue = current.Sum(s => s.TotalAmount);
        var revenuePrevious = previous.Sum(s => s.TotalAmount);
        var margin = Margin(current);
        var marginPrevious = Margin(previous);
        var ticket = current.Count > 0 ? Math.Round(revenue / current.Count, 2) : 0m;
        var ticketPrevious = previous.Count > 0 ? Math.Round(revenuePrevious / previous.Count, 2) : 0m;
        var topProducts = ByProduct(current);
        // The top product is chosen by quantity, while topProducts stays ordered by revenue. Ties
        // keep the revenue order. Quantities mix units and weights with no distinction between
        // them.
        var top = topProducts.OrderByDescending(p => p.Quantity).FirstOrDefault();
        var topTrend = top is null ? new List<decimal>() : buckets.Select(b => SalesOf(b).SelectMany(s => s.Items).Where(i => i.ProductId == top.ProductId).Sum(i => i.Quantity)).ToList();
        // The previous period is measured for the product that leads in the current period, not
        // for whatever led back then.
        var topPrevious = top is null ? 0m : previous.SelectMany(s => s.Items).Where(i => i.ProductId == top.ProductId).Sum(i => i.Quantity);

        return new DashboardReport
        {
            From = from.Date,
            To = to.Date,
            Hourly = hourly,
            Revenue = new KpiValue(decimal.Round(revenue, 2), decimal.Round(revenuePrevious, 2), revenueTrend),
            NetProfit = new KpiValue(margin.NetProfit, marginPrevious.NetProfit, profitTrend),
            NetMarginPercent = margin.NetMarginPercent,
            SalesCount = new KpiValue(current.Count, previous.Count, countTrend),
            AverageTicket = new KpiValue(ticket, ticketPrevious, ticketTrend),
            TopProduct = top?.Description,
            TopProductQuantity = new KpiValue(top?.Quantity ?? 0m, topPrevious, topTrend),
            RevenueSeries = buckets.Select((b, i) => new SeriesPoint(b, hourly ? $"{b:HH}h" : b.ToString("dd/MM"), decimal.Round(revenueTrend[i], 2))).ToList(),
            ProfitSeries = buckets.Select((b, i) => new SeriesPoint(b, hourly ? $"{b:HH}h" : b.ToString("dd/MM"), profitTrend[i])).ToList(),
            PaymentMix = ByPaymentMethod(current).Select(m => new NamedValue(m.Name, m.Amount, m.Count)).ToList(),
            TopProducts = topProducts.Take(5).Select(p => new NamedValue(p.Description, p.Revenue, p.Quantity)).ToList(),
            HourlyMovement = ByHour(current).Select(h => new NamedValue(h.Label, h.Revenue, h.Sales)).ToList()
        };
    }
}
