/*
 * Keeps production recipes, each with a finished product, a yield and a list of ingredient
 * quantities, and runs production batches that take ingredient stock down and put finished stock
 * up. Every method opens its own short-lived context from the factory and disposes it before
 * returning, so nothing is tracked between calls. Reads use no-tracking queries that include the
 * finished product and the ingredient products. Saving a recipe validates the input and replaces
 * all of its items. It can also recompute the finished product's unit cost. A batch runs inside a
 * database transaction and records a stock movement for each tracked product plus one batch row.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Production;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Production;

/// <summary>Fichas tecnicas/receitas + producao por fornada (baixa insumos, entra estoque do acabado).</summary>
public sealed class ProductionService : IProductionService
{
    /// <summary>
    /// Factory rather than a single context, so each call gets a fresh context and concurrent calls
    /// never share change tracking.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public ProductionService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<Recipe>> ListRecipesAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var query = db.Recipes
            .AsNoTracking()
            .Include(x => x.FinishedProduct)
            .Include(x => x.Items)
                .ThenInclude(i => i.IngredientProduct)
            .AsQueryable();
        if (activeOnly)
            query = query.Where(x => x.Active);

        return await query.OrderBy(x => x.Name).ToListAsync(ct);
    }

    public async Task<Recipe?> GetRecipeAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Recipes
            .AsNoTracking()
            .Include(x => x.FinishedProduct)
            .Include(x => x.Items)
                .ThenInclude(i => i.IngredientProduct)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Checks run in order and the first failing one returns a Fail result. A missing recipe id on
    /// edit throws instead of failing. Quantities are stored rounded to 3 decimals.
    /// </summary>
    public async Task<ProductionResult> SaveRecipeAsync(int? id, RecipeInput input, CancellationToken ct = default)
    {
        if (input.FinishedProductId <= 0)
            return ProductionResult.Fail("Selecione o produto acabado.");
        if (string.IsNullOrWhiteSpace(input.Name))
            return ProductionResult.Fail("Informe o nome da ficha.");
        if (input.YieldQuantity <= 0)
            return ProductionResult.Fail("Rendimento deve ser maior que zero.");
        if (input.Items.Count == 0)
            return ProductionResult.Fail("Informe ao menos um ingrediente.");
        foreach (var x in input.Items)
        {
            if (x.IngredientProductId <= 0 || x.Quantity <= 0)
                return ProductionResult.Fail("Ingrediente invalido.");
            if (x.IngredientProductId == input.FinishedProductId)
                return ProductionResult.Fail("Produto acabado nao pode ser ingrediente de si mesmo.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        if (!await db.Products.AnyAsync(x => x.Id == input.FinishedProductId, ct))
            return ProductionResult.Fail("Produto acabado nao encontrado.");

        // Distinct makes the count comparison hold when one ingredient appears on two lines: ids
        // {7, 7} become {7}, and one matching product equals a count of 1.
        var ingredientIds = input.Items.Select(x => x.IngredientProductId).Distinct().ToList();
        if (await db.Products.CountAsync(x => ingredientIds.Contains(x.Id), ct) != ingredientIds.Count)
            return ProductionResult.Fail("Ingrediente nao encontrado.");

        Recipe recipe;
        if (id.HasValue)
        {
            var existingId = id.Value;
            var found = await db.Recipes
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == existingId, ct);
            if (found is null)
                throw new InvalidOperationException("Ficha nao encontrada.");
            recipe = found;
            // On edit the old item rows are deleted here, and the new list assigned below takes
            // their place, so saving replaces the whole ingredient list.
            db.RecipeItems.RemoveRange(recipe.Items);
        }
        else
        {
            // The one-recipe-per-finished-product check runs only when creating a recipe.
            if (await db.Recipes.AnyAsync(x => x.FinishedProductId == input.FinishedProductId, ct))
            {
                return ProductionResult.Fail("Este produto ja possui ficha tecnica. Edite a existente.");
            }

            recipe = new Recipe { CreatedAt = DateTimeOffset.Now };
            db.Recipes.Add(recipe);
        }

        recipe.FinishedProductId = input.FinishedProductId;
        recipe.Name = input.Name.Trim();
        recipe.YieldQuantity = decimal.Round(input.YieldQuantity, 3);
        recipe.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        recipe.Active = input.Active;
        recipe.UpdatedAt = DateTimeOffset.Now;
        recipe.Items = input.Items.Select(x => new RecipeItem
        {
            IngredientProductId = x.IngredientProductId,
            Quantity = decimal.Round(x.Quantity, 3)
        }).ToList();

        // Unit cost is the sum of quantity times ingredient cost, divided by yield. For example, 2
        // × 5.00 plus 0.5 × 4.00 gives 12.00; with a yield of 24, the unit cost is 0.5000.
        if (input.UpdateFinishedCost)
        {
            var costs = await db.Products
                .Where(x => ingredientIds.Contains(x.Id))
                .Select(x => new { x.Id, x.CostPrice })
                .ToDictionaryAsync(x => x.Id, x => x.CostPrice, ct);
            var batchCost = input.Items.Sum(x => x.Quantity * costs.GetValueOrDefault(x.IngredientProductId));
            var finished = await db.Products.FirstAsync(x => x.Id == input.FinishedProductId, ct);
            finished.CostPrice = decimal.Round(batchCost / recipe.YieldQuantity, 4);
            finished.UpdatedAt = DateTimeOffset.Now;
        }

        await db.SaveChangesAsync(ct);
        return ProductionResult.Ok(id.HasValue ? "Ficha atualizada." : "Ficha criada.", null);
    }

    public async Task<ProductionResult> SetRecipeActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var recipe = await db.Recipes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (recipe is null)
            return ProductionResult.Fail("Ficha tecnica nao encontrada.");
        recipe.Active = active;
        recipe.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return ProductionResult.Ok(active ? "Ficha reativada." : "Ficha inativada.", null);
    }

    /// <summary>
    /// Convenience overload that wraps the arguments into a ProductionRequest and leaves its other
    /// fields at their defaults.
    /// </summary>
    public Task<ProductionResult> RunBatchAsync(int recipeId, decimal batchFactor, int userId, string? notes, CancellationToken ct = default) =>
        RunBatchAsync(new ProductionRequest
        {
            RecipeId = recipeId,
            Factor = batchFactor,
            UserId = userId,
            Notes = notes
        }, ct);

    public async Task<ProductionResult> RunBatchAsync(ProductionRequest request, CancellationToken ct = default)
    {
        if (request.Factor <= 0)
            return ProductionResult.Fail("Quantidade da fornada deve ser maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Every exit path before CommitAsync leaves the transaction uncommitted and never calls
        // SaveChangesAsync. Stock changes already made to tracked entities in the loop are
        // therefore never written.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Only active recipes can be produced, so an inactive id gives the same "not found"
        // failure as a missing one.
        var recipe = await db.Recipes
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == request.RecipeId && x.Active, ct);
        if (recipe is null)
            return ProductionResult.Fail("Ficha tecnica nao encontrada.");

        var userId = request.UserId;
        // The factor is rounded to 4 decimals before any use. Output is yield times factor,
        // rounded to 3 decimals: a yield of 24 with a factor of 1.5 gives 36.000.
        var factor = decimal.Round(request.Factor, 4);
        var now = DateTimeOffset.Now;
        var produced = decimal.Round(recipe.YieldQuantity * factor, 3);
        var notes = request.Notes;
        decimal cost = 0;

        foreach (var item in recipe.Items)
        {
            // The amount of each ingredient scales by the same factor: 2 kg × 1.5 = 3.000 kg.
            var needed = decimal.Round(item.Quantity * factor, 3);
            var ing = await db.Products.FirstOrDefaultAsync(x => x.Id == item.IngredientProductId, ct);
            if (ing is null)
                return ProductionResult.Fail("Ingrediente nao encontrado.");
            // The stock check applies only to stock-tracked ingredients, and only when the request
            // does not allow negative stock. The first short ingredient aborts the whole batch.
            if (ing.TracksStock && !request.AllowNegativeStock && ing.StockQuantity < needed)
            {
                return ProductionResult.Fail(
                    $"Estoque insuficiente de {ing.Description}: precisa {needed:0.###}, tem {ing.StockQuantity:0.###}.");
            }

            // Cost builds up for every ingredient, tracked or not, at its current cost price.
            cost += needed * ing.CostPrice;

            // Untracked ingredients keep their quantity and get no movement row.
            if (ing.TracksStock)
            {
                var prev = ing.StockQuantity;
                var cur = decimal.Round(prev - needed, 3);
                ing.StockQuantity = cur;
                ing.UpdatedAt = now;
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = ing.Id,
                    UserId = userId,
                    MovementType = StockMovementType.ProductionOut,
                    Quantity = needed,
                    PreviousStock = prev,
                    CurrentStock = cur,
                    Observation = "Fornada ficha " + recipe.Name,
                    CreatedAt = now
                });
            }
        }

        // The finished product is loaded after all the ingredients have been processed. Its
        // absence still aborts the batch before anything is saved.
        var finished = await db.Products.FirstOrDefaultAsync(x => x.Id == recipe.FinishedProductId, ct);
        if (finished is null)
            return ProductionResult.Fail("Produto acabado nao encontrado.");

        // The stock movement records the previous and current stock for audit. An untracked
        // finished product still gets a batch record.
        if (finished.TracksStock)
        {
            var prev = finished.StockQuantity;
            var cur = decimal.Round(prev + produced, 3);
            finished.StockQuantity = cur;
            finished.UpdatedAt = now;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = finished.Id,
                UserId = userId,
                MovementType = StockMovementType.ProductionIn,
                Quantity = produced,
                PreviousStock = prev,
                CurrentStock = cur,
                Observation = "Fornada ficha " + recipe.Name,
                CreatedAt = now
            });
        }

        // The batch stores the rounded factor and the produced quantity used above. Cost is
        // rounded to 2 decimals, and blank notes become null.
        var batch = new ProductionBatch
        {
            RecipeId = recipe.Id,
            UserId = userId,
            BatchFactor = factor,
            ProducedQuantity = produced,
            CostAmount = decimal.Round(cost, 2),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            ProducedAt = now
        };
        db.ProductionBatches.Add(batch);

        // Changes are saved first and then committed, so the stock updates, the movements and the
        // batch all persist together.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return ProductionResult.Ok($"Fornada OK: +{produced:0.###} {finished.Description}.", batch);
    }

    public async Task<IReadOnlyList<ProductionBatch>> ListBatchesAsync(int take = 50, CancellationToken ct = default)
    {
        // Clamps the page size: zero or negative becomes 50, and 5000 becomes 1000.
        take = take <= 0 ? 50 : Math.Min(take, 1000);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Newest batches come first by descending id, with each batch's recipe, finished product
        // and user loaded for display.
        return await db.ProductionBatches
            .AsNoTracking()
            .Include(x => x.Recipe)
                .ThenInclude(r => r.FinishedProduct)
            .Include(x => x.User)
            .OrderByDescending(x => x.Id)
            .Take(take)
            .ToListAsync(ct);
    }
}
