using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Operations;

public sealed record SeriesPoint(DateTime Bucket, string Label, decimal Value);

public sealed record NamedValue(string Name, decimal Value, decimal Secondary = 0);

/// <summary>Indicador de resultado com o período anterior equivalente e a tendência do atual.</summary>
public sealed record KpiValue(decimal Current, decimal Previous, IReadOnlyList<decimal> Trend)
{
    /// <summary>Variação percentual frente ao período anterior; nulo quando não há base de comparação.</summary>
    public decimal? ChangePercent => Previous == 0 ? null : decimal.Round(((Current - Previous) / Math.Abs(Previous)) * 100, 1);
}

public sealed class SaleBreakdown
{
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }
    public decimal Change { get; init; }
    public decimal Cost { get; init; }
    public decimal Fees { get; init; }
    /// <summary>
    /// These are based on Total, after the discount, not on Subtotal.
    /// </summary>
    public decimal GrossProfit => Total - Cost;
    public decimal NetProfit => Total - Cost - Fees;
    /// <summary>
    /// Rounded to one decimal place, while MarginReport rounds to two.
    /// </summary>
    public decimal NetMarginPercent => Total > 0 ? decimal.Round(NetProfit / Total * 100, 1) : 0;
    public IReadOnlyList<SaleBreakdownLine> Lines { get; init; } = [];
}
