/*
 * Checks that the settings and administration services store their values and that the pricing
 * service applies them. The areas covered are company data, system parameters, price tables,
 * promotions, payment methods, receipt and shelf label settings, users, and the audit log. Every
 * test starts its own TestApp on a new temporary database, signed in as the seeded admin, so no
 * test sees another's data. SellingData builds the category and products that the pricing and
 * audit tests need.
 */
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.Tests;

public class SellingSettingsTests
{
    [Fact]
    public async Task Company_data_is_saved_and_read_back()
    {
        // Disposing at the end of the test disposes the provider, clears the SQLite pools and
        // deletes the temporary folder.
        await using var app = await TestApp.StartAsync();
        var company = app.Get<ICompanyService>();
        await company.SaveAsync(new Company
        {
            Id = 1, LegalName = "Padaria Trigo Bom Ltda", TradeName = "Trigo Bom", Document = "12345678000190",
            TaxRegime = TaxRegime.SimplesNacional, City = "Santos", State = "SP", Zip = "11010-000",
        });

        // GetAsync takes no id, so the check relies on it returning the record just saved.
        var stored = await company.GetAsync();
        Assert.Equal(("Padaria Trigo Bom Ltda", "Trigo Bom", "Santos", TaxRegime.SimplesNacional),
            (stored.LegalName, stored.TradeName, stored.City, stored.TaxRegime));
    }

    [Fact]
    public async Task System_parameters_are_saved_and_read_back()
    {
        await using var app = await TestApp.StartAsync();
        var parameters = app.Get<ISystemParametersService>();
        await parameters.SaveAsync(new SystemParametersInput
        {
            CostUpdateMode = CostUpdateMode.WeightedAverage,
            PricingMode = PricingMode.FixedProductPrice,
            ManualProductCode = true,
        });

        var stored = await parameters.GetAsync();
        // ActivePriceTableId was never set in the input, so it reads back as null. The cast gives
        // that tuple element the int? type of the actual value.
        Assert.Equal((CostUpdateMode.WeightedAverage, PricingMode.FixedProductPrice, true, (int?)null),
            (stored.CostUpdateMode, stored.PricingMode, stored.ManualProductCode, stored.ActivePriceTableId));
    }

    [Fact]
    public async Task Active_price_table_gives_the_unit_price()
    {
        await using var app = await TestApp.StartAsync();
        // The product's own price is 6, so a quote of 4.5 can only come from the table.
        var product = await SellingData.ProductAsync(app, await SellingData.CategoryAsync(app), "1", "Sonho", 6m);
        var tables = app.Get<IPriceTableService>();
        Assert.True((await tables.SaveAsync(null, new PriceTableInput
        {
            Code = "atacado", Name = "Atacado", Active = true,
            Items = [new PriceTableItemInput { ProductId = product.Id, Price = 4.5m }],
        })).Success);
        // Single() holds because the new database has just this one active table.
        var table = (await tables.ListAsync(true)).Single();
        Assert.Equal(4.5m, (await tables.GetAsync(table.Id))!.Items.Single().Price);

        // PriceTablesView: the mode and the table, keeping the other parameters as read.
        var parameters = app.Get<ISystemParametersService>();
        var current = await parameters.GetAsync();
        // SaveAsync takes the whole input, so CostUpdateMode and ManualProductCode are copied from
        // the values just read. Only the pricing mode and the active table change.
        await parameters.SaveAsync(new SystemParametersInput
        {
            CostUpdateMode = current.CostUpdateMode, PricingMode = PricingMode.PriceTable,
            ActivePriceTableId = table.Id, ManualProductCode = current.ManualProductCode,
        });

        // The table was saved with code "atacado" and reads back as "ATACADO", so the stored code
        // ends up upper-cased.
        Assert.Equal("ATACADO", (await parameters.GetAsync()).ActivePriceTable?.Code);
        var quote = await app.Get<IPricingService>().GetUnitPriceAsync(product.Id);
        // In PriceTable mode the table price of 4.5 wins over the product's 6, and the quote names
        // its source "tabela".
        Assert.Equal((4.5m, "tabela"), (quote.UnitPrice, quote.Source));
    }

