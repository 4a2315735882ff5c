/*
 * Exercises the core library's pure rules without any database: recovery codes tied to a machine
 * and a time window, stock levels and valuation, purchase-order pending value, recipe costing and
 * capacity, NFC-e payload building and 32-column receipt layout. Each fact builds plain entity
 * objects in memory, calls static helpers or builders and checks exact results. The expected
 * figures below are worked by hand from those inputs.
 */
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Production;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Recovery_code_from_support_message_unlocks_only_this_machine_and_window()
    {
        // A fixed UTC instant keeps the generated code and the 15- and 40-minute checks
        // repeatable.
        var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        var machine = PasswordRecoveryCodes.MachineCode("fingerprint-A");

        // The machine code is passed lowercased, so the support message must still accept it.
        Assert.True(PasswordRecoveryCodes.TrySupportMessage(new[] { "--LIBERACAO", machine.ToLowerInvariant() }, now, out var message));
        // The code is taken as the second non-empty line of the message, so this test depends on
        // that layout.
        var code = message.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1];

        // Typing the letter O where the code has a zero must still match, and 15 minutes later is
        // still inside the window.
        Assert.True(PasswordRecoveryCodes.Matches(machine, code.Replace('0', 'O'), now.AddMinutes(15)));
        // 40 minutes later is outside the window, so the same code is refused.
        Assert.False(PasswordRecoveryCodes.Matches(machine, code, now.AddMinutes(40)));
        // A code made for one machine code is refused for another.
        Assert.False(PasswordRecoveryCodes.Matches(PasswordRecoveryCodes.MachineCode("fingerprint-B"), code, now));
        // Arguments without the recovery flag produce no message.
        Assert.False(PasswordRecoveryCodes.TrySupportMessage(new[] { "--outro" }, now, out _));
    }

    [Fact]
    public void Stock_level_value_and_groups()
    {
        Assert.Equal(StockLevel.Negative, StockMath.Level(new Product { StockQuantity = -1 }));
        Assert.Equal(StockLevel.Zero, StockMath.Level(new Product { StockQuantity = 0, MinimumStock = 5 }));
        // A quantity equal to the minimum already counts as Low.
        Assert.Equal(StockLevel.Low, StockMath.Level(new Product { StockQuantity = 5, MinimumStock = 5 }));
        // With a minimum of zero, a positive quantity is Ok.
        Assert.Equal(StockLevel.Ok, StockMath.Level(new Product { StockQuantity = 1, MinimumStock = 0 }));
        // 3.5 × 2.999 = 10.4965, which Value returns rounded to 10.50.
        Assert.Equal(10.50m, StockMath.Value(new Product { StockQuantity = 3.5m, CostPrice = 2.999m }));
        Assert.Equal(StockMovementGroup.Loss, StockMath.Group(StockMovementType.InternalUse));
        // Converting to the stored label and back must give the same enum value.
        Assert.Equal(StockMovementType.Cancellation, StockMovementTypeLabels.FromStorage(StockMovementTypeLabels.ToStorage(StockMovementType.Cancellation)));
    }

    [Fact]
    public void Purchase_order_pending_value_and_cancel_rule()
    {
        var order = new PurchaseOrder
        {
            Status = PurchaseOrderStatus.PartiallyReceived,
            Items = { new PurchaseOrderItem { Quantity = 10, QuantityReceived = 4, UnitCost = 2.5m } }
        };
        // 10 ordered minus 4 received leaves 6; at 2.5 each that is 15. A partially received order
        // can no longer be cancelled.
        Assert.Equal(15m, PurchaseMath.PendingValue(order));
        Assert.False(PurchaseMath.CanCancel(order));

        order.Status = PurchaseOrderStatus.Finalized;
        // Once finalized, nothing is pending, even though the item still shows 6 not received.
        Assert.Equal(0m, PurchaseMath.PendingValue(order));
        // 2 packages of 12 units become 24 stock units.
        Assert.Equal(24m, new Product { UnitsPerPackage = 12 }.ToStockQuantity(2));
    }

    [Fact]
    public void Recipe_cost_capacity_and_needs()
    {
        var flour = new Product { CostPrice = 4m, StockQuantity = 10m, TracksStock = true };
        var salt = new Product { CostPrice = 1m, StockQuantity = 3m, TracksStock = true };
        var recipe = new Recipe
        {
            YieldQuantity = 20,
            Items =
            {
                new RecipeItem { Quantity = 2m, IngredientProduct = flour },
                new RecipeItem { Quantity = 1.5m, IngredientProduct = salt },
            }
        };

        // Cost is 2 × 4 + 1.5 × 1 = 9.50 for the whole yield of 20.
        Assert.Equal(9.50m, ProductionMath.RecipeCost(recipe));
        // 9.50 / 20 = 0.475 per unit.
        Assert.Equal(0.475m, ProductionMath.UnitCost(recipe));
        // Flour allows 10 / 2 = 5 batches and salt 3 / 1.5 = 2, so the scarcer ingredient limits
        // capacity to 2.
        Assert.Equal(2m, ProductionMath.Capacity(recipe));
        // 2 batches × yield 20 = 40 units.
        Assert.Equal(40m, ProductionMath.MaxProducible(recipe));
        // For 3 batches, each ingredient quantity is tripled to 6 and 4.5, in recipe order.
        Assert.Equal(new[] { 6m, 4.5m }, ProductionMath.Needs(recipe, 3m).Select(n => n.Needed));
    }

    [Fact]
    public void Nfce_payload_spreads_discount_and_checks_payments_against_total()
    {
        var company = new Company { Document = "12.345.678/0001-90", StateRegistration = "123", TaxRegime = TaxRegime.SimplesNacional };
        var product = new Product { Id = 1, Description = "Pao frances", Ncm = "19059090", Cfop = "5102", UnitType = ProductUnitType.KG };
        // Items total 30 with a 3 discount, so 27 is due; 30 in cash leaves 3 change, which
        // balances the payments against the total.
        var sale = new Sale
        {
            SaleNumber = "V1",
            SubtotalAmount = 30m,
            DiscountAmount = 3m,
            TotalAmount = 27m,
            ChangeAmount = 3m,
            Items =
            {
                new SaleItem { Id = 1, Product = product, ProductId = 1, Quantity = 1, UnitPrice = 10m, TotalAmount = 10m },
                new SaleItem { Id = 2, Product = product, ProductId = 1, Quantity = 2, UnitPrice = 10m, TotalAmount = 20m },
            },
            Payments = { new Payment { Id = 1, Method = PaymentMethod.Cash, Amount = 30m } }
        };

        var payload = NfcePayloadBuilder.Build(sale, company, FiscalEnvironment.Homologation, DateTimeOffset.Now);
        Assert.True(payload.IsValid, string.Join("; ", payload.Errors));
        // The sale-level discount must be spread over the item lines so that their discounts add
        // back up to exactly 3.
        var discounts = payload.Body!["items"]!.AsArray().Sum(i => (decimal)i!["valor_desconto"]!);
        Assert.Equal(3m, discounts);
        Assert.Equal(3m, (decimal)payload.Body["valor_troco"]!);

        // Without change, 30 paid against 27 no longer balances, so an error beginning with
        // "Pagamentos" is expected.
        sale.ChangeAmount = 0m;
        Assert.Contains(NfcePayloadBuilder.Build(sale, company, FiscalEnvironment.Homologation, DateTimeOffset.Now).Errors,
            e => e.StartsWith("Pagamentos"));
    }

    [Fact]
    public void Receipt_lines_fit_the_columns_and_align_totals_right()
    {
        var data = new ReceiptData
        {
            LegalName = "Padaria Teste",
            SaleNumber = "V000123",
            SoldAt = new DateTimeOffset(2026, 12, 14, 8, 30, 0, TimeSpan.Zero),
            Items = new[] { new ReceiptItem("001", "Pao de queijo recheado com requeijao cremoso", 3, "UN", 2.5m, 7.5m) },
            Subtotal = 7.5m,
            Total = 7.5m,
            Payments = new[] { new ReceiptPayment("Dinheiro", 10m) },
            Change = 2.5m,
        };
        // 58 mm paper at 32 columns, so every ordinary text line must fit in 32 characters.
        var settings = new ReceiptSettings { PaperWidthMm = 58, Columns = 32 };

        var lines = ReceiptBuilder.Build(data, settings);

        // Large lines and QR-code lines are left out of the width check.
        Assert.All(lines.Where(l => !l.Large && l.QrCode is null), l => Assert.True(l.Text.Length <= 32, l.Text));
        // The quantity line is found either by its "3 x" start or by its " x 2,50" unit price,
        // which is written with a decimal comma.
        var qtyLine = lines.First(l => l.Text.TrimStart().StartsWith("3 x") || l.Text.Contains(" x 2,50"));
        Assert.EndsWith("7,50", qtyLine.Text);
        // The line is padded to exactly 32 characters, so the total 7,50 ends at the right margin.
        Assert.Equal(32, qtyLine.Text.Length);
        // The receipt must carry the builder's not-fiscal notice text.
        Assert.Contains(lines, l => l.Text.Contains(ReceiptBuilder.NotFiscalNotice));
    }
}
