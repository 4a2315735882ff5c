/*
 * Drives IStockService and IProductionService the way the stock, recipe and batch screens call
 * them, each test on a fresh TestApp. The stock tests move a product through entry, count
 * adjustment, loss and internal use and read the history back. They also check the reason list and
 * show that a move leaving negative stock is refused without side effects. The production tests
 * save and edit a recipe whose cost flows into the finished product, run batches that consume
 * ingredients and add product, and check the shortage rule. ProductsForBreadAsync and RecipeAsync
 * share one bread setup, and BackOfficeData writes the supporting records straight to the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Production;
using PdvHibrido.Core.Stock;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Tests;

/// <summary>Estoque e producao como as telas de estoque, fichas e fornadas os chamam.</summary>
public class BackOfficeStockProductionTests
{
    [Fact]
    public async Task Stock_entry_adjustment_and_loss_update_level_and_history()
    {
        await using var app = await TestApp.StartAsync();
        var stock = app.Get<IStockService>();
        var id = await BackOfficeData.ProductAsync(app, "Farinha", stock: 10m, cost: 2m);
        var loss = (await stock.ListReasonsAsync()).First(r => r.Code == "LOSS");
        var internalUse = (await stock.ListReasonsAsync()).First(r => r.Code == "INTERNAL");

        // Stock starts at 10; an entry of 5 brings it to 15.
        Assert.True((await stock.EntryAsync(new StockEntryInput { ProductId = id, Quantity = 5m, Observation = "Chegou" }, app.UserId)).Success);
        // Adjusting to a count of 12 records the difference, -3.
        Assert.True((await stock.ManualAdjustmentAsync(new StockAdjustmentInput { ProductId = id, NewStock = 12m, Observation = "Contagem" }, app.UserId)).Success);
        // A loss of 2 leaves 10, then an internal use of 1 leaves 9.
        Assert.True((await stock.RegisterLossAsync(new StockLossInput { ProductId = id, Quantity = 2m, ReasonId = loss.Id, Observation = "caiu" }, app.UserId)).Success);
        Assert.True((await stock.RegisterLossAsync(new StockLossInput { ProductId = id, Quantity = 1m, ReasonId = internalUse.Id, IsInternalUse = true }, app.UserId)).Success);

        Assert.Equal(9m, (await app.Get<IProductService>().GetAsync(id))!.StockQuantity);
        // History comes newest first, so the asserts below read the four moves in reverse.
        var history = await stock.ListAsync(new StockMovementFilter { ProductId = id, Take = 25 });
        Assert.Equal(
            new[] { StockMovementType.InternalUse, StockMovementType.Loss, StockMovementType.ManualAdjustment, StockMovementType.Entry },
            history.Select(m => m.MovementType));
        // Loss and internal use are stored as positive quantities, while the adjustment keeps its
        // sign. CurrentStock is the level after each move.
        Assert.Equal(new[] { 1m, 2m, -3m, 5m }, history.Select(m => m.Quantity));
        Assert.Equal(new[] { 9m, 10m, 12m, 15m }, history.Select(m => m.CurrentStock));
        // The loss observation puts "Perda / quebra: " in front of the user's text.
        Assert.Equal("Perda / quebra: caiu", history[1].Observation);
        Assert.Equal(loss.Id, history[1].ReasonId);
        Assert.All(history, m => Assert.Equal(app.UserId, m.UserId));
        Assert.Equal("Farinha", history[0].Product!.Description);
        // Products created by BackOfficeData record no movement, so only this one entry falls
        // within the last day.
        Assert.Single(await stock.ListAsync(new StockMovementFilter { Type = StockMovementType.Entry, From = DateTimeOffset.Now.AddDays(-1), To = DateTimeOffset.Now }));
    }

    [Fact]
    public async Task Stock_reasons_list_active_reasons_by_kind_and_name()
    {
        await using var app = await TestApp.StartAsync();
        var stock = app.Get<IStockService>();

        var all = await stock.ListReasonsAsync();
        Assert.Equal(6, all.Count);
        // Reasons come sorted by name using ordinal comparison.
        Assert.Equal(all.Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal), all.Select(r => r.Name));
        // Order() sorts the codes, so the check does not depend on the sort by name.
        Assert.Equal(new[] { "EXPIRED", "LOSS" }, (await stock.ListReasonsAsync(StockReasonKind.Loss)).Select(r => r.Code).Order());
        Assert.Equal(3, (await stock.ListReasonsAsync(StockReasonKind.Return)).Count);
    }

    [Fact]
    public async Task Stock_movement_below_zero_is_refused_and_changes_nothing()
    {
        await using var app = await TestApp.StartAsync();
        var stock = app.Get<IStockService>();
        var id = await BackOfficeData.ProductAsync(app, "Acucar", stock: 3m, cost: 4m);
        var loss = (await stock.ListReasonsAsync(StockReasonKind.Loss)).First();

        // A loss of 5 from 3 in stock would leave it negative.
        var tooMuch = await stock.RegisterLossAsync(new StockLossInput { ProductId = id, Quantity = 5m, ReasonId = loss.Id }, app.UserId);
        var negative = await stock.ManualAdjustmentAsync(new StockAdjustmentInput { ProductId = id, NewStock = -1m, Observation = "x" }, app.UserId);

        Assert.False(tooMuch.Success);
        Assert.Equal("Estoque insuficiente.", tooMuch.Message);
        Assert.False(negative.Success);
        Assert.Equal(3m, (await app.Get<IProductService>().GetAsync(id))!.StockQuantity);
        // Neither refused call may leave a movement behind.
        Assert.Empty(await stock.ListAsync(new StockMovementFilter { ProductId = id }));
    }

    [Fact]
    public async Task Recipe_is_created_and_edited_with_finished_cost()
    {
        await using var app = await TestApp.StartAsync();
        var production = app.Get<IProductionService>();
        var (bread, flour, butter) = await ProductsForBreadAsync(app);

        // Bread cost is (1 x 5,00 + 0,25 x 20,00) / 10 = 1,00, written to the product because
        // UpdateFinishedCost is set.
        var created = await production.SaveRecipeAsync(null, new RecipeInput
        {
            Name = "Pao frances", FinishedProductId = bread, YieldQuantity = 10m, UpdateFinishedCost = true,
            Items = [new RecipeItemInput { IngredientProductId = flour, Quantity = 1m }, new RecipeItemInput { IngredientProductId = butter, Quantity = 0.25m }]
        });
        Assert.True(created.Success, created.Message);
        Assert.Equal(1.0m, (await app.Get<IProductService>().GetAsync(bread))!.CostPrice);

        var recipe = Assert.Single(await production.ListRecipesAsync());
        Assert.Equal(2, recipe.Items.Count);
        Assert.Equal("Pao", recipe.FinishedProduct!.Description);

        // Editing replaces the item list, leaving only 2 kg of flour, so the cost becomes 2 x 5,00
        // / 20 = 0,50.
        var edited = await production.SaveRecipeAsync(recipe.Id, new RecipeInput
        {
            Name = "Pao frances", FinishedProductId = bread, YieldQuantity = 20m, Notes = "forno 180", UpdateFinishedCost = true,
            Items = [new RecipeItemInput { IngredientProductId = flour, Quantity = 2m }]
        });
        Assert.True(edited.Success, edited.Message);

        var stored = (await production.GetRecipeAsync(recipe.Id))!;
        Assert.Equal(20m, stored.YieldQuantity);
        Assert.Equal("forno 180", stored.Notes);
        Assert.Equal(flour, Assert.Single(stored.Items).IngredientProductId);
        Assert.Equal(0.5m, (await app.Get<IProductService>().GetAsync(bread))!.CostPrice);
    }

    [Fact]
    public async Task Batch_consumes_ingredients_adds_product_and_shows_in_history()
    {
        await using var app = await TestApp.StartAsync();
        var production = app.Get<IProductionService>();
        var (bread, flour, butter) = await ProductsForBreadAsync(app);
        var recipeId = await RecipeAsync(app, bread, flour, butter);

        // Factor 2 doubles the recipe: 2 kg of flour and 0,5 kg of butter go out, and 20 breads
        // come in.
        var result = await production.RunBatchAsync(new ProductionRequest { RecipeId = recipeId, Factor = 2m, UserId = app.UserId, Notes = "manha" });

        Assert.True(result.Success, result.Message);
        var products = app.Get<IProductService>();
        // Flour is 10 - 2 = 8, butter 2 - 0,5 = 1,5, and bread 0 + 20 = 20.
        Assert.Equal(8m, (await products.GetAsync(flour))!.StockQuantity);
        Assert.Equal(1.5m, (await products.GetAsync(butter))!.StockQuantity);
        Assert.Equal(20m, (await products.GetAsync(bread))!.StockQuantity);
        var batch = Assert.Single(await production.ListBatchesAsync(1000));
        Assert.Equal(20m, batch.ProducedQuantity);
        Assert.Equal(20.00m, batch.CostAmount); // 2 x 1 kg x 5,00 + 2 x 0,25 kg x 20,00
        Assert.Equal("manha", batch.Notes);
        Assert.Equal("Pao", batch.Recipe!.FinishedProduct!.Description);
        Assert.Equal(app.UserId, batch.User!.Id);
        var moves = await app.Get<IStockService>().ListAsync();
        // There is one ProductionOut per ingredient and one ProductionIn for the finished product.
        Assert.Equal(2, moves.Count(m => m.MovementType == StockMovementType.ProductionOut));
        Assert.Equal(20m, moves.Single(m => m.MovementType == StockMovementType.ProductionIn).Quantity);
    }

    [Fact]
    public async Task Batch_short_of_ingredient_is_refused_unless_negative_stock_is_allowed()
    {
        await using var app = await TestApp.StartAsync();
        var production = app.Get<IProductionService>();
        var products = app.Get<IProductService>();
        var (bread, flour, butter) = await ProductsForBreadAsync(app);
        var recipeId = await RecipeAsync(app, bread, flour, butter);

        // Factor 10 needs 10 kg of flour, exactly what is in stock, and 2,5 kg of butter against
        // 2, so butter is the shortage named.
        var refused = await production.RunBatchAsync(new ProductionRequest { RecipeId = recipeId, Factor = 10m, UserId = app.UserId });
        Assert.False(refused.Success);
        Assert.StartsWith("Estoque insuficiente de Manteiga", refused.Message);
        // A refused batch changes no stock and records no batch.
        Assert.Equal(10m, (await products.GetAsync(flour))!.StockQuantity);
        Assert.Equal(0m, (await products.GetAsync(bread))!.StockQuantity);
        Assert.Empty(await production.ListBatchesAsync());

        var forced = await production.RunBatchAsync(new ProductionRequest { RecipeId = recipeId, Factor = 10m, UserId = app.UserId, AllowNegativeStock = true });
        Assert.True(forced.Success, forced.Message);
        // With AllowNegativeStock, butter goes to 2 - 2,5 = -0,5 and 100 breads are produced.
        Assert.Equal(-0.5m, (await products.GetAsync(butter))!.StockQuantity);
        Assert.Equal(100m, (await products.GetAsync(bread))!.StockQuantity);
    }

    /// <summary>
    /// Bread starts with no stock and no cost; flour at 5,00 and butter at 20,00 give the costs
    /// traced in the tests.
    /// </summary>
    private static async Task<(int Bread, int Flour, int Butter)> ProductsForBreadAsync(TestApp app) => (
        await BackOfficeData.ProductAsync(app, "Pao", stock: 0m, cost: 0m),
        await BackOfficeData.ProductAsync(app, "Farinha", stock: 10m, cost: 5m),
        await BackOfficeData.ProductAsync(app, "Manteiga", stock: 2m, cost: 20m));

    /// <summary>
    /// Saves the 10-unit bread recipe without UpdateFinishedCost and returns its Id, relying on it
    /// being the only recipe.
    /// </summary>
    private static async Task<int> RecipeAsync(TestApp app, int bread, int flour, int butter)
    {
        var production = app.Get<IProductionService>();
        Assert.True((await production.SaveRecipeAsync(null, new RecipeInput
        {
            Name = "Pao frances", FinishedProductId = bread, YieldQuantity = 10m,
            Items = [new RecipeItemInput { IngredientProductId = flour, Quantity = 1m }, new RecipeItemInput { IngredientProductId = butter, Quantity = 0.25m }]
        })).Success);
        return (await production.ListRecipesAsync()).Single().Id;
    }
}

/// <summary>Cadastros de apoio gravados direto no banco, so para preparar os testes de retaguarda.</summary>
internal static class BackOfficeData
{
    /// <summary>
    /// Writes the product through its own context, skipping the services, so no stock movement is
    /// recorded. It reuses the first existing category, or creates "Padaria" along with the first
    /// product, which is why the reports find that category. InternalCode is the current product
    /// count plus one.
    /// </summary>
    public static async Task<int> ProductAsync(TestApp app, string description, decimal stock, decimal cost, decimal price = 0m,
        ProductUnitType purchaseUnit = ProductUnitType.UN, decimal unitsPerPackage = 1m)
    {
        await using var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        var category = await db.Categories.FirstOrDefaultAsync() ?? new Category { Name = "Padaria", Slug = "padaria" };
        var product = new Product
        {
            Category = category, InternalCode = (await db.Products.CountAsync() + 1).ToString(), Description = description,
            StockQuantity = stock, CostPrice = cost, SalePrice = price, PurchaseUnit = purchaseUnit, UnitsPerPackage = unitsPerPackage
        };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product.Id;
    }

    /// <summary>
    /// Only RazaoSocial is set; the purchase tests expect the default name.
    /// </summary>
    public static async Task<int> SupplierAsync(TestApp app, string name = "Moinho Sul")
    {
        await using var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        var supplier = new Supplier { RazaoSocial = name };
        db.Suppliers.Add(supplier);
        await db.SaveChangesAsync();
        return supplier.Id;
    }

    /// <summary>
    /// Codigo is one past the highest Codigo already stored, and the credit limit is fixed at 500.
    /// </summary>
    public static async Task<int> CustomerAsync(TestApp app, string name)
    {
        await using var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        var customer = new Customer { Codigo = await db.Customers.MaxAsync(c => c.Codigo) + 1, Nome = name, LimiteCredito = 500m };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return customer.Id;
    }
}
