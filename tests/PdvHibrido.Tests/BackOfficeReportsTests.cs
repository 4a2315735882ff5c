/*
 * Builds sales, a closed cash register and a partly received purchase inside each test, then
 * checks what IReportService returns for them. The sales test uses two products and two sales, one
 * paid in cash and one on a credit card with a 2% fee. It closes the register at the expected
 * amount, so every report figure traces back to those two sales. The purchase test checks the
 * purchase, receipt and stock position reports against one order and its partial receipt. Line and
 * SellAsync keep the checkout calls short.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.Tests;

/// <summary>Relatorios sobre vendas, caixa, compras e estoque feitos no proprio teste.</summary>
public class BackOfficeReportsTests
{
    [Fact]
    public async Task Sales_reports_and_cash_closing_show_the_sales_of_the_day()
    {
        await using var app = await TestApp.StartAsync();
        var cake = await BackOfficeData.ProductAsync(app, "Bolo", stock: 50m, cost: 4m, price: 10m);
        var bread = await BackOfficeData.ProductAsync(app, "Pao", stock: 50m, cost: 2m, price: 5m);
        var methods = app.Get<IPaymentMethodService>();
        var money = (await methods.ListAsync(true)).First(m => m.Kind == PaymentMethod.Cash);
        var credit = (await methods.ListAsync(true)).First(m => m.Kind == PaymentMethod.CreditCard);
        // A 2% fee on the 15 card sale produces the 0,30 in fees asserted below.
        credit.FeePercent = 2m;
        Assert.True((await methods.SaveAsync(credit)).Success);
        var cash = app.Get<ICashRegisterService>();
        var cashId = await SellingData.OpenCashAsync(app);

        // 2 cakes at 10 plus 1 bread at 5 make 25, paid with 30 in cash, so 5 goes back as change.
        await SellAsync(app, cashId, [Line(cake, 10m, 2m), Line(bread, 5m, 1m)], new PaymentLine { PaymentMethodId = money.Id, Method = money.Kind, MethodName = money.Name, Amount = 30m });
        // 3 breads at 5 make 15, paid on the credit card.
        await SellAsync(app, cashId, [Line(bread, 5m, 3m)], new PaymentLine { PaymentMethodId = credit.Id, Method = credit.Kind, MethodName = credit.Name, Amount = 15m });
        // The counted 125 matches the expected balance, so the closing difference is 0.
        Assert.True((await cash.CloseAsync(cashId, app.UserId, 125m)).Success);

        var reports = app.Get<IReportService>();
        var today = DateTime.Today;
        var summary = await reports.GetSummaryAsync();
        // 40 over 2 sales gives a 20 average ticket; Pao leads with 4 units sold against 2 cakes.
        Assert.Equal((40m, 2, 40m, 2, 20m, "Pao"),
            (summary.RevenueToday, summary.SalesToday, summary.RevenueMonth, summary.SalesMonth, summary.AverageTicketToday, summary.TopProductToday));

        var ofDay = await reports.SalesOfDayAsync(DateTimeOffset.Now);
        // Sales of the day come newest first: the 15 card sale, then the 25 cash sale.
        Assert.Equal(new[] { 15m, 25m }, ofDay.Select(s => s.TotalAmount));
        Assert.Equal(5m, ofDay[1].ChangeAmount);
        Assert.Equal(3, ofDay.Sum(s => s.Items.Count));
        Assert.All(ofDay, s => Assert.NotNull(s.Seller));
        Assert.Equal(2, (await reports.SalesPeriodAsync(new DateTimeOffset(today.AddDays(-7)), new DateTimeOffset(today))).Count);
        Assert.Empty(await reports.SalesPeriodAsync(new DateTimeOffset(today.AddDays(-7)), new DateTimeOffset(today.AddDays(-1))));

        // Estimated profit is revenue minus cost price times quantity: bread 20 - 4 x 2 = 12, cake
        // 20 - 2 x 4 = 12.
        var sold = await reports.ProductsSoldAsync(new DateTimeOffset(today), new DateTimeOffset(today));
        Assert.Equal((4m, 20m, 12m), sold.Where(r => r.ProductId == bread).Select(r => (r.Quantity, r.Revenue, r.EstimatedProfit)).Single());
        Assert.Equal(("Bolo", 2m, 20m, 12m), sold.Where(r => r.ProductId == cake).Select(r => (r.Description, r.Quantity, r.Revenue, r.EstimatedProfit)).Single());

        var margin = await reports.MarginAsync(new DateTimeOffset(today), new DateTimeOffset(today));
        // Cost is 4 x 2 + 2 x 4 = 16, net profit is 40 - 16 - 0,30 = 23,70, and 23,70 / 40 is
        // 59,25%.
        Assert.Equal((2, 40m, 16m, 0.30m, 23.70m, 59.25m),
            (margin.SalesCount, margin.Revenue, margin.Cost, margin.Fees, margin.NetProfit, margin.NetMarginPercent));

        var detailed = await reports.SalesDetailedAsync(today, today);
        Assert.Equal(2, detailed.Count);
        Assert.All(detailed.SelectMany(s => s.Items), i => Assert.Equal("Padaria", i.Product!.Category!.Name));
        // Each sale is expected to carry the customer with Codigo 1, although no customer is
        // passed to the checkout here.
        Assert.All(detailed, s => Assert.Equal(1, s.Customer!.Codigo));
        // For the 25 sale, cost is 2 x 4 + 1 x 2 = 10, leaving 15 gross profit.
        var breakdown = SalesAnalytics.Breakdown(detailed.Single(s => s.TotalAmount == 25m));
        Assert.Equal((25m, 10m, 15m), (breakdown.Total, breakdown.Cost, breakdown.GrossProfit));

        var dashboard = await reports.DashboardAsync(today, today);
        Assert.Equal((40m, 2m, 20m, 23.70m, "Pao", 4m),
            (dashboard.Revenue.Current, dashboard.SalesCount.Current, dashboard.AverageTicket.Current, dashboard.NetProfit.Current, dashboard.TopProduct, dashboard.TopProductQuantity.Current));
        Assert.Equal(15m, dashboard.PaymentMix.Single(m => m.Name == credit.Name).Value);
        Assert.Equal(40m, dashboard.RevenueSeries.Sum(p => p.Value));

        var closing = Assert.Single(await reports.CashClosingsAsync(new DateTimeOffset(today), new DateTimeOffset(today)));
        // Cash sales count the 30 tendered and ChangeGiven the 5 returned.
        Assert.Equal((40m, 2, 30m, 5m, 125m, 0m),
            (closing.SalesTotal, closing.SalesCount, closing.CashSales, closing.ChangeGiven, closing.ExpectedBalance, closing.Register.Difference));
        Assert.Equal("Administrador", closing.Register.User!.Name);
    }

    [Fact]
    public async Task Purchase_receipt_and_stock_position_reports()
    {
        await using var app = await TestApp.StartAsync();
        var flour = await BackOfficeData.ProductAsync(app, "Farinha", stock: 10m, cost: 2m);
        await BackOfficeData.ProductAsync(app, "Acucar", stock: 0m, cost: 3m);
        var supplier = await BackOfficeData.SupplierAsync(app);
        var purchases = app.Get<IPurchaseService>();
        // One order of 10 at 2,00 makes 20, of which only 4 are received.
        var order = (PurchaseOrder)(await purchases.CreateOrderAsync(supplier, app.UserId, [(flour, 10m, 2.00m)], null)).Data!;
        Assert.True((await purchases.CreateReceiptAsync(supplier, app.UserId, order.Id, [(flour, 4m, 2.00m, order.Items.Single().Id)], null)).Success);

        var reports = app.Get<IReportService>();
        var today = new DateTimeOffset(DateTime.Today);
        var orders = await reports.PurchasesPeriodAsync(today, today);
        Assert.Equal((20m, PurchaseOrderStatus.PartiallyReceived, "Moinho Sul"), orders.Select(o => (o.Total, o.Status, o.Supplier!.RazaoSocial)).Single());
        Assert.Equal(4m, orders.Single().Items.Single().QuantityReceived);
        var receipts = await reports.ReceiptsPeriodAsync(today, today);
        // The receipt totals 4 x 2,00 = 8.
        Assert.Equal((8m, 4m), receipts.Select(r => (r.TotalAmount, r.Items.Single().Quantity)).Single());
        Assert.Empty(await reports.PurchasesPeriodAsync(today.AddDays(-7), today.AddDays(-1)));
        Assert.Empty(await reports.ReceiptsPeriodAsync(today.AddDays(1), today.AddDays(2)));

        var position = await reports.StockPositionAsync();
        // Stock position is sorted by description: Farinha holds 10 + 4 = 14, and Acucar, never
        // received, holds 0.
        Assert.Equal(new[] { ("Acucar", 0m), ("Farinha", 14m) }, position.Select(p => (p.Description, p.StockQuantity)));
        Assert.All(position, p => Assert.Equal("Padaria", p.Category!.Name));
    }

    /// <summary>
    /// Takes the price before the quantity, as the calls above pass them.
    /// </summary>
    private static CartLine Line(int productId, decimal price, decimal quantity) =>
        new() { ProductId = productId, UnitPrice = price, Quantity = quantity };

    /// <summary>
    /// Checks out one sale with a single payment, failing the test with the service's message if
    /// the sale is refused.
    /// </summary>
    private static async Task SellAsync(TestApp app, int cashId, IReadOnlyList<CartLine> items, PaymentLine payment)
    {
        var result = await SellingData.CheckoutAsync(app, cashId, items, [payment]);
        Assert.True(result.Success, result.Message);
    }
}
