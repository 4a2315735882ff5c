/*
 * Stateless helpers that classify a product's stock level, value its stock at cost, measure one
 * movement's change and sort movement types into groups. None of them change their inputs.
 * NeedsAttention flags every level other than Ok.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Stock;

public static class StockMath
{
    public static StockLevel Level(Product product)
    {
        var stock = product.StockQuantity;
        if (stock < 0)
        {
            return StockLevel.Negative;
        }

        if (stock == 0)
        {
            return StockLevel.Zero;
        }

        // Low applies only with a positive minimum. For example, stock 3 with minimum 5 is Low,
        // but any positive stock is Ok when the minimum is 0.
        return product.MinimumStock > 0 && stock <= product.MinimumStock
            ? StockLevel.Low
            : StockLevel.Ok;
    }

    public static bool NeedsAttention(Product product) => Level(product) != StockLevel.Ok;

    /// <summary>
    /// Negative stock is treated as 0 before multiplying by cost, and the product is rounded to 2
    /// decimals.
    /// </summary>
    public static decimal Value(Product product) => decimal.Round(Math.Max(0, product.StockQuantity) * product.CostPrice, 2);

    public static decimal Delta(StockMovement movement) => decimal.Round(movement.CurrentStock - movement.PreviousStock, 3);

    public static StockMovementGroup Group(StockMovementType type) => type switch
    {
        StockMovementType.Sale or StockMovementType.ProductionOut => StockMovementGroup.Outbound,
        StockMovementType.Loss or StockMovementType.InternalUse => StockMovementGroup.Loss,
        StockMovementType.ManualAdjustment => StockMovementGroup.Adjustment,
        _ => StockMovementGroup.Inbound
    };
}
