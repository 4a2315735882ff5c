/*
 * Data shapes for recipes and production. RecipeInput, with its list of RecipeItemInput, describes
 * a recipe to create or replace. ProductionRequest asks to prepare a recipe scaled by Factor, and
 * ProductionResult reports the outcome. IngredientNeed holds one ingredient's consumption and
 * stock check.
 */
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Production;

/// <summary>Item de receita para criar ou substituir uma ficha tecnica.</summary>
public sealed class RecipeItemInput
{
    public int IngredientProductId { get; set; }
    public decimal Quantity { get; set; }
}

/// <summary>Dados de ficha tecnica/BOM (bill of materials).</summary>
public sealed class RecipeInput
{
    public string Name { get; set; } = string.Empty;
    public int FinishedProductId { get; set; }
    /// <summary>
    /// Defaults to one unit. ProductionMath divides by the yield only when it is positive, so a
    /// yield of zero makes unit cost and factor 0.
    /// </summary>
    public decimal YieldQuantity { get; set; } = 1m;
    public bool Active { get; set; } = true;
    public string? Notes { get; set; }
    public bool UpdateFinishedCost { get; set; }
    public IReadOnlyList<RecipeItemInput> Items { get; set; } = Array.Empty<RecipeItemInput>();
}

/// <summary>Pedido de preparo de uma receita.</summary>
public sealed class ProductionRequest
{
    public int RecipeId { get; set; }
    /// <summary>
    /// Multiplies every item quantity; 1 prepares the recipe once, 0.5 half of it.
    /// </summary>
    public decimal Factor { get; set; } = 1m;
    public int UserId { get; set; }
    public string? Notes { get; set; }
    public bool AllowNegativeStock { get; set; }
}

/// <summary>Resultado de um preparo.</summary>
public sealed class ProductionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public ProductionBatch? Batch { get; init; }

    /// <summary>
    /// Only Ok can carry a batch; Fail always leaves Batch null.
    /// </summary>
    public static ProductionResult Ok(string message, ProductionBatch? batch = null) =>
        new() { Success = true, Message = message, Batch = batch };

    public static ProductionResult Fail(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>Consumo de um insumo para um preparo.</summary>
public sealed record IngredientNeed(RecipeItem Item, decimal Needed, decimal Stock, decimal Cost)
{
    /// <summary>
    /// After can go negative. With stock 2 and need 5, After is -3, while Shortfall clamps to zero
    /// from below and gives 3.
    /// </summary>
    public decimal After => Stock - Needed;

    public decimal Shortfall => Math.Max(0m, Needed - Stock);

    public bool TracksStock { get; init; } = true;

    /// <summary>
    /// An ingredient without stock control is never short, whatever its shortfall.
    /// </summary>
    public bool IsShort => TracksStock && Shortfall > 0;
}
