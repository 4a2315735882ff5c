/*
 * Holds one product's sales totals and derives profit and margin from them.
 */
namespace PdvHibrido.Core.Operations;

public sealed record ProductSalesRow(int ProductId, string Code, string Description, string Category, decimal Quantity, decimal Revenue, decimal Cost)
{
    public decimal Profit => Revenue - Cost;
    /// <summary>
    /// Zero or negative revenue gives 0 instead of dividing; e.g. revenue 200, cost 150 gives 25.0.
    /// </summary>
    public decimal MarginPercent => Revenue <= 0 ? 0 : Math.Round((Profit / Revenue) * 100m, 1);
}
