/*
 * Holds one dashboard result for the From–To range as init-only properties, so it is filled once
 * in an object initializer. Unset KPIs default to a KpiValue of two zeros with an empty decimal
 * array, and unset lists default to empty arrays.
 */
namespace PdvHibrido.Core.Operations;

public sealed class DashboardReport
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public bool Hourly { get; init; }
    public KpiValue Revenue { get; init; } = new(0, 0, Array.Empty<decimal>());
    public KpiValue SalesCount { get; init; } = new(0, 0, Array.Empty<decimal>());
    public KpiValue AverageTicket { get; init; } = new(0, 0, Array.Empty<decimal>());
    public KpiValue NetProfit { get; init; } = new(0, 0, Array.Empty<decimal>());
    public KpiValue TopProductQuantity { get; init; } = new(0, 0, Array.Empty<decimal>());
    public IReadOnlyList<SeriesPoint> RevenueSeries { get; init; } = Array.Empty<SeriesPoint>();
    public IReadOnlyList<SeriesPoint> ProfitSeries { get; init; } = Array.Empty<SeriesPoint>();
    public IReadOnlyList<NamedValue> PaymentMix { get; init; } = Array.Empty<NamedValue>();
    public IReadOnlyList<NamedValue> TopProducts { get; init; } = Array.Empty<NamedValue>();
    public IReadOnlyList<NamedValue> HourlyMovement { get; init; } = Array.Empty<NamedValue>();
    public decimal NetMarginPercent { get; init; }
    /// <summary>
    /// Unlike the other reference-typed members it has no default, so it stays null unless the
    /// initializer sets it.
    /// </summary>
    public string TopProduct { get; init; }
}