    [Fact]
    public async Task Promotion_in_force_changes_the_price_and_one_out_of_its_period_does_not()
    {
        await using var app = await TestApp.StartAsync();
        var categoryId = await SellingData.CategoryAsync(app);
        var sonho = await SellingData.ProductAsync(app, categoryId, "1", "Sonho", 6m);
        var bolo = await SellingData.ProductAsync(app, categoryId, "2", "Bolo", 30m);
        var promotions = app.Get<IPromotionService>();
        // DateTime.Today is midnight, so each period starts at the start of its first day.
        var today = DateTime.Today;
        // PromotionEditForm: whole days, the end day included.
        PromotionInput Promo(string code, PromotionKind kind, decimal value, DateTime from, DateTime to, int productId) => new()
        {
            Code = code, Name = code, Kind = kind, Value = value, Active = true,
            StartsAt = new DateTimeOffset(from), EndsAt = new DateTimeOffset(to.AddDays(1).AddTicks(-1)), ProductIds = [productId],
        };
        // SONHO20 runs from today through the last tick of the seventh day ahead. BOLO-ANTIGA
        // ended at the last tick of yesterday.
        Assert.True((await promotions.SaveAsync(null, Promo("SONHO20", PromotionKind.PercentOff, 20m, today, today.AddDays(7), sonho.Id))).Success);
        Assert.True((await promotions.SaveAsync(null, Promo("BOLO-ANTIGA", PromotionKind.FixedPrice, 10m, today.AddDays(-30), today.AddDays(-1), bolo.Id))).Success);
        // activeOnly still lists the expired promotion, because both were saved with Active =
        // true.
        var listed = await promotions.ListAsync(activeOnly: true);
        Assert.Equal(2, listed.Count);
        // PromotionsView counts each promotion's products from the list.
        Assert.All(listed, p => Assert.Single(p.Products));

        var pricing = app.Get<IPricingService>();
        var inForce = await pricing.GetUnitPriceAsync(sonho.Id);
        // 20 percent off 6 gives 6 × 0.8 = 4.80. The quote reports "promocao" and the promotion's
        // name.
        Assert.Equal((4.80m, "promocao", "SONHO20"), (inForce.UnitPrice, inForce.Source, inForce.PromotionName));
        var outOfPeriod = await pricing.GetUnitPriceAsync(bolo.Id);
        // The expired promotion is ignored, so Bolo keeps its own price of 30 with source
        // "produto".
        Assert.Equal((30m, "produto"), (outOfPeriod.UnitPrice, outOfPeriod.Source));
    }

    [Fact]
    public async Task Payment_method_is_created_edited_reordered_and_deactivated()
    {
        await using var app = await TestApp.StartAsync();
        var methods = app.Get<IPaymentMethodService>();
        // Max throws on an empty sequence, so this needs the new database to already hold at least
        // one payment method.
        var nextOrder = (await methods.ListAsync()).Max(x => x.SortOrder) + 1;
        var saved = await methods.SaveAsync(new PaymentMethodOption { Name = "Elo credito", Kind = PaymentMethod.CreditCard, FeePercent = 3.5m, SortOrder = nextOrder, Active = true });
        Assert.True(saved.Success, saved.Message);
        // Data comes back as object and is cast to read the generated Id.
        var id = ((PaymentMethodOption)saved.Data!).Id;

        // Editing with SortOrder 0 should move the method to the front. The First() check relies
        // on ListAsync ordering by SortOrder.
        Assert.True((await methods.SaveAsync(new PaymentMethodOption { Id = id, Name = "Elo", Kind = PaymentMethod.CreditCard, FeePercent = 4m, SortOrder = 0, Active = true })).Success);
        var first = (await methods.ListAsync()).First();
        Assert.Equal((id, "Elo", 4m), (first.Id, first.Name, first.FeePercent));

        // The method was active, so toggling deactivates it and it drops out of the activeOnly
        // list.
        Assert.True((await methods.ToggleActiveAsync(id)).Success);
        Assert.DoesNotContain(await methods.ListAsync(activeOnly: true), x => x.Id == id);
    }

