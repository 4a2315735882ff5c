/*
 * Holds the result shapes of the finance and sales reports. Each stored value is set once through
 * an init setter. Profit, margin and fee figures are worked out from those stored totals on every
 * read, so they always agree with Revenue, Cost, Fees or Amount.
 */
using System.Text.Json;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

public sealed class FinanceDashboard
{
    public FinanceDashboard() { }

    public decimal OpenPayables { get; init; }
    public decimal OpenReceivables { get; init; }
    public decimal OverduePayables { get; init; }
    public decimal OverdueReceivables { get; init; }
    public decimal SettledPayablesMonth { get; init; }
    public decimal SettledReceivablesMonth { get; init; }
}

public sealed class MarginReport
{
    public MarginReport() { }

    public int SalesCount { get; init; }
    public decimal Revenue { get; init; }
    public decimal Cost { get; init; }
    public decimal Fees { get; init; }
    public decimal GrossProfit => Revenue - Cost;
    public decimal NetProfit => Revenue - Cost - Fees;
    /// <summary>
    /// A zero or negative revenue yields 0 instead of a division. For example, Revenue 200, Cost
    /// 120 and Fees 10 give a GrossProfit of 80, a NetProfit of 70 and 35.00 percent, rounded to
    /// two places.
    /// </summary>
    public decimal NetMarginPercent => Revenue > 0 ? decimal.Round(NetProfit / Revenue * 100, 2) : 0;
    public IReadOnlyList<PaymentMethodReportRow> Methods { get; init; } = [];
}

public sealed class PaymentMethodReportRow
{
    public PaymentMethodReportRow() { }

    public string Name { get; init; } = string.Empty;
    public int Count { get; init; }
    public decimal Amount { get; init; }
    public decimal FeeAmount { get; init; }
    /// <summary>
    /// This is the fee share of the gross amount, and it is 0 when Amount is not positive. For
    /// example, Amount 500 with FeeAmount 12.5 gives 2.50 percent and a NetAmount of 487.5.
    /// </summary>
    public decimal EffectiveFeePercent => Amount > 0 ? decimal.Round(FeeAmount / Amount * 100, 2) : 0;
    public decimal NetAmount => Amount - FeeAmount;
}

public sealed class ReportSummary
{
    public ReportSummary() { }

    public decimal RevenueToday { get; init; }
    public int SalesToday { get; init; }
    public decimal RevenueMonth { get; init; }
    public int SalesMonth { get; init; }
    public decimal AverageTicketToday { get; init; }
    public string TopProductToday { get; init; }
}

public sealed class ProductSoldRow
{
    public ProductSoldRow() { }

    public int ProductId { get; init; }
    public string Description { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal Revenue { get; init; }
    public decimal EstimatedProfit { get; init; }
}
