/*
 * Drives the purchasing and finance services end to end, each test on a fresh TestApp, the way the
 * back-office screens call them. Each test seeds suppliers, products or customers through
 * BackOfficeData, calls IPurchaseService or IFinanceService, and reads the results back through
 * the same services. The purchase tests follow an order through creation, cancellation, and
 * partial or full receipt, checking numbering, totals, stock and cost. The finance tests cover
 * payables and receivables through partial settlement, cancellation, reversal into a cash
 * register, splitting, customer receipts spread over several bills, and dashboard totals. Expected
 * numbers and due dates are built from DateTime.Now and DateTime.Today.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Settings;
using PdvHibrido.Core.Stock;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Tests;

/// <summary>Compras e financeiro como as telas de compras, contas a pagar e a receber os chamam.</summary>
public class BackOfficePurchaseFinanceTests
{
    [Fact]
    public async Task Purchase_order_is_created_then_cancelled()
    {
        await using var app = await TestApp.StartAsync();
        var purchases = app.Get<IPurchaseService>();
        var supplier = await BackOfficeData.SupplierAsync(app);
        var flour = await BackOfficeData.ProductAsync(app, "Farinha", stock: 0m, cost: 4m);
        var sugar = await BackOfficeData.ProductAsync(app, "Acucar", stock: 0m, cost: 3m);

        // Each tuple is (product, quantity, unit cost), so the subtotals are 10 x 4,00 = 40 and 5
        // x 3,00 = 15, making a 55 order total. The notes are sent padded with spaces and must
        // come back trimmed.
        var created = await purchases.CreateOrderAsync(supplier, app.UserId, [(flour, 10m, 4.00m), (sugar, 5m, 3.00m)], " urgente ");
        Assert.True(created.Success, created.Message);
        // Data is untyped, so the created entity is cast to read its Id.
        var id = ((PurchaseOrder)created.Data!).Id;

        var order = (await purchases.GetOrderAsync(id))!;
        // Order numbers are PC, then today's date, then a four-digit sequence; this is the first
        // order in a fresh database, hence 0001.
        Assert.Equal($"PC{DateTime.Now:yyyyMMdd}-0001", order.Number);
        Assert.Equal(PurchaseOrderStatus.Open, order.Status);
        Assert.Equal(55.00m, order.Total);
        Assert.Equal("urgente", order.Notes);
        Assert.Equal("Moinho Sul", order.Supplier!.RazaoSocial);
        // Items are sorted by Id so the subtotals compare in the order the lines were sent.
        Assert.Equal(new[] { 40.00m, 15.00m }, order.Items.OrderBy(i => i.Id).Select(i => i.Subtotal));

        Assert.True((await purchases.CancelOrderAsync(id)).Success);
        Assert.Equal(PurchaseOrderStatus.Cancelled, Assert.Single(await purchases.ListOrdersAsync()).Status);
        // A receipt against a cancelled order is refused, even when it points at one of that
        // order's items.
        Assert.False((await purchases.CreateReceiptAsync(supplier, app.UserId, id, [(flour, 1m, 4m, order.Items.First().Id)], null)).Success);
    }

    [Fact]
    public async Task Order_received_partly_then_fully_updates_status_stock_and_weighted_cost()
    {
        await using var app = await TestApp.StartAsync();
        var purchases = app.Get<IPurchaseService>();
        // The cost figures below only hold if weighted average is the default cost mode.
        Assert.Equal(CostUpdateMode.WeightedAverage, (await app.Get<ISystemParametersService>().GetAsync()).CostUpdateMode);
        var supplier = await BackOfficeData.SupplierAsync(app);
        var flour = await BackOfficeData.ProductAsync(app, "Farinha", stock: 10m, cost: 2m);
        // Flour starts with 10 in stock at 2,00; 20 are ordered at 3,00 and received in two
        // halves.
        var order = (PurchaseOrder)(await purchases.CreateOrderAsync(supplier, app.UserId, [(flour, 20m, 3.00m)], null)).Data!;
        var itemId = order.Items.Single().Id;

        var first = await purchases.CreateReceiptAsync(supplier, app.UserId, order.Id, [(flour, 10m, 3.00m, itemId)], "NF 1");
        Assert.True(first.Success, first.Message);
        // Receiving 10 of the 20 ordered leaves the order PartiallyReceived.
        Assert.Equal(PurchaseOrderStatus.PartiallyReceived, (await purchases.GetOrderAsync(order.Id))!.Status);
        var product = (await app.Get<IProductService>().GetAsync(flour))!;
        Assert.Equal((20m, 2.50m), (product.StockQuantity, product.CostPrice)); // (10 x 2 + 10 x 3) / 20

        // The pending quantity (10) is read back rather than hardcoded, so the second receipt
        // closes exactly what remains and the order becomes Finalized.
        var pending = (await purchases.GetOrderAsync(order.Id))!.Items.Single().QuantityPending;
        Assert.True((await purchases.CreateReceiptAsync(supplier, app.UserId, order.Id, [(flour, pending, 3.00m, itemId)], "NF 2")).Success);
        var received = (await purchases.GetOrderAsync(order.Id))!;
        Assert.Equal(PurchaseOrderStatus.Finalized, received.Status);
        Assert.Equal(20m, received.Items.Single().QuantityReceived);
        product = (await app.Get<IProductService>().GetAsync(flour))!;
        Assert.Equal((30m, 2.67m), (product.StockQuantity, product.CostPrice)); // (20 x 2,50 + 10 x 3) / 30

        var receipts = await purchases.ListReceiptsAsync();
        Assert.Equal(2, receipts.Count);
        Assert.All(receipts, r => Assert.Equal(order.Id, r.PurchaseOrder!.Id));
        // receipts[0] is the newer receipt: its PreviousCost of 2,50 is the cost the first receipt
        // left behind.
        var last = (await purchases.GetReceiptAsync(receipts[0].Id))!;
        Assert.Equal((2.50m, 2.67m, 30.00m), (last.Items.Single().PreviousCost, last.Items.Single().NewCost, last.TotalAmount));
        // Purchase entries come newest first, so the stock after each entry reads 30, then 20.
        var moves = await app.Get<IStockService>().ListAsync(new StockMovementFilter { ProductId = flour, Type = StockMovementType.PurchaseEntry });
        Assert.Equal(new[] { 30m, 20m }, moves.Select(m => m.CurrentStock));
    }

    [Fact]
    public async Task Receipt_without_order_converts_packages_and_replaces_cost()
    {
        await using var app = await TestApp.StartAsync();
        var purchases = app.Get<IPurchaseService>();
        // LastEntry replaces the product cost with the receipt's unit cost instead of averaging.
        await app.Get<ISystemParametersService>().SaveAsync(new SystemParametersInput { CostUpdateMode = CostUpdateMode.LastEntry });
        var supplier = await BackOfficeData.SupplierAsync(app);
        var milk = await BackOfficeData.ProductAsync(app, "Leite", stock: 6m, cost: 4m, purchaseUnit: ProductUnitType.CX, unitsPerPackage: 12m);

        // This receipt has no order and no order item. It brings 2 boxes at 30,00 each for a
        // product bought in boxes of 12 units.
        var result = await purchases.CreateReceiptAsync(supplier, app.UserId, null, [(milk, 2m, 30.00m, null)], null);

        Assert.True(result.Success, result.Message);
        var receipt = (await purchases.GetReceiptAsync(((GoodsReceipt)result.Data!).Id))!;
        Assert.Null(receipt.PurchaseOrderId);
        Assert.Equal($"EM{DateTime.Now:yyyyMMdd}-0001", receipt.Number);
        // 2 boxes x 12 = 24 units, 30,00 / 12 = 2,50 per unit, and 2 x 30,00 = 60,00 in total.
        Assert.Equal((24m, 2.5m, 60.00m), (receipt.Items.Single().Quantity, receipt.Items.Single().UnitCost, receipt.TotalAmount));
        // Stock goes from 6 to 6 + 24 = 30.
        var product = (await app.Get<IProductService>().GetAsync(milk))!;
        Assert.Equal((30m, 2.50m), (product.StockQuantity, product.CostPrice)); // LastEntry: custo da entrada
        var move = Assert.Single(await app.Get<IStockService>().ListAsync(new StockMovementFilter { ProductId = milk }));
        // The single movement's observation records both the package count and the converted unit
        // count.
        Assert.Equal($"Entrada {receipt.Number} (2 CX = 24 UN)", move.Observation);
    }

    [Fact]
    public async Task Payable_is_settled_partly_then_fully_and_another_is_cancelled()
    {
        await using var app = await TestApp.StartAsync();
        var finance = app.Get<IFinanceService>();
        var supplier = await BackOfficeData.SupplierAsync(app);
        var payable = (Payable)(await finance.CreatePayableAsync(supplier, "Farinha", new DateTimeOffset(DateTime.Today.AddDays(10)), 100m, null, null)).Data!;
        var other = (Payable)(await finance.CreatePayableAsync(supplier, "Gas", new DateTimeOffset(DateTime.Today.AddDays(5)), 50m, null, "botijao")).Data!;
        // Payable numbers are CP, the date and a three-digit sequence; the second payable created
        // gets 002.
        Assert.Equal($"CP{DateTime.Now:yyyyMMdd}-002", other.Number);

        // Paying 40 of 100 leaves 60 open and the status Partial.
        Assert.True((await finance.SettlePayableAsync(payable.Id, 40m, PaymentMethod.Pix, app.UserId, "1a parte")).Success);
        var partial = (await finance.GetPayableDetailAsync(payable.Id))!;
        Assert.Equal((FinancialAccountStatus.Partial, 60m), (partial.Status, partial.OpenAmount));
        // 70 is more than the 60 still open, so it is refused.
        Assert.False((await finance.SettlePayableAsync(payable.Id, 70m, PaymentMethod.Pix, app.UserId, null)).Success);
        Assert.True((await finance.SettlePayableAsync(payable.Id, 60m, PaymentMethod.Cash, app.UserId, null)).Success);
        var paid = (await finance.GetPayableDetailAsync(payable.Id))!;
        Assert.Equal((FinancialAccountStatus.Paid, 0m), (paid.Status, paid.OpenAmount));
        Assert.Equal(new[] { 40m, 60m }, paid.Settlements.OrderBy(s => s.Id).Select(s => s.Amount));
        Assert.All(paid.Settlements, s => Assert.Equal(SettlementType.Payable, s.Type));
        // A paid payable cannot be cancelled.
        Assert.False((await finance.CancelPayableAsync(payable.Id)).Success);

        Assert.True((await finance.CancelPayableAsync(other.Id)).Success);
        var cancelled = (await finance.GetPayableDetailAsync(other.Id))!;
        Assert.Equal((FinancialAccountStatus.Cancelled, 0m), (cancelled.Status, cancelled.OpenAmount));
        // Cancellation appends a line to the existing notes rather than replacing them.
        Assert.StartsWith("botijao\n", cancelled.Notes);
        Assert.Contains(" cancelada", cancelled.Notes);
        Assert.Single(await finance.ListPayablesAsync(openOnly: false), p => p.Status == FinancialAccountStatus.Cancelled);
        // With one payable paid and the other cancelled, none is left open.
        Assert.Empty(await finance.ListPayablesAsync(openOnly: true));
    }

    [Fact]
    public async Task Receivable_settled_into_open_cash_then_reversed()
    {
        await using var app = await TestApp.StartAsync();
        var finance = app.Get<IFinanceService>();
        var cash = app.Get<ICashRegisterService>();
        var customer = await BackOfficeData.CustomerAsync(app, "Maria");
        var cashId = await SellingData.OpenCashAsync(app);
        var receivable = (Receivable)(await finance.CreateReceivableAsync(customer, "Encomenda bolo", new DateTimeOffset(DateTime.Today.AddDays(7)), 80m, null, null)).Data!;

        // Passing cashId also posts the settlement into the open register, which the message below
        // confirms.
        var settled = await finance.SettleReceivableAsync(receivable.Id, 80m, PaymentMethod.Cash, app.UserId, null, cashId);
        Assert.True(settled.Success, settled.Message);
        Assert.Equal("Baixa registrada e lancada no caixa.", settled.Message);
        var paid = (await finance.GetReceivableDetailAsync(receivable.Id))!;
        Assert.Equal((FinancialAccountStatus.Paid, 0m), (paid.Status, paid.OpenAmount));
        Assert.Equal(80m, (await cash.GetSummaryAsync(cashId)).ReceivableReceipts);

        var reversed = await finance.ReverseReceivableSettlementAsync(paid.Settlements.Single().Id, "conta errada", app.UserId, cashId);
        Assert.True(reversed.Success, reversed.Message);
        var reopened = (await finance.GetReceivableDetailAsync(receivable.Id))!;
        Assert.Equal((FinancialAccountStatus.Pending, 80m), (reopened.Status, reopened.OpenAmount));
        // A reversal adds a negative mirror settlement instead of removing the original. That is
        // why the account holds two settlements and goes back to Pending with 80 open.
        var mirror = reopened.Settlements.Single(s => s.Amount < 0);
        Assert.Equal(-80m, mirror.Amount);
        Assert.True(FinancialNotes.IsReversed(paid.Settlements.Single(), reopened.Settlements));
        var summary = await cash.GetSummaryAsync(cashId);
        // The 80 in and the 80 back out cancel each other, so ReceivableReceipts is 0 and the
        // expected balance of 100 contains nothing from this receivable.
        Assert.Equal((0m, 100m), (summary.ReceivableReceipts, summary.ExpectedBalance));
        // A settlement that has already been reversed cannot be reversed again.
        Assert.False((await finance.ReverseReceivableSettlementAsync(paid.Settlements.Single().Id, "de novo", app.UserId, null)).Success);
    }

    [Fact]
    public async Task Receivable_is_split_to_another_customer()
    {
        await using var app = await TestApp.StartAsync();
        var finance = app.Get<IFinanceService>();
        var maria = await BackOfficeData.CustomerAsync(app, "Maria");
        var joao = await BackOfficeData.CustomerAsync(app, "Joao");
        var source = (Receivable)(await finance.CreateReceivableAsync(maria, "Festa", new DateTimeOffset(DateTime.Today.AddDays(7)), 100m, null, null)).Data!;

        var result = await finance.SplitReceivableAsync(source.Id, joao, 30m, new DateTimeOffset(DateTime.Today.AddDays(15)), "metade do bolo");

        Assert.True(result.Success, result.Message);
        var left = (await finance.GetReceivableDetailAsync(source.Id))!;
        // The source keeps 100 - 30 = 70 as both its original and its open amount. The split
        // shrinks the account itself rather than recording a settlement.
        Assert.Equal((70m, 70m, FinancialAccountStatus.Pending), (left.OriginalAmount, left.OpenAmount, left.Status));
        Assert.Contains("Joao", left.Notes);
        var created = Assert.Single(await finance.ListReceivablesAsync(customerId: joao));
        Assert.Equal((30m, 30m, $"Festa (desdobrado de {source.Number})"), (created.OriginalAmount, created.OpenAmount, created.Description));
        Assert.Equal(DateTime.Today.AddDays(15), created.DueDate.Date);
    }

    [Fact]
    public async Task Receipt_from_customer_pays_oldest_bills_first()
    {
        await using var app = await TestApp.StartAsync();
        var finance = app.Get<IFinanceService>();
        var maria = await BackOfficeData.CustomerAsync(app, "Maria");
        // The bill due later is created first, so the payment order below must follow due date,
        // not creation order.
        var later = (Receivable)(await finance.CreateReceivableAsync(maria, "Encomenda 2", new DateTimeOffset(DateTime.Today.AddDays(10)), 40m, null, null)).Data!;
        var older = (Receivable)(await finance.CreateReceivableAsync(maria, "Encomenda 1", new DateTimeOffset(DateTime.Today.AddDays(5)), 50m, null, null)).Data!;

        // 70 is paid against 90 open: 50 clears the older bill and the remaining 20 goes to the
        // later one.
        var result = await finance.ReceiveFromCustomerAsync(new CustomerReceiptRequest { CustomerId = maria, Amount = 70m, Method = PaymentMethod.Pix, UserId = app.UserId });

        Assert.True(result.Success, result.Message);
        var receipt = (CustomerReceiptResult)result.Data!;
        // RemainingOpen is 90 - 70 = 20. No cash register was given, so EnteredCash is false.
        Assert.Equal((70m, 20m, false), (receipt.Amount, receipt.RemainingOpen, receipt.EnteredCash));
        Assert.Equal(new[] { older.Number, later.Number }, receipt.Lines.Select(l => l.Number));
        var accounts = await finance.ListReceivablesAsync(customerId: maria);
        Assert.Equal((FinancialAccountStatus.Paid, 0m), (accounts.Single(a => a.Id == older.Id).Status, accounts.Single(a => a.Id == older.Id).OpenAmount));
        Assert.Equal((FinancialAccountStatus.Partial, 20m), (accounts.Single(a => a.Id == later.Id).Status, accounts.Single(a => a.Id == later.Id).OpenAmount));
        Assert.Equal(20m, accounts.Single(a => a.Id == later.Id).Settlements.Single().Amount);
        // 21 is more than the 20 still open for this customer, so it is refused.
        Assert.False((await finance.ReceiveFromCustomerAsync(new CustomerReceiptRequest { CustomerId = maria, Amount = 21m, Method = PaymentMethod.Pix })).Success);
    }

    [Fact]
    public async Task Finance_dashboard_totals_count_overdue_bills()
    {
        await using var app = await TestApp.StartAsync();
        var finance = app.Get<IFinanceService>();
        var supplier = await BackOfficeData.SupplierAsync(app);
        var maria = await BackOfficeData.CustomerAsync(app, "Maria");
        // An account due yesterday counts as overdue.
        var yesterday = new DateTimeOffset(DateTime.Today.AddDays(-1));
        var overduePayable = (Payable)(await finance.CreatePayableAsync(supplier, "Luz", yesterday, 100m, null, null)).Data!;
        await finance.CreatePayableAsync(supplier, "Agua", new DateTimeOffset(DateTime.Today.AddDays(3)), 25m, null, null);
        await finance.CreateReceivableAsync(maria, "Fiado antigo", yesterday, 30m, null, null);
        var current = (Receivable)(await finance.CreateReceivableAsync(maria, "Encomenda", new DateTimeOffset(DateTime.Today.AddDays(1)), 60m, null, null)).Data!;
        await finance.SettlePayableAsync(overduePayable.Id, 40m, PaymentMethod.Pix, app.UserId, null);
        await finance.SettleReceivableAsync(current.Id, 10m, PaymentMethod.Pix, app.UserId, null);

        // Open payables are (100 - 40) + 25 = 85, of which 60 are overdue. Open receivables are 30
        // + (60 - 10) = 80, of which 30 are overdue. Settled this month are 40 paid and 10
        // received.
        var dash = await finance.GetDashboardAsync();

        Assert.Equal((85m, 60m), (dash.OpenPayables, dash.OverduePayables));
        Assert.Equal((80m, 30m), (dash.OpenReceivables, dash.OverdueReceivables));
        Assert.Equal((40m, 10m), (dash.SettledPayablesMonth, dash.SettledReceivablesMonth));
    }
}