    [Fact]
    public async Task Receipt_and_shelf_label_settings_are_saved_and_read_back()
    {
        await using var app = await TestApp.StartAsync();
        var receipt = app.Get<IReceiptSettingsService>();
        // GetAsync returns settings before any save, and the test edits that object and saves it
        // whole.
        var settings = await receipt.GetAsync();
        settings.PaperWidthMm = 58;
        settings.Columns = 32;
        settings.FooterText = "Volte sempre!";
        settings.PrintMode = ReceiptPrintMode.Always;
        await receipt.SaveAsync(settings);

        var labels = app.Get<IShelfLabelSettingsService>();
        var label = await labels.GetAsync();
        // The label width is set but not among the values checked below.
        label.LabelWidthMm = 60;
        label.Columns = 3;
        label.ShowBarcode = false;
        await labels.SaveAsync(label);

        var storedReceipt = await receipt.GetAsync();
        Assert.Equal((58, 32, "Volte sempre!", ReceiptPrintMode.Always),
            (storedReceipt.PaperWidthMm, storedReceipt.Columns, storedReceipt.FooterText, storedReceipt.PrintMode));
        var storedLabel = await labels.GetAsync();
        Assert.Equal((3, false), (storedLabel.Columns, storedLabel.ShowBarcode));
    }

    [Fact]
    public async Task User_is_created_edited_given_a_new_password_and_once_deactivated_cannot_log_in()
    {
        await using var app = await TestApp.StartAsync();
        var users = app.Get<IUserAdminService>();
        // The arguments are name, login, password and role, and the login is what LoginAsync later
        // takes.
        var created = await users.CreateAsync("Ana Caixa", "ana", "1234", UserRole.Caixa);
        Assert.True(created.Success, created.Message);
        var id = created.User!.Id;

        Assert.True((await users.UpdateAsync(id, "Ana Lima", "ana.lima", UserRole.Gerente)).Success);
        Assert.True((await users.SetPasswordAsync(id, "nova-senha")).Success);
        // The old password fails after SetPasswordAsync, and the login used is the one renamed by
        // UpdateAsync.
        Assert.False((await app.LoginAsync("ana.lima", "1234")).Success);
        Assert.True((await app.LoginAsync("ana.lima", "nova-senha")).Success);

        // Logging in as Ana made her the current user of the single process-wide session. The
        // admin signs in again so that the deactivation runs as the admin.
        Assert.True((await app.LoginAsync(TestApp.AdminEmail, TestApp.AdminPassword)).Success);
        Assert.True((await users.ToggleActiveAsync(id)).Success);
        var refused = await app.LoginAsync("ana.lima", "nova-senha");
        Assert.False(refused.Success);
        // A deactivated user is refused with a message that contains "inativo".
        Assert.Contains("inativo", refused.Message);
        var stored = await users.GetAsync(id);
        Assert.Equal(("Ana Lima", UserRole.Gerente, UserStatus.Inactive), (stored!.Name, stored.Role, stored.Status));
    }

    [Fact]
    public async Task Audit_log_records_a_price_change_and_the_query_finds_it()
    {
        await using var app = await TestApp.StartAsync();
        var categoryId = await SellingData.CategoryAsync(app);
        var product = await SellingData.ProductAsync(app, categoryId, "1", "Sonho", 6m);
        // The input keeps the same code and name and changes only the price, from 6 to 7.25.
        var input = SellingData.Input(categoryId, "1", "Sonho", 7.25m);
        Assert.True((await app.Get<IProductService>().UpdateAsync(product.Id, input)).Success);

        // AuditLogView: the day range, a table and a user.
        var logs = await app.Get<IAuditService>().QueryAsync(
            new DateTimeOffset(DateTime.Today), new DateTimeOffset(DateTime.Today.AddDays(1).AddTicks(-1)), "products", app.UserId, 500);
        // One row per change, whichever registration made the context.
        var update = Assert.Single(logs, x => x.Action == "Update" && x.EntityId == product.Id.ToString());
        // The audit row keeps the changed values as JSON, so the new price appears in it as text.
        Assert.Contains("7.25", update.NewValuesJson);
        // The audited user is the admin who made the change, taken from the current session.
        Assert.Equal(app.UserId, update.UserId);
    }
}
