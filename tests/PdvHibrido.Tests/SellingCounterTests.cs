/*
 * Drives the sales counter through its services over a database. It covers cash register opening,
 * withdrawals, supplies and closing; checkout with change, split payments and on-account credit;
 * finding sales; item returns and full cancellations; and comandas from opening through merge,
 * import and cancel. Most facts start from StartSellingAsync, which gives one product with 10 in
 * stock and a register opened with 100, so the expected drawer balances and stock levels are
 * worked out by hand from those figures. Stock is read back through IProductService and money
 * through the register report or summary. Receivables and cash movements are read straight from
 * the DbContext.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Stock;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Tests;

/// <summary>The counter: cash register, checkout, returns and cancellations, comandas.</summary>
public class SellingCounterTests
{
    /// <summary>
    /// Builds an app with a category, product code "1" at the given price with the default stock of
    /// 10, and a register opened with 100; the caller owns the returned app and disposes it with
    /// await using.
    /// </summary>
    private static async Task<(TestApp App, Product Product, int CashId)> StartSellingAsync(decimal price = 4.50m)
    {
        var app = await TestApp.StartAsync();
        var product = await SellingData.ProductAsync(app, await SellingData.CategoryAsync(app), "1", "Sonho", price);
        return (app, product, await SellingData.OpenCashAsync(app));
    }

    /// <summary>
    /// Re-reads the product so the check sees the stored stock, not the copy held by the test.
    /// </summary>
    private static async Task<decimal> StockAsync(TestApp app, int productId) =>
        (await app.Get<IProductService>().GetAsync(productId))!.StockQuantity;

    [Fact]
    public async Task Cash_register_opens_once_takes_withdrawal_and_supply_reports_and_closes_with_difference()
    {
        await using var app = await TestApp.StartAsync();
        var cash = app.Get<ICashRegisterService>();
        var cashId = await SellingData.OpenCashAsync(app, 100m);
        // A second opening by the same user while one is open is refused.
        Assert.False((await cash.OpenAsync(app.UserId, 50m, "")).Success);
        Assert.Equal(cashId, (await cash.GetOpenForUserAsync(app.UserId))!.Id);

        Assert.True((await cash.WithdrawAsync(cashId, app.UserId, 30m, "Deposito no banco")).Success);
        Assert.True((await cash.SupplyAsync(cashId, app.UserId, 20m, "Troco")).Success);

        var report = await cash.GetReportAsync(cashId);
        // Expected balance is 100 opening − 30 withdrawn + 20 supplied = 90.
        Assert.Equal((100m, 30m, 20m, 90m), (report!.Opening, report.Withdrawals, report.Supplies, report.ExpectedBalance));
        // Movements are listed in the order made, each labeled by kind.
        Assert.Equal(["Abertura", "Sangria", "Suprimento"], report.Movements.Select(x => x.Kind));

        // Counted 85 against the expected 90.
        Assert.True((await cash.CloseAsync(cashId, app.UserId, 85m, "Conferido")).Success);
        var closed = (await cash.ListAsync()).Single();
        // Difference is reported minus system: 85 − 90 = −5.
        Assert.Equal((CashRegisterStatus.Closed, 85m, 90m, -5m),
            (closed.Status, closed.ClosingAmountReported, closed.ClosingAmountSystem, closed.Difference));
        // Once closed, the user has no open register.
        Assert.Null(await cash.GetOpenForUserAsync(app.UserId));
    }

    [Fact]
    public async Task Cash_sale_gives_change_and_takes_the_stock_down()
    {
        var (app, product, cashId) = await StartSellingAsync(4.50m);
        await using var _ = app;
        var cart = new[] { await SellingData.LineAsync(app, product, 2m) };

        // Two units at 4.50 cost 9; paying 20 in cash leaves 11 change.
        var result = await SellingData.CheckoutAsync(app, cashId, cart, [await SellingData.PayAsync(app, "Dinheiro", 20m)]);

        Assert.True(result.Success, result.Message);
        var sale = await app.Get<ISaleService>().GetAsync(((Sale)result.Data!).Id);
        Assert.Equal((9m, 20m, 11m, SaleStatus.Finalized), (sale!.TotalAmount, sale.PaymentTotal, sale.ChangeAmount, sale.Status));
        // Stock falls from 10 to 8.
        Assert.Equal(8m, await StockAsync(app, product.Id));
        var summary = await app.Get<ICashRegisterService>().GetSummaryAsync(cashId);
        // The drawer holds 100 + 20 received − 11 change = 109, with one sale counted.
        Assert.Equal((1, 109m), (summary!.SalesCount, summary.ExpectedBalance));
    }

    [Fact]
    public async Task Split_payment_records_each_method()
    {
        var (app, product, cashId) = await StartSellingAsync(10m);
        await using var _ = app;
        var cart = new[] { await SellingData.LineAsync(app, product, 3m) };

        // Three units at 10 make 30, covered exactly by 25 in PIX plus 5 in cash.
        var result = await SellingData.CheckoutAsync(app, cashId, cart,
            [await SellingData.PayAsync(app, "PIX", 25m), await SellingData.PayAsync(app, "Dinheiro", 5m)]);

        Assert.True(result.Success, result.Message);
        var sale = await app.Get<ISaleService>().GetAsync(((Sale)result.Data!).Id);
        // Ordering by Id gives the payments in the order entered, each with its own method.
        Assert.Equal([(PaymentMethod.Pix, 25m), (PaymentMethod.Cash, 5m)],
            sale!.Payments.OrderBy(x => x.Id).Select(x => (x.Method, x.Amount)));
        Assert.Equal(0m, sale.ChangeAmount);
    }

    [Fact]
    public async Task On_account_sale_creates_the_receivable_and_one_past_the_credit_limit_is_refused()
    {
        var (app, product, cashId) = await StartSellingAsync(10m);
        await using var _ = app;
        var customers = app.Get<ICustomerService>();
        // Limit 50, with a 15-day term for on-account sales.
        Assert.True((await customers.CreateAsync(new CustomerInput { Nome = "Joao Fiado", LimiteCredito = 50m, PaymentTermDays = 15 })).Success);
        var customer = (await customers.ListAsync("Joao")).Single();
        var cart = new[] { await SellingData.LineAsync(app, product, 3m) };

        // The first on-account sale of 30 fits within the limit of 50.
        var first = await SellingData.CheckoutAsync(app, cashId, cart, [await SellingData.PayAsync(app, "Fiado", 30m)], customer.Id);
        Assert.True(first.Success, first.Message);
        // The same 30 again would make 60 open, past the limit, so it is refused.
        var refused = await SellingData.CheckoutAsync(app, cashId, cart, [await SellingData.PayAsync(app, "Fiado", 30m)], customer.Id);
        Assert.False(refused.Success);
        Assert.Contains("Limite de credito", refused.Message);

        await using var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        // Single works because the refused sale created no receivable.
        var receivable = await db.Receivables.SingleAsync();
        Assert.Equal((customer.Id, ((Sale)first.Data!).Id, 30m, FinancialAccountStatus.Pending),
            (receivable.CustomerId, receivable.SaleId, receivable.OpenAmount, receivable.Status));
        // Due date is today plus the customer's 15 payment-term days; only the date part is
        // compared.
        Assert.Equal(DateTime.Today.AddDays(15), receivable.DueDate.Date);
        // 50 limit − 30 open = 20 available.
        Assert.Equal(20m, (await customers.GetCreditStatusAsync(customer.Id)).Available);
    }

    [Fact]
    public async Task Sale_is_found_by_its_number_and_listed()
    {
        var (app, product, cashId) = await StartSellingAsync();
        await using var _ = app;
        var sale = await SellingData.CashSaleAsync(app, cashId, product, 1m);
        var sales = app.Get<ISaleService>();

        // Lookup by number ignores case.
        Assert.Equal(sale.Id, (await sales.FindByNumberAsync(sale.SaleNumber.ToLowerInvariant()))!.Id);
        // The last four characters of the number are enough to find the sale.
        Assert.Equal(sale.Id, (await sales.FindByNumberAsync(sale.SaleNumber[^4..]))!.Id);
        Assert.Equal(sale.Id, (await sales.ListAsync(null, null, app.UserId, 1)).Single().Id);
        // A list for the last hour holds only this sale.
        Assert.Single(await sales.ListAsync(DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now));
    }

    [Fact]
    public async Task Returned_items_go_back_to_stock_and_the_cash_refund_leaves_the_drawer()
    {
        var (app, product, cashId) = await StartSellingAsync(4.50m);
        await using var _ = app;
        // Three units at 4.50 = 13.50 paid in cash; stock falls to 7.
        var sale = await SellingData.CashSaleAsync(app, cashId, product, 3m);
        // The first return-kind stock reason is used for the return.
        var reason = (await app.Get<IStockService>().ListReasonsAsync(StockReasonKind.Return)).First();
        var sales = app.Get<ISaleService>();

        var result = await sales.ReturnAsync(new SaleReturnRequest
        {
            SaleId = sale.Id, UserId = app.UserId, ReasonId = reason.Id, CashRegisterId = cashId,
            Items = [new SaleReturnLine { SaleItemId = sale.Items.Single().Id, Quantity = 1m }],
        });

        Assert.True(result.Success, result.Message);
        // One unit of 4.50 is refunded in cash from the register.
        Assert.Equal(4.50m, ((SaleRefundResult)result.Data!).CashFromRegister);
        // The returned unit goes back into stock: 7 + 1 = 8.
        Assert.Equal(8m, await StockAsync(app, product.Id));
        // Returned quantities are kept per sale item id.
        Assert.Equal(1m, (await sales.GetReturnInfoAsync(sale.Id))!.Returned[sale.Items.Single().Id]);
        var report = await app.Get<ICashRegisterService>().GetReportAsync(cashId);
        // The refund is its own figure, not a withdrawal; expected balance is 100 + 13.50 − 4.50 =
        // 109.
        Assert.Equal((4.50m, 0m, 100m + 13.50m - 4.50m), (report!.CashRefunds, report.Withdrawals, report.ExpectedBalance));
    }

    [Fact]
    public async Task Returned_item_of_an_on_account_sale_abates_its_receivable_and_the_rest_stays_open()
    {
        var (app, product, cashId) = await StartSellingAsync(10m);
        await using var _ = app;
        var customers = app.Get<ICustomerService>();
        Assert.True((await customers.CreateAsync(new CustomerInput { Nome = "Joao Fiado", LimiteCredito = 50m })).Success);
        var customer = (await customers.ListAsync("Joao")).Single();
        var cart = new[] { await SellingData.LineAsync(app, product, 3m) };
        // Three units at 10 bought on account make a receivable of 30.
        var sale = (Sale)(await SellingData.CheckoutAsync(app, cashId, cart, [await SellingData.PayAsync(app, "Fiado", 30m)], customer.Id)).Data!;
        var reason = (await app.Get<IStockService>().ListReasonsAsync(StockReasonKind.Return)).First();

        var result = await app.Get<ISaleService>().ReturnAsync(new SaleReturnRequest
        {
            SaleId = sale.Id, UserId = app.UserId, ReasonId = reason.Id, CashRegisterId = cashId,
            Items = [new SaleReturnLine { SaleItemId = sale.Items.Single().Id, Quantity = 1m }],
        });

        Assert.True(result.Success, result.Message);
        // The returned unit, worth 10, is taken off the open receivable instead of being paid out
        // in cash.
        Assert.Equal(10m, ((SaleRefundResult)result.Data!).FiadoAbated);
        var credit = await customers.GetCreditStatusAsync(customer.Id);
        // 30 − 10 leaves 20 open on the same single receivable.
        Assert.Equal((20m, 1), (credit.OpenAmount, credit.OpenCount));
        // 20 still open + 40 new goes past the limit of 50.
        var refused = await SellingData.CheckoutAsync(app, cashId, [await SellingData.LineAsync(app, product, 4m)], [await SellingData.PayAsync(app, "Fiado", 40m)], customer.Id);
        Assert.Contains("Limite de credito", refused.Message);
    }

    [Fact]
    public async Task Cancelled_sale_puts_stock_back_and_leaves_the_drawer()
    {
        var (app, product, cashId) = await StartSellingAsync(4.50m);
        await using var _ = app;
        var sale = await SellingData.CashSaleAsync(app, cashId, product, 2m);
        var sales = app.Get<ISaleService>();
        // A finalized sale with nothing returned yet can still be cancelled.
        Assert.True((await sales.GetReturnInfoAsync(sale.Id))!.CanCancel);

        var result = await sales.CancelAsync(new SaleCancelRequest { SaleId = sale.Id, UserId = app.UserId, Reason = "Erro de caixa" });

        Assert.True(result.Success, result.Message);
        // The whole 9 in cash leaves the register.
        Assert.Equal(9m, ((SaleRefundResult)result.Data!).CashFromRegister);
        // Both units go back, so stock returns to 10.
        Assert.Equal(10m, await StockAsync(app, product.Id));
        var stored = await sales.GetAsync(sale.Id);
        Assert.Equal((SaleStatus.Cancelled, "Erro de caixa"), (stored!.Status, stored.CancelReason));
        var report = await app.Get<ICashRegisterService>().GetReportAsync(cashId);
        // The cancelled sale no longer counts as a sale, and the drawer is back to the opening
        // 100.
        Assert.Equal((0, 1, 100m), (report!.SalesCount, report.CancelledCount, report.ExpectedBalance));
        await using var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        // The test expects exactly one cash movement referencing the sale, with its description
        // ending in "(cancelada)".
        Assert.EndsWith("(cancelada)", (await db.CashMovements.SingleAsync(x => x.ReferenceId == sale.Id)).Description);
    }

    [Fact]
    public async Task Numbered_and_named_comandas_are_opened()
    {
        await using var app = await TestApp.StartAsync();
        var comandas = app.Get<IComandaService>();

        // A numbered ticket opened without a number receives the next one.
        var numbered = await comandas.OpenAsync(new OpenComandaRequest { Kind = ComandaKind.NumberedTicket, Label = "", Notes = "", OpenedByUserId = app.UserId });
        var named = await comandas.OpenAsync(new OpenComandaRequest { DisplayNumber = "12", Kind = ComandaKind.NamedTab, Label = "Joao", Notes = "", OpenedByUserId = app.UserId });
        Assert.True(numbered.Success && named.Success, numbered.Message + named.Message);
        // 012 is refused because the named tab already holds 12, stored padded as 012.
        Assert.False((await comandas.OpenAsync(new OpenComandaRequest { DisplayNumber = "012", Kind = ComandaKind.NumberedTicket, OpenedByUserId = app.UserId })).Success);

        // Automatic numbers are padded to three digits, 001 here.
        Assert.Equal("001", ((Comanda)numbered.Data!).DisplayNumber);
        var found = await comandas.FindOpenByNumberAsync("12");
        // Searching "12" without the leading zero still finds the tab stored as "012".
        Assert.Equal(("012", ComandaKind.NamedTab, "Joao"), (found!.DisplayNumber, found.Kind, found.Label));
        // Both comandas stay open.
        Assert.Equal(2, (await comandas.ListOpenAsync()).Count);
    }

    /// <summary>
    /// Opens a numbered ticket with the given number and returns its id.
    /// </summary>
    private static async Task<int> OpenComandaAsync(TestApp app, string number)
    {
        var result = await app.Get<IComandaService>().OpenAsync(new OpenComandaRequest { DisplayNumber = number, Kind = ComandaKind.NumberedTicket, OpenedByUserId = app.UserId });
        Assert.True(result.Success, result.Message);
        return ((Comanda)result.Data!).Id;
    }

    [Fact]
    public async Task Comanda_items_are_added_requantified_and_voided()
    {
        var (app, sonho, _) = await StartSellingAsync(4.50m);
        await using var _ = app;
        // A second product, code "2" at 3.00, in the same category.
        var cafe = await SellingData.ProductAsync(app, sonho.CategoryId, "2", "Cafe", 3m);
        var comandas = app.Get<IComandaService>();
        var id = await OpenComandaAsync(app, "5");

        Assert.True((await comandas.AddItemAsync(id, sonho.Id, 1m, app.UserId)).Success);
        // Adding the same product again raises the quantity of its line rather than adding a
        // second line, as the check on items[0] shows.
        Assert.True((await comandas.AddItemAsync(id, sonho.Id, 1m, app.UserId)).Success);
        Assert.True((await comandas.AddItemAsync(id, cafe.Id, 1m, app.UserId)).Success);
        // Ordered by Id, the first line is the product added first and the second is the other
        // product.
        var items = (await comandas.GetAsync(id))!.Items.OrderBy(x => x.Id).ToList();
        Assert.Equal(2m, items[0].Quantity);
        Assert.True((await comandas.SetItemQuantityAsync(items[0].Id, 3m, app.UserId)).Success);
        // The second line is voided rather than removed, and it keeps a VoidedAt time.
        Assert.True((await comandas.VoidItemAsync(items[1].Id, app.UserId)).Success);

        var stored = await comandas.GetAsync(id);
        // Only the live line counts: 3 × 4.50 = 13.50.
        Assert.Equal((3m, 13.50m), (stored!.Items.Single(x => x.VoidedAt == null).Quantity, stored.Total));
        Assert.NotNull(stored.Items.Single(x => x.ProductId == cafe.Id).VoidedAt);
    }

    [Fact]
    public async Task Merged_comanda_moves_its_items_into_the_target()
    {
        var (app, product, _) = await StartSellingAsync(4.50m);
        await using var _ = app;
        var comandas = app.Get<IComandaService>();
        var source = await OpenComandaAsync(app, "1");
        var target = await OpenComandaAsync(app, "2");
        // The source gets 2 units and the target 1 unit of the same product.
        await comandas.AddItemAsync(source, product.Id, 2m, app.UserId);
        await comandas.AddItemAsync(target, product.Id, 1m, app.UserId);

        Assert.True((await comandas.MergeAsync(source, target, app.UserId)).Success);

        var merged = await comandas.GetAsync(source);
        // The source is kept, marked Merged and pointing at the target.
        Assert.Equal((ComandaStatus.Merged, target), (merged!.Status, merged.MergedIntoComandaId));
        // The moved units join the target's line for the same product: 2 + 1 = 3 on one active
        // line.
        Assert.Equal(3m, (await comandas.GetAsync(target))!.Items.Single(x => x.VoidedAt == null).Quantity);
        // Only the target is still open.
        Assert.Single(await comandas.ListOpenAsync());
    }

    [Fact]
    public async Task Comanda_imported_into_the_cart_and_paid_closes()
    {
        var (app, product, cashId) = await StartSellingAsync(4.50m);
        await using var _ = app;
        var comandas = app.Get<IComandaService>();
        var id = await OpenComandaAsync(app, "7");
        // Two units at 4.50 are put on the comanda.
        await comandas.AddItemAsync(id, product.Id, 2m, app.UserId);

        // ComandaImportForm: BuildCartAsync, then PosView pays the lines with the comanda linked.
        var cart = await comandas.BuildCartAsync(id);
        // Passing comandaId links the sale to the comanda: 9 is due and 10 is paid.
        var result = await SellingData.CheckoutAsync(app, cashId, cart, [await SellingData.PayAsync(app, "Dinheiro", 10m)], comandaId: id);

        Assert.True(result.Success, result.Message);
        var sale = (Sale)result.Data!;
        var closed = await comandas.GetAsync(id);
        // Payment closes the comanda and records the sale on it.
        Assert.Equal((ComandaStatus.Closed, (int?)sale.Id), (closed!.Status, closed.SaleId));
        // 10 − 9 = 1 change, and the sale points back at the comanda.
        Assert.Equal((9m, 1m, (int?)id), (sale.TotalAmount, sale.ChangeAmount, sale.ComandaId));
        // Stock falls by 2 in total, from 10 to 8, so the units are taken out only once across
        // adding and paying.
        Assert.Equal(8m, await StockAsync(app, product.Id));
        // A closed comanda is no longer found by its number.
        Assert.Null(await comandas.FindOpenByNumberAsync("7"));
    }

    [Fact]
    public async Task Cancelled_comanda_voids_its_items()
    {
        var (app, product, _) = await StartSellingAsync();
        await using var _ = app;
        var comandas = app.Get<IComandaService>();
        var id = await OpenComandaAsync(app, "3");
        await comandas.AddItemAsync(id, product.Id, 1m, app.UserId);

        Assert.True((await comandas.CancelAsync(id, app.UserId)).Success);

        var cancelled = await comandas.GetAsync(id);
        // The cancelling user is recorded as the one who closed it.
        Assert.Equal((ComandaStatus.Cancelled, (int?)app.UserId), (cancelled!.Status, cancelled.ClosedByUserId));
        // Its items are voided, so building a cart from it gives nothing.
        Assert.Empty(await comandas.BuildCartAsync(id));
        // No comanda stays open.
        Assert.Empty(await comandas.ListOpenAsync());
    }
}
