/*
 * Holds SellingData, the helpers that create categories, products, cash registers, cart lines and
 * payments through the same services and defaults the screens use, plus the catalog tests built on
 * them. The selling tests chain these helpers: a category id feeds ProductAsync, OpenCashAsync
 * gives the register id for checkout, and LineAsync and PayAsync build the lines that
 * CheckoutAsync sends. Each helper asserts success itself, so a failing setup step stops the test
 * at that step. The catalog facts create, edit, search and deactivate categories, products, tax
 * profiles, customers and suppliers, and check how stored values are normalized.
 */
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.Tests;

/// <summary>Rows the selling tests need, saved the way the catalog screens save them.</summary>
internal static class SellingData
{
    /// <summary>
    /// Creating the name must succeed, so each name can be made only once per database.
    /// </summary>
    public static async Task<int> CategoryAsync(TestApp app, string name = "Paes")
    {
        var categories = app.Get<ICategoryService>();
        Assert.True((await categories.CreateAsync(new CategoryInput { Name = name })).Success);
        // The filtered list may include other names containing this one, so the exact name is
        // matched.
        return (await categories.ListAsync(name)).Single(x => x.Name == name).Id;
    }

    /// <summary>ProductEditForm defaults: UN, 1 unit per package, sale multiple 0.</summary>
    public static ProductInput Input(int categoryId, string code, string description, decimal price, decimal stock = 10m) => new()
    {
        CategoryId = categoryId,
        InternalCode = code,
        Description = description,
        SalePrice = price,
        CostPrice = decimal.Round(price / 2, 2),
        StockQuantity = stock,
        UnitType = "UN",
        PurchaseUnit = "UN",
        UnitsPerPackage = 1,
        SaleMultiple = 0,
        Cfop = "5102",
    };

    /// <summary>
    /// Listing by code may also match longer codes, so the exact InternalCode is picked.
    /// </summary>
    public static async Task<Product> ProductAsync(TestApp app, int categoryId, string code, string description, decimal price, decimal stock = 10m)
    {
        var products = app.Get<IProductService>();
        Assert.True((await products.CreateAsync(Input(categoryId, code, description, price, stock))).Success);
        return (await products.ListAsync(code)).Single(x => x.InternalCode == code);
    }

    public static async Task<int> OpenCashAsync(TestApp app, decimal opening = 100m)
    {
        // Opens for the signed-in user with empty notes; Data carries the new register.
        var result = await app.Get<ICashRegisterService>().OpenAsync(app.UserId, opening, "");
        Assert.True(result.Success, result.Message);
        return ((CashRegister)result.Data!).Id;
    }

    /// <summary>A cart line as PosView adds it: priced by IPricingService for the quantity.</summary>
    public static async Task<CartLine> LineAsync(TestApp app, Product product, decimal quantity) => new()
    {
        ProductId = product.Id,
        Description = product.Description,
        InternalCode = product.InternalCode,
        UnitPrice = (await app.Get<IPricingService>().GetUnitPriceAsync(product.Id, quantity)).UnitPrice,
        Quantity = quantity,
        SoldByWeight = product.SoldByWeight,
    };

    /// <summary>A payment as PosCheckoutForm adds it, from the active method with that name.</summary>
    public static async Task<PaymentLine> PayAsync(TestApp app, string methodName, decimal amount)
    {
        // Single fails the test if no active method, or more than one, has this name.
        var option = (await app.Get<IPaymentMethodService>().ListAsync(activeOnly: true)).Single(x => x.Name == methodName);
        // The method kind, id and name are all copied from the stored method.
        return new PaymentLine { PaymentMethodId = option.Id, Method = option.Kind, MethodName = option.Name, Amount = amount };
    }

