using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Production;

/// <summary>
/// Matematica pura da ficha tecnica e do preparo: custo da receita, ficha de
/// uma composicao. Nenhuma I/O — tudo testavel isoladamente.
/// </summary>
public static class ProductionMath
{
    /// <summary>Custo de produzir o rendimento da receita pelo custo atual dos insumos.</summary>
    public static decimal RecipeCost(Recipe recipe) =>
        decimal.Round(
            recipe.Items.Sum(i => i.Quantity * (i.IngredientProduct?.CostPrice ?? 0m)),
            2);

    /// <summary>Custo de cada unidade do produto acabado.</summary>
    public static decimal UnitCost(Recipe recipe) =>
        recipe.YieldQuantity > 0 ? decimal.Round(RecipeCost(recipe) / recipe.YieldQuantity, 4) : 0m;

    /// <summary>Margem sobre o preco de venda, em percentual (null sem preco).</summary>
    public static decimal? MarginPercent(decimal salePrice, decimal unitCost) =>
        salePrice > 0 ? decimal.Round((salePrice - unitCost) / salePrice * 100m, 1) : null;

    /// <summary>
    /// Quantas vezes a receita ainda cabe no estoque atual: o menor quociente
    /// estoque/quantidade entre os itens. Itens sem controle de estoque nao limitam.
    /// </summary>
    public static decimal Capacity(Recipe recipe)
    {
        // Items with zero or negative quantity are skipped so they cannot divide by zero. A
        // missing product is treated as stock-tracked.
        var tracked = recipe.Items
            .Where(i => i.Quantity > 0 && (i.IngredientProduct?.TracksStock ?? true))
            .ToList();
        if (tracked.Count == 0)
        {
            // With nothing tracked the result is 0, not unlimited. Callers use HasStockLimit to
            // tell the two apart.
            return 0m;
        }

        // Negative stock is clamped so capacity never drops below 0. For example, stocks of 10/2
        // and 3/1.5 give min(5, 2) = 2.
        return tracked.Min(i => Math.Max(0m, (i.IngredientProduct?.StockQuantity ?? 0m) / i.Quantity));
    }

    /// <summary>
    /// True quando ao menos um ingrediente da ficha tem controle de estoque.
    /// </summary>
    public static bool HasStockLimit(Recipe recipe) =>
        recipe.Items.Any(i => i.Quantity > 0 && (i.IngredientProduct?.TracksStock ?? true));

    /// <summary>
    /// Quantidade maxima produzivel: a capacidade vezes o rendimento,
    /// truncada em tres casas decimais. Sem limite real de estoque, 0.
    /// </summary>
    public static decimal MaxProducible(Recipe recipe) =>
        HasStockLimit(recipe)
            ? decimal.Round(Math.Floor(Capacity(recipe) * recipe.YieldQuantity * 1000m) / 1000m, 3)
            : 0m;

    /// <summary>Qual o fator necessario para produzir X unidades vendaveis.</summary>
    public static decimal FactorForQuantity(Recipe recipe, decimal quantity) =>
        recipe.YieldQuantity > 0 ? decimal.Round(quantity / recipe.YieldQuantity, 4) : 0m;

    /// <summary>Consumo de insumos para um multiplicador da receita.</summary>
    public static IReadOnlyList<IngredientNeed> Needs(Recipe recipe, decimal factor) =>
        recipe.Items
            .Select(i =>
            {
                // Each need is rounded to 3 places before costing, so the cost is based on the
                // rounded quantity.
                var needed = decimal.Round(i.Quantity * factor, 3);
                var ingredient = i.IngredientProduct;
                return new IngredientNeed(
                    i,
                    needed,
                    ingredient?.StockQuantity ?? 0m,
                    decimal.Round(needed * (ingredient?.CostPrice ?? 0m), 2))
                {
                    TracksStock = ingredient?.TracksStock ?? true
                };
            })
            .ToList();
}