    /// <summary>
    /// The seller is the test app's user; the customer and comanda links are set only when given.
    /// </summary>
    public static async Task<OpResult> CheckoutAsync(TestApp app, int cashId, IReadOnlyList<CartLine> cart, IReadOnlyList<PaymentLine> payments,
        int? customerId = null, int? comandaId = null) =>
        await app.Get<ISaleService>().CheckoutAsync(new CheckoutRequest
        {
            CashRegisterId = cashId,
            SellerUserId = app.UserId,
            CustomerId = customerId,
            ComandaId = comandaId,
            Items = cart,
            Payments = payments,
        });

    /// <summary>One product sold for cash, paid exactly; returns the stored sale.</summary>
    public static async Task<Sale> CashSaleAsync(TestApp app, int cashId, Product product, decimal quantity)
    {
        var line = await LineAsync(app, product, quantity);
        // Pays exactly LineTotal in cash, so the sale has no change.
        var result = await CheckoutAsync(app, cashId, [line], [await PayAsync(app, "Dinheiro", line.LineTotal)]);
        Assert.True(result.Success, result.Message);
        return (Sale)result.Data!;
    }
}

public class SellingCatalogTests
{
    [Fact]
    public async Task Category_is_created_and_renamed_and_a_duplicate_name_is_refused()
    {
        await using var app = await TestApp.StartAsync();
        var categories = app.Get<ICategoryService>();
        var id = await SellingData.CategoryAsync(app, "Paes");

        // A second category with the same name is refused.
        Assert.False((await categories.CreateAsync(new CategoryInput { Name = "Paes" })).Success);
        Assert.True((await categories.UpdateAsync(id, new CategoryInput { Name = "Paes doces", Active = true })).Success);

        var stored = await categories.GetAsync(id);
        Assert.Equal("Paes doces", stored!.Name);
        // Renaming also rebuilds the slug: lowercase, with the space turned into a hyphen.
        Assert.Equal("paes-doces", stored.Slug);
    }

    [Fact]
    public async Task Product_is_created_with_the_suggested_code_edited_found_and_deactivated()
    {
        await using var app = await TestApp.StartAsync();
        var products = app.Get<IProductService>();
        var categoryId = await SellingData.CategoryAsync(app);

        // The suggested code is numeric, since the next suggestion is checked as code + 1.
        var code = await products.SuggestNextInternalCodeAsync();
        var input = SellingData.Input(categoryId, code, "Pão Francês", 0.90m);
        input.Barcode = "7891000100103";
        Assert.True((await products.CreateAsync(input)).Success);
        // After the save, the suggestion moves on by one.
        Assert.Equal((int.Parse(code) + 1).ToString(), await products.SuggestNextInternalCodeAsync());

        var id = (await products.ListAsync(code)).Single().Id;
        input.Description = "Pão Francês (kg)";
        input.SalePrice = 16.90m;
        Assert.True((await products.UpdateAsync(id, input)).Success);

        // The barcode alone finds the product.
        Assert.Equal(id, (await products.ListAsync("7891000100103")).Single().Id);
        // Unaccented lowercase text finds the accented description, so search ignores case and
        // accents.
        var byText = (await products.ListAsync("pao frances")).Single();
        Assert.Equal(16.90m, byText.SalePrice);
        // Stock stays at the 10 from the input.
        Assert.Equal(10m, byText.StockQuantity);

        Assert.True((await products.ToggleActiveAsync(id)).Success);
        // With the only product inactive, the list called with true as its third argument is
        // empty.
        Assert.Empty(await products.ListAsync(null, null, true));
        Assert.False((await products.GetAsync(id))!.Active);
    }

    [Fact]
    public async Task Tax_profile_is_saved_and_its_fields_applied_to_a_product()
    {
        await using var app = await TestApp.StartAsync();
        var profiles = app.Get<ITaxProfileService>();
        Assert.True((await profiles.SaveAsync(null, new TaxProfileInput
        {
            Code = "st60", Name = "Substituicao tributaria", Ncm = "1905.90.90", CfopConsumer = "5405",
            IcmsCsosn = "500", PisCst = "04", CofinsCst = "04", Active = true,
        })).Success);
        // The code typed as st60 is found as ST60, so codes are stored upper-cased.
        var profile = (await profiles.ListAsync(activeOnly: true)).Single(x => x.Code == "ST60");

        // ProductEditForm.ApplyTaxProfile_Click copies the profile into the boxes, then saves.
        var input = SellingData.Input(await SellingData.CategoryAsync(app), "10", "Bolo pronto", 25m);
        input.TaxProfileId = profile.Id;
        input.Ncm = profile.Ncm;
        // The consumer CFOP wins, then the taxpayer one, then 5102.
        input.Cfop = profile.CfopConsumer ?? profile.CfopTaxpayer ?? "5102";
        input.IcmsCsosn = profile.IcmsCsosn;
        input.PisCst = profile.PisCst;
        input.CofinsCst = profile.CofinsCst;
        Assert.True((await app.Get<IProductService>().CreateAsync(input)).Success);

        var product = (await app.Get<IProductService>().ListAsync("10")).Single();
        Assert.Equal(profile.Id, product.TaxProfileId);
        // The dotted NCM from the profile ends up on the product as digits only.
        Assert.Equal("19059090", product.Ncm);
        Assert.Equal("5405", product.Cfop);
        // After these fields are copied from the profile, the product is marked fiscal-ready.
        Assert.True(product.FiscalReady);
    }

    [Fact]
    public async Task Customer_is_created_edited_and_has_its_credit_status()
    {
        await using var app = await TestApp.StartAsync();
        var customers = app.Get<ICustomerService>();
        var input = new CustomerInput { Nome = "Maria Souza", Telefone = "11 99999-0000", Estado = "sp", LimiteCredito = 200m };
        Assert.True((await customers.CreateAsync(input)).Success);
        var created = (await customers.ListAsync("Maria")).Single();
        // Code 2, because the seeded default customer holds code 1.
        Assert.Equal(2, created.Codigo);

        input.LimiteCredito = 300m;
        input.Cidade = "Campinas";
        Assert.True((await customers.UpdateAsync(created.Id, input)).Success);

        var stored = await customers.GetAsync(created.Id);
        // The state typed in lowercase is stored upper-cased, and the edit keeps the new city and
        // limit.
        Assert.Equal(("SP", "Campinas", 300m), (stored!.Estado, stored.Cidade, stored.LimiteCredito));
        var credit = await customers.GetCreditStatusAsync(created.Id);
        // Limit 300 with nothing open leaves all 300 available.
        Assert.Equal((300m, 0m, 300m), (credit.CreditLimit, credit.OpenAmount, credit.Available));
    }

    [Fact]
    public async Task Supplier_is_created_edited_and_deactivated()
    {
        await using var app = await TestApp.StartAsync();
        var suppliers = app.Get<ISupplierService>();
        var input = new SupplierInput { RazaoSocial = "Moinho Sul Ltda", CpfCnpj = "12.345.678/0001-90", Estado = "pr" };
        Assert.True((await suppliers.CreateAsync(input)).Success);
        var id = (await suppliers.ListAsync("Moinho")).Single().Id;

        input.NomeFantasia = "Moinho Sul";
        Assert.True((await suppliers.UpdateAsync(id, input)).Success);
        // The toggle turns the active supplier inactive.
        Assert.True((await suppliers.ToggleActiveAsync(id)).Success);

        var stored = await suppliers.GetAsync(id);
        // The new trade name is kept, and the state given in lowercase is upper-cased.
        Assert.Equal(("Moinho Sul", "PR", false), (stored!.NomeFantasia, stored.Estado, stored.Ativo));
        // Asking with activeOnly false still lists the inactive supplier.
        Assert.Single(await suppliers.ListAsync(null, activeOnly: false));
    }
}
